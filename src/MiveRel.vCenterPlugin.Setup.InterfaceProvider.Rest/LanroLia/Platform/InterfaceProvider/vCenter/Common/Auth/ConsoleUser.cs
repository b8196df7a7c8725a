/*
 * Defines the JSON shapes of a console user with its roles and per-resource permissions, plus a
 * thin IUserService that forwards user lookup, token renewal and token login to an injected
 * IConsoleService. JwtConsoleAuthenticator calls GetUser with the Authorization header value and
 * attaches the returned ConsoleUser to the request.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Principal;
using Newtonsoft.Json;
using LanroLia.DTO;
using LanroLia.Utils.Serialization.Json.Converters;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Auth
{
    [DataContract]
    internal class Permissions
    {
        [DataMember(Name = "resourceName")]
        public string ResourceName { get; set; }

        [DataMember(Name = "accessMode")]
        public IEnumerable<AccessType> AccessModes { get; set; }
    }

    /// <summary>
    /// Role entry that pairs a role value of type T with its permission list; RoleName is read from
    /// and written to the JSON key "roleNames".
    /// </summary>
    [DataContract]
    internal class AccessRole<T>
    {
        [DataMember(Name = "roleNames")]
        public T RoleName { get; set; }

        [DataMember(Name = "permissions")]
        public IEnumerable<Permissions> Permissions { get; set; }
    }

    /// <summary>
    /// Closes the generic over RoleType so that ConsoleUser.RolesLinkedToUser has a concrete
    /// element type to serialize.
    /// </summary>
    [DataContract]
    internal class AccessRole : AccessRole<RoleType>
    {
    }

    [DataContract]
    internal class ConsoleUser : DtoConsoleUser
    {
        [DataMember(Name = "serverTime")]
        [JsonConverter(typeof(JsonDateTimeConverter))]
        public DateTime ServerTime { get; set; }

        [DataMember(Name = "rolesLinkedToUser")]
        public IList<AccessRole> RolesLinkedToUser { get; set; }
    }

    internal class ConsoleUserService : IUserService
    {
        private readonly IConsoleService _consoleService;

        public ConsoleUserService(IConsoleService consoleService)
        {
            _consoleService = consoleService;
        }

        public ConsoleUser GetUser(in string consoleJwt)
        {
            return _consoleService.WhoAmI(consoleJwt);
        }

        /// <summary>
        /// Forwards the refresh token with a fixed second argument of 0.
        /// </summary>
        public AuthTokens RenewToken(in string refreshJwt)
        {
            return _consoleService.RenewToken(refreshJwt, 0);
        }

        public AuthTokens Login(in string consoleJwt, in string user)
        {
            return _consoleService.LoginByToken(consoleJwt, user);
        }

        /// <summary>
        /// The explicit interface members delegate to the public methods, so calls through
        /// IUserService and calls on the class take the same path.
        /// </summary>
        ConsoleUser IUserService.GetUser(in string consoleJwt)
        {
            return GetUser(in consoleJwt);
        }

        AuthTokens IUserService.RenewToken(in string consoleJwt)
        {
            return RenewToken(in consoleJwt);
        }

        AuthTokens IUserService.Login(in string consoleJwt, in string user)
        {
            return Login(in consoleJwt, in user);
        }
    }

    /// <summary>
    /// Base user record that also serves as an IIdentity through Name, AuthenticationType and
    /// IsAuthenticated. Under the [DataContract] opt-in only [DataMember] properties are
    /// serialized, so PasswordHash, EmailConfirmed, NormalizedUserName, AuthenticationType and
    /// IsAuthenticated stay out of the JSON.
    /// </summary>
    [DataContract]
    public class DtoConsoleUser : DtoBase, IIdentity
    {
        /// <summary>
        /// Uid is computed from Id on each read, so assigning Id also changes Uid.
        /// </summary>
        public override string Uid
            => Id.ToString();

        [DataMember(Name = "id")]
        public virtual string Id { get; set; } = Guid.NewGuid()
                                                     .ToString();

        [DataMember(Name = "name")]
        public virtual string Name { get; set; }

        [DataMember(Name = "email")]
        public virtual string Email { get; set; }

        public virtual bool EmailConfirmed { get; set; }

        public virtual string PasswordHash { get; set; }

        public string NormalizedUserName { get; set; }

        public string AuthenticationType { get; set; }

        public bool IsAuthenticated { get; set; }

        [DataMember(Name = "fullName")]
        public string FullName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "domain_name")]
        public string DomainName { get; set; }
    }
}

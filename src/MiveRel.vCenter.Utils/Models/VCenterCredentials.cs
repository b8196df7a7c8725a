/*
 * Holds connection credentials (address, login, password and thumbprint) as a serializable data
 * contract. The object's identity is built from the first three. With Newtonsoft.Json, the
 * password is written and read through Base64PasswordConverter.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using LanroLia.Common.Data.Model;
using LanroLia.Utils.JsonConverters;

namespace MiveRel.vCenter.Utils.Models
{
    [DataContract]
    [Serializable]
    public class VCenterCredentials : IObjectIdentity
    {
        [DataMember(Name = "ip")]
        public string Ip
        {
            get;
            set;
        }

        [DataMember(Name = "login")]
        public string Login
        {
            get;
            set;
        }

        [DataMember(Name = "password")]
        [JsonConverter(typeof(Base64PasswordConverter))]
        public string Password
        {
            get;
            set;
        }

        [DataMember(Name = "thumbprint")]
        public string Thumbprint
        {
            get;
            set;
        }

        public string Id
        {
            // Id is computed on each read, not stored. For Ip "host", Login "user" and Password
            // "pw" it yields "host:user:pw", so changing any of these three changes the identity.
            get => $"{Ip}:{Login}:{Password}";
            // Assignments are discarded, so setting or deserializing Id never replaces the
            // computed value.
            set
            {
            }
        }
    }
}

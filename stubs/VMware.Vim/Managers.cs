// Stand-in for VMware's VMware.Vim SDK, written from its callers: service content, sessions, privileges, extensions.
namespace VMware.Vim;

/// <summary>A managed object: its calls go through the client with "_this" set to its reference.</summary>
public abstract class ViewBase
{
    protected ViewBase() { }

    protected ViewBase(VimClient client, ManagedObjectReference moRef)
    {
        Client = client;
        MoRef = moRef;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public VimClient Client { get; internal set; }

    public ManagedObjectReference MoRef { get; set; }

    /// <summary>Calls <paramref name="operation"/>; <paramref name="body"/> carries "_this" (this object) and the arguments.</summary>
    internal T Invoke<T>(string operation, object body) => ((VimClientImpl)Client).Invoke<T>(operation, body);
}

public class ServiceContent
{
    public AboutInfo About { get; set; }
    public ManagedObjectReference RootFolder { get; set; }
    public ManagedObjectReference SessionManager { get; set; }
    public ManagedObjectReference AuthorizationManager { get; set; }
    public ManagedObjectReference ExtensionManager { get; set; }
}

public class AboutInfo
{
    public string Version { get; set; }
    public string InstanceUuid { get; set; }
}

public class UserSession
{
    public string Key { get; set; }
    public string UserName { get; set; }
    public string FullName { get; set; }
    public DateTime LoginTime { get; set; }
    public string IpAddress { get; set; }
}

public class SessionManager : ViewBase
{
    public SessionManager(VimClient client, ManagedObjectReference moRef) : base(client, moRef) { }

    /// <summary>
    /// Internal and without a locale argument in this stub; in the SDK, SessionManager.Login is
    /// public and also takes a locale.
    /// </summary>
    internal UserSession Login(string userName, string password) =>
        Invoke<UserSession>("Login", new { _this = MoRef, userName, password });

    /// <summary>
    /// Internal here, unlike the SDK, where Logout is public.
    /// </summary>
    internal void Logout() => Invoke<object>("Logout", new { _this = MoRef });

    public UserSession CloneSession(string cloneTicket) => Invoke<UserSession>("CloneSession", new { _this = MoRef, cloneTicket });
}

public class AuthorizationManager : ViewBase
{
    public AuthorizationManager(VimClient client, ManagedObjectReference moRef) : base(client, moRef) { }

    public UserPrivilegeResult[] FetchUserPrivilegeOnEntities(ManagedObjectReference[] entities, string userName) =>
        Invoke<UserPrivilegeResult[]>("FetchUserPrivilegeOnEntities", new { _this = MoRef, entities, userName });
}

/// <summary>
/// Carries only the privilege names; the SDK result also names the entity that each list belongs
/// to.
/// </summary>
public class UserPrivilegeResult
{
    public string[] Privileges { get; set; }
}

public class ExtensionManager : ViewBase
{
    public ExtensionManager(VimClient client, ManagedObjectReference moRef) : base(client, moRef) { }

    /// <returns>The extension, or null when none has that key.</returns>
    public Extension FindExtension(string extensionKey) => Invoke<Extension>("FindExtension", new { _this = MoRef, extensionKey });

    public void RegisterExtension(Extension extension) => Invoke<object>("RegisterExtension", new { _this = MoRef, extension });

    public void UpdateExtension(Extension extension) => Invoke<object>("UpdateExtension", new { _this = MoRef, extension });

    public void UnregisterExtension(string extensionKey) => Invoke<object>("UnregisterExtension", new { _this = MoRef, extensionKey });
}

public class Extension
{
    public string Key { get; set; }
    public string Version { get; set; }
    public string Company { get; set; }
    public bool? ShownInSolutionManager { get; set; }
    public DateTime LastHeartbeatTime { get; set; }
    public Description Description { get; set; }
    public ExtensionClientInfo[] Client { get; set; }
    public ExtensionServerInfo[] Server { get; set; }
}

public class Description
{
    public string Label { get; set; }
    public string Summary { get; set; }
}

public class ExtensionClientInfo
{
    public string Version { get; set; }
    public string Company { get; set; }
    public string Type { get; set; }
    public string Url { get; set; }
    public Description Description { get; set; }
}

public class ExtensionServerInfo
{
    public string Url { get; set; }
    public string Type { get; set; }
    public string Company { get; set; }
    public string ServerThumbprint { get; set; }
    public string[] AdminEmail { get; set; }
    public Description Description { get; set; }
}

// Stand-in for VMware's VMware.Vim SDK, written from its callers: the client. Every call is a JSON POST to
// {ServiceUrl}/vim/{operation} on the vCenter stand-in (stubs/vcenter); the session travels in the
// vmware_soap_session cookie that Login/CloneSession set; a refusal comes back as a VimException.
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VMware.Vim;

public interface VimClient : IDisposable
{
    ServiceContent ServiceContent { get; }
    string ServiceUrl { get; }
    /// <summary>Milliseconds a call may take.</summary>
    int ServiceTimeout { get; set; }
    UserSession Login(string username, string password);
    void Disconnect();
    /// <summary>Views of all entities of <paramref name="viewType"/> under <paramref name="beginEntity"/> (the root folder when null)
    /// whose properties match the <paramref name="filter"/> regular expressions. All properties are always returned.</summary>
    List<EntityViewBase> FindEntityViews(Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter, string[] properties);
    /// <summary>All properties are always returned.</summary>
    List<EntityViewBase> GetViewsByMorefs(IEnumerable<ManagedObjectReference> moRefs, string[] properties);
    ViewBase GetView(ManagedObjectReference moRef, string[] properties);
}

public class VimClientImpl : VimClient
{
    private const string SessionCookie = "vmware_soap_session";

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        AllowOutOfOrderMetadataProperties = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly CookieContainer _cookies = new();
    private HttpClient _http;

    public bool IgnoreServerCertificateErrors { get; set; }
    public int ServiceTimeout { get; set; } = 100_000;
    public string ServiceUrl { get; private set; }
    public ServiceContent ServiceContent { get; private set; }

    /// <summary>Opens the connection and reads the service content (no login needed for it).</summary>
    public void Connect(string serviceUrl)
    {
        var handler = new HttpClientHandler { CookieContainer = _cookies };
        if (IgnoreServerCertificateErrors)
        {
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }
        _http?.Dispose();
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        ServiceUrl = serviceUrl.TrimEnd('/');
        ServiceContent = Invoke<ServiceContent>("RetrieveServiceContent", new { });
    }

    public UserSession Login(string username, string password) =>
        new SessionManager(this, ServiceContent.SessionManager).Login(username, password);

    /// <summary>Logs the session out (when there is one) and forgets the service content.</summary>
    public void Disconnect()
    {
        if (_cookies.GetCookies(new Uri(ServiceUrl))[SessionCookie] != null)
        {
            new SessionManager(this, ServiceContent.SessionManager).Logout();
        }
        ServiceContent = null;
    }

    public List<EntityViewBase> FindEntityViews(Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter,
        string[] properties) =>
        Bind(Invoke<List<EntityViewBase>>("FindEntityViews", new
        {
            type = viewType.Name,
            begin = beginEntity,
            filter = filter?.AllKeys.ToDictionary(key => key, key => filter[key])
        }));

    public List<EntityViewBase> GetViewsByMorefs(IEnumerable<ManagedObjectReference> moRefs, string[] properties) =>
        Bind(Invoke<List<EntityViewBase>>("RetrieveViews", new { moRefs }));

    public ViewBase GetView(ManagedObjectReference moRef, string[] properties) => GetViewsByMorefs([moRef], properties)[0];

    public void Dispose() => _http?.Dispose();

    private List<EntityViewBase> Bind(List<EntityViewBase> views)
    {
        views.ForEach(view => view.Client = this);
        return views;
    }

    /// <summary>The one call helper: POST {ServiceUrl}/vim/{operation} with the arguments as JSON, result as JSON.</summary>
    internal T Invoke<T>(string operation, object args)
    {
        using var timeout = new CancellationTokenSource(ServiceTimeout);
        try
        {
            using var response = _http.PostAsJsonAsync($"{ServiceUrl}/vim/{operation}", args, Json, timeout.Token).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                var refusal = response.Content.ReadFromJsonAsync<Refusal>(Json, timeout.Token).GetAwaiter().GetResult();
                throw new VimException(refusal.Message, refusal.Fault);
            }
            return response.Content.ReadFromJsonAsync<T>(Json, timeout.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new VimException($"The operation '{operation}' has timed out after {ServiceTimeout} ms", null);
        }
    }

    private sealed class Refusal
    {
        public string Message { get; set; }
        public MethodFault Fault { get; set; }
    }
}

public class ManagedObjectReference
{
    public ManagedObjectReference() { }

    /// <summary>From the "Type-value" form, e.g. "HostSystem-host-10".</summary>
    public ManagedObjectReference(string typeAndValue)
    {
        var dash = typeAndValue.IndexOf('-');
        Type = typeAndValue[..dash];
        Value = typeAndValue[(dash + 1)..];
    }

    public string Type { get; set; }
    public string Value { get; set; }
}

public class VimException : Exception
{
    public VimException(string message, MethodFault fault) : base(message)
    {
        MethodFault = fault;
    }

    public MethodFault MethodFault { get; }
}

public class MethodFault
{
    public LocalizedMethodFault FaultCause { get; set; }
}

public class LocalizedMethodFault
{
    public string LocalizedMessage { get; set; }
}

// Stand-in for vCenter Server: an HTTPS server (self-signed certificate made at start and written to the machine's CA
// folder, trusted once stubs/start.sh has run update-ca-certificates) serving the REST paths the plugin
// calls (MiveRel.vCenter.Utils.VCenterUtils.REST) and the VIM operations the VMware.Vim stand-in sends
// (POST /sdk/vim/{operation}). The inventory is read from inventory.json; sessions, clone tickets, extensions and storage
// changes live in memory.
// Settings (command line "--NAME=value" or environment): VCENTER_STANDIN_URL (default https://127.0.0.2:443),
// VCENTER_STANDIN_INVENTORY (default inventory.json beside the program).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VCenterStandIn;

// Answers vCenter-style REST and VIM requests from one VCenter object built over the loaded
// inventory, with every call taken under that object's lock. REST sessions come from basic
// authentication and are named afterwards by the vmware-api-session-id header. VIM sessions come
// from Login or CloneSession and are named by the vmware_soap_session cookie. Both kinds go into
// one session table; a clone ticket from the REST gateway path is what links a REST session to a
// later VIM CloneSession. Invoke picks a handler from the "_this" reference's type and the
// operation name. Handlers throw Fault on refusal, and Vim turns that into a 500 reply carrying
// the fault type.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var url = new Uri(builder.Configuration["VCENTER_STANDIN_URL"] ?? "https://127.0.0.2:443");
var inventoryPath = builder.Configuration["VCENTER_STANDIN_INVENTORY"] ?? Path.Combine(AppContext.BaseDirectory, "inventory.json");
var certificate = MakeCertificate(url.Host);
File.WriteAllText("/usr/local/share/ca-certificates/miverel-vcenter-standin.crt", certificate.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Parse(url.Host), url.Port, listen => listen.UseHttps(certificate)));

var app = builder.Build();
var vc = new VCenter(Inventory.Load(inventoryPath), app.Services.GetRequiredService<ILogger<VCenter>>());

// VIM: the VMware.Vim stand-in's calls
app.MapPost("/sdk/vim/{operation}", async (string operation, HttpContext context) =>
    vc.Vim(operation, await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? [], context));

// REST: sessions by basic authentication (6.7 and 7+ forms)
app.MapPost("/rest/com/vmware/cis/session", (HttpContext context) =>
    vc.CreateRestSession(context) is { } id ? Results.Json(new { value = id }) : Unauthenticated());
app.MapPost("/api/session", (HttpContext context) =>
    vc.CreateRestSession(context) is { } id ? Results.Json(id, statusCode: StatusCodes.Status201Created) : Unauthenticated());

app.MapGet("/rest/vcenter/certificate-management/vcenter/tls", (HttpContext context) =>
    vc.RestUser(context) == null ? Unauthenticated() : Results.Json(new
    {
        value = new
        {
            thumbprint = string.Join(':', certificate.Thumbprint.Chunk(2).Select(pair => new string(pair))),
            subject_dn = certificate.Subject,
            issuer_dn = certificate.Issuer,
            serial_number = certificate.SerialNumber,
            valid_from = certificate.NotBefore.ToUniversalTime(),
            valid_to = certificate.NotAfter.ToUniversalTime()
        }
    }));

app.MapGet("/rest/appliance/system/version", (HttpContext context) =>
    vc.RestUser(context) == null ? Unauthenticated() : Results.Json(new
    {
        value = new
        {
            version = vc.About.ApplianceVersion,
            build = vc.About.Build,
            product = "VMware vCenter Server",
            type = "vCenter Server with an embedded Platform Services Controller"
        }
    }));

// The vSphere Client's API gateway (vmware-api-gateway-url = https://{address}/api/ui): a clone ticket for the UI session
app.MapPost("/api/ui/vcenter/session/clone-ticket", async (HttpContext context) =>
{
    var guid = (await JsonNode.ParseAsync(context.Request.Body))?["vc_guid"]?.GetValue<string>();
    return vc.AcquireCloneTicket(context, guid, out var ticket) switch
    {
        StatusCodes.Status201Created => Results.Json(new { session_clone_ticket = ticket }, statusCode: StatusCodes.Status201Created),
        StatusCodes.Status401Unauthorized => Unauthenticated(),
        _ => Results.Json(new { error_type = "NOT_FOUND", messages = new[] { new { default_message = $"No vCenter Server with the UUID '{guid}'" } } },
            statusCode: StatusCodes.Status404NotFound)
    };
});

app.Run();

// The /api-style error body is also sent for the /rest paths, where vCenter answers in the older
// form with a "type" and a "value" holding the messages.
static IResult Unauthenticated() =>
    Results.Json(new { error_type = "UNAUTHENTICATED", messages = new[] { new { default_message = "Authentication required." } } },
        statusCode: StatusCodes.Status401Unauthorized);

static X509Certificate2 MakeCertificate(string address)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest($"CN={address}, O=VMware stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Parse(address));
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}

namespace VCenterStandIn
{
    /// <summary>The server's state and operations; every call runs under the one lock.</summary>
    public sealed class VCenter(Inventory inventory, ILogger<VCenter> log)
    {
        private const string SessionCookie = "vmware_soap_session";
        private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(5);
        private static readonly string[] PathPolicies = ["VMW_PSP_RR", "VMW_PSP_FIXED", "VMW_PSP_MRU"];

        private readonly Dictionary<string, Session> _sessions = [];
        private readonly Dictionary<string, (Session Session, DateTime Expires)> _tickets = [];
        private readonly Dictionary<string, JsonObject> _extensions = new(StringComparer.Ordinal);
        private int _nextId = 1000;

        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public AboutData About => inventory.About;

        #region REST

        /// <summary>Checks the basic authentication and opens a session: its id, or null when refused.</summary>
        public string CreateRestSession(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            var decoded = new byte[header.Length];
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) || !Convert.TryFromBase64String(header[6..].Trim(), decoded, out var length))
            {
                return null;
            }
            var pair = Encoding.UTF8.GetString(decoded, 0, length).Split(':', 2);
            lock (this)
            {
                var user = FindUser(pair[0]);
                return user == null || pair.Length < 2 || user.Password != pair[1] ? null : Open(user, context).Key;
            }
        }

        /// <summary>The user of the session named by the vmware-api-session-id header, or null.</summary>
        public User RestUser(HttpContext context)
        {
            lock (this)
            {
                return _sessions.GetValueOrDefault(context.Request.Headers["vmware-api-session-id"].ToString())?.User;
            }
        }

        /// <returns>201 with the ticket, 401 for an unknown session, 404 for another vCenter's UUID.</returns>
        public int AcquireCloneTicket(HttpContext context, string vcGuid, out string ticket)
        {
            ticket = null;
            lock (this)
            {
                if (!_sessions.TryGetValue(context.Request.Headers["vmware-api-session-id"].ToString(), out var session))
                {
                    return StatusCodes.Status401Unauthorized;
                }
                if (!string.Equals(vcGuid, About.InstanceUuid, StringComparison.OrdinalIgnoreCase))
                {
                    return StatusCodes.Status404NotFound;
                }
                ticket = $"cst-VCT-{Guid.NewGuid()}";
                _tickets[ticket] = (session, DateTime.UtcNow + TicketLifetime);
                log.LogInformation("Clone ticket issued for '{User}'", session.User.Name);
                return StatusCodes.Status201Created;
            }
        }

        #endregion

        #region VIM

        public IResult Vim(string operation, JsonObject args, HttpContext context)
        {
            lock (this)
            {
                try
                {
                    // serialized under the lock: the views enumerate live state
                    return Results.Text(JsonSerializer.Serialize(Invoke(operation, args, context), Json), "application/json");
                }
                catch (Fault fault)
                {
                    log.LogWarning("VIM {Operation} refused: {Fault} {Message}", operation, fault.Type, fault.Message);
                    return Results.Json(new { message = fault.Message, fault = new { _type = fault.Type } },
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            }
        }

        private object Invoke(string operation, JsonObject args, HttpContext context)
        {
            if (operation == "RetrieveServiceContent")
            {
                // Only the about data and four references are returned, while vCenter's
                // ServiceContent also names the property collector, search index, view manager and
                // other managers; calls on those fall through to MethodNotFound here.
                return new
                {
                    about = new
                    {
                        name = "VMware vCenter Server",
                        fullName = $"VMware vCenter Server {About.Version} build-{About.Build}",
                        version = About.Version,
                        build = About.Build,
                        instanceUuid = About.InstanceUuid
                    },
                    rootFolder = Ref("Folder", RootFolder),
                    sessionManager = Ref("SessionManager", "SessionManager"),
                    authorizationManager = Ref("AuthorizationManager", "AuthorizationManager"),
                    extensionManager = Ref("ExtensionManager", "ExtensionManager")
                };
            }
            var (thisType, thisValue) = MoRef(args["_this"]);
            if (thisType == "SessionManager" && thisValue == "SessionManager")
            {
                switch (operation)
                {
                    case "Login":
                        var user = FindUser(Str(args, "userName"));
                        if (user == null || user.Password != Str(args, "password"))
                        {
                            throw new Fault("InvalidLogin", "Cannot complete login due to an incorrect user name or password.");
                        }
                        return UserSession(Open(user, context, cookie: true));
                    case "CloneSession":
                        var ticket = Str(args, "cloneTicket") ?? "";
                        if (!_tickets.Remove(ticket, out var issued) || issued.Expires < DateTime.UtcNow
                            || !_sessions.ContainsKey(issued.Session.Key))
                        {
                            throw new Fault("InvalidLogin", "The clone ticket is not valid.");
                        }
                        return UserSession(Open(issued.Session.User, context, cookie: true));
                    case "Logout":
                        var session = RequireSession(context);
                        _sessions.Remove(session.Key);
                        foreach (var stale in _tickets.Where(t => t.Value.Session == session).Select(t => t.Key).ToList())
                        {
                            _tickets.Remove(stale);
                        }
                        context.Response.Cookies.Delete(SessionCookie);
                        return null;
                }
            }
            var caller = RequireSession(context).User;
            switch (thisType, operation)
            {
                // Each entity gets the named user's whole role privilege list, whatever the
                // entity. In vCenter, permissions are granted on inventory objects and inherited
                // down the tree, so the privileges can differ from one entity to the next.
                case ("AuthorizationManager", "FetchUserPrivilegeOnEntities") when thisValue == "AuthorizationManager":
                    var subject = FindUser(Str(args, "userName")) ?? throw new Fault("InvalidArgument", $"User '{Str(args, "userName")}' not found");
                    return args["entities"]!.AsArray().Select(entity =>
                    {
                        ResolveEntity(entity);
                        return new { entity, privileges = Privileges(subject) };
                    }).ToList();
                case ("ExtensionManager", _) when thisValue == "ExtensionManager":
                    return ExtensionOperation(operation, args, caller);
                // FindEntityViews and RetrieveViews are answered as server operations here. In the
                // VMware.Vim library they are client methods built on view and property collector
                // calls.
                case (null, "FindEntityViews"):
                    return FindEntityViews(Str(args, "type"), args["begin"], args["filter"] as JsonObject);
                case (null, "RetrieveViews"):
                    return args["moRefs"]!.AsArray().Select(moRef => View(ResolveEntity(moRef))).ToList();
                case ("HostSystem", "QueryHostConnectionInfo"):
                    var host = FindHost(thisValue) ?? throw NotFound(thisType, thisValue);
                    return new { serverIp = host.Ip, host = new { name = host.Name } };
                case ("HostStorageSystem", _):
                    return StorageOperation(operation, args, FindHost(thisValue?.Replace("storageSystem-", "")) ?? throw NotFound(thisType, thisValue), caller);
                case ("HostDatastoreSystem", _):
                    return DatastoreOperation(operation, args, FindHost(thisValue?.Replace("datastoreSystem-", "")) ?? throw NotFound(thisType, thisValue), caller);
            }
            throw new Fault("MethodNotFound", $"Unknown operation '{thisType}.{operation}'");
        }

        private object ExtensionOperation(string operation, JsonObject args, User caller)
        {
            switch (operation)
            {
                case "FindExtension":
                    return _extensions.GetValueOrDefault(Str(args, "extensionKey") ?? "");
                case "RegisterExtension" or "UpdateExtension":
                    var registering = operation == "RegisterExtension";
                    Require(caller, registering ? "Extension.Register" : "Extension.Update");
                    var extension = args["extension"] as JsonObject ?? throw new Fault("InvalidArgument", "extension");
                    var key = Str(extension, "key");
                    if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(Str(extension, "version")) || extension["description"] is not JsonObject)
                    {
                        throw new Fault("InvalidArgument", "The extension needs a key, a version and a description");
                    }
                    if (_extensions.ContainsKey(key) == registering)
                    {
                        throw registering ? new Fault("AlreadyExists", $"The extension '{key}' is already registered")
                                          : new Fault("NotFound", $"The extension '{key}' is not registered");
                    }
                    extension["lastHeartbeatTime"] = DateTime.UtcNow;
                    _extensions[key] = (JsonObject)extension.DeepClone();
                    log.LogInformation("Extension '{Key}' {Action} by '{User}'", key, registering ? "registered" : "updated", caller.Name);
                    return null;
                case "UnregisterExtension":
                    Require(caller, "Extension.Unregister");
                    var removed = Str(args, "extensionKey") ?? "";
                    if (!_extensions.Remove(removed))
                    {
                        throw new Fault("NotFound", $"The extension '{removed}' is not registered");
                    }
                    log.LogInformation("Extension '{Key}' unregistered by '{User}'", removed, caller.Name);
                    return null;
            }
            throw new Fault("MethodNotFound", $"Unknown operation 'ExtensionManager.{operation}'");
        }

        private List<object> FindEntityViews(string type, JsonNode begin, JsonObject filter)
        {
            var datacenters = begin == null ? inventory.Datacenters : ResolveEntity(begin) switch
            {
                Folder => inventory.Datacenters,
                Datacenter dc => [dc],
                _ => throw new Fault("InvalidArgument", "The search must begin at the root folder or a datacenter")
            };
            IEnumerable<(string Name, object Entity)> entities = type switch
            {
                "Datacenter" => datacenters.Select(dc => (dc.Name, (object)dc)),
                "HostSystem" => datacenters.SelectMany(dc => dc.Hosts).Select(host => (host.Name, (object)host)),
                "Datastore" => datacenters.SelectMany(dc => dc.Datastores).Select(ds => (ds.Name, (object)ds)),
                _ => throw new Fault("InvalidArgument", $"'{type}' is not a managed entity type")
            };
            foreach (var (property, pattern) in filter ?? [])
            {
                if (property != "name")
                {
                    throw new Fault("InvalidProperty", $"Filtering on '{property}' is not supported, only on 'name'");
                }
                var regex = new System.Text.RegularExpressions.Regex(pattern!.GetValue<string>());
                entities = entities.Where(entity => regex.IsMatch(entity.Name)).ToList();
            }
            return entities.Select(entity => View(entity.Entity)).ToList();
        }

        private object StorageOperation(string operation, JsonObject args, Host host, User caller)
        {
            Require(caller, "Host.Config.Storage");
            switch (operation)
            {
                case "RescanAllHba":
                    host.VisibleHbas.Where(hba => hba.IsIscsi).ToList().ForEach(inventory.Discover);
                    return null;
                case "RescanHba":
                    inventory.Discover(FindHba(host, Str(args, "hbaDevice")));
                    return null;
                case "RescanVmfs":
                    var disks = host.Disks.Select(lun => lun.CanonicalName).ToHashSet();
                    foreach (var ds in DatacenterOf(host).Datastores.Where(ds => ds.Type == "VMFS" && disks.Contains(ds.Disk)))
                    {
                        ds.Mounts.TryAdd(host.Id, "readWrite");
                    }
                    return null;
                case "RefreshStorageSystem":
                    return null; // the state is always current
                case "UpdateSoftwareInternetScsiEnabled":
                    host.SoftwareIscsiEnabled = args["enabled"]!.GetValue<bool>();
                    return null;
                case "AddInternetScsiSendTargets":
                    var hba = FindHba(host, Str(args, "iScsiHbaDevice"));
                    if (!hba.IsIscsi)
                    {
                        throw new Fault("InvalidArgument", $"'{hba.Device}' is not an iSCSI adapter");
                    }
                    foreach (var target in args["targets"]!.AsArray())
                    {
                        var address = Str(target!.AsObject(), "address");
                        var port = target["port"]?.GetValue<int>() ?? 3260;
                        if (string.IsNullOrWhiteSpace(address))
                        {
                            throw new Fault("InvalidArgument", "A send target needs an address");
                        }
                        if (!hba.SendTargets.Any(known => known.Address == address && known.Port == port))
                        {
                            hba.SendTargets.Add(new SendTarget { Address = address, Port = port });
                        }
                    }
                    return null;
                case "SetMultipathLunPolicy":
                    var lunId = Str(args, "lunId");
                    var policy = args["policy"]?["policy"]?.GetValue<string>();
                    if (!host.Disks.Any(lun => lun.Uuid == lunId))
                    {
                        throw new Fault("NotFound", $"No LUN '{lunId}' on host '{host.Name}'");
                    }
                    host.LunPolicies[lunId] = PathPolicies.Contains(policy) ? policy : throw new Fault("InvalidArgument", $"Unknown path policy '{policy}'");
                    return null;
            }
            throw new Fault("MethodNotFound", $"Unknown operation 'HostStorageSystem.{operation}'");
        }

        private object DatastoreOperation(string operation, JsonObject args, Host host, User caller)
        {
            var dc = DatacenterOf(host);
            switch (operation)
            {
                case "QueryAvailableDisksForVmfs":
                    if (args["datastore"] is { } datastore && ResolveEntity(datastore) is not Datastore)
                    {
                        throw new Fault("InvalidArgument", "Not a datastore");
                    }
                    return host.Disks.Where(lun => !InUse(lun.CanonicalName)).Select(lun => new
                    {
                        canonicalName = lun.CanonicalName,
                        devicePath = DevicePath(lun),
                        uuid = lun.Uuid
                    }).ToList();
                case "QueryVmfsDatastoreCreateOptions":
                    var devicePath = Str(args, "devicePath");
                    var disk = host.Disks.FirstOrDefault(lun => DevicePath(lun) == devicePath)
                               ?? throw new Fault("NotFound", $"No disk '{devicePath}' on host '{host.Name}'");
                    var version = args["vmfsMajorVersion"]?.GetValue<int>() ?? 6;
                    if (version is not (5 or 6))
                    {
                        throw new Fault("InvalidArgument", $"VMFS version {version} is not supported");
                    }
                    return InUse(disk.CanonicalName)
                        ? Array.Empty<object>()
                        : new object[] { new { spec = new { vmfs = new { extent = new { diskName = disk.CanonicalName }, majorVersion = version, blockSizeMb = 1 } } } };
                case "CreateVmfsDatastore":
                    Require(caller, "Host.Config.Storage");
                    var vmfs = args["spec"]?["vmfs"] as JsonObject ?? throw new Fault("InvalidArgument", "spec.vmfs is missing");
                    var name = Str(vmfs, "volumeName");
                    var diskName = vmfs["extent"]?["diskName"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        throw new Fault("InvalidArgument", "spec.vmfs.volumeName is missing");
                    }
                    if (vmfs["majorVersion"]?.GetValue<int>() is not (5 or 6) || (vmfs["blockSizeMb"]?.GetValue<int>() ?? 1) != 1)
                    {
                        throw new Fault("InvalidArgument", "VMFS 5 or 6 with a 1 MB block size is required");
                    }
                    if (!host.Disks.Any(lun => lun.CanonicalName == diskName))
                    {
                        throw new Fault("NotFound", $"No disk '{diskName}' on host '{host.Name}'");
                    }
                    if (InUse(diskName))
                    {
                        throw new Fault("HostConfigFault", $"The disk '{diskName}' is in use by a datastore");
                    }
                    if (dc.Datastores.Any(ds => string.Equals(ds.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new Fault("DuplicateName", $"The name '{name}' already exists.");
                    }
                    return Ref("Datastore", Add(dc, new Datastore { Name = name, Type = "VMFS", Disk = diskName }, host, "readWrite").Id);
                case "CreateNasDatastore":
                    Require(caller, "Host.Config.Storage");
                    var spec = args["spec"] as JsonObject ?? throw new Fault("InvalidArgument", "spec is missing");
                    var type = Str(spec, "type") ?? "NFS";
                    var remoteHosts = type switch
                    {
                        "NFS" => Str(spec, "remoteHost") is { Length: > 0 } remoteHost ? new[] { remoteHost } : null,
                        "NFS41" => spec["remoteHostNames"]?.AsArray().Select(node => node!.GetValue<string>()).ToArray(),
                        _ => throw new Fault("InvalidArgument", $"spec.type '{type}' is not one of NFS, NFS41")
                    };
                    var remotePath = Str(spec, "remotePath");
                    var localPath = Str(spec, "localPath");
                    var accessMode = Str(spec, "accessMode");
                    if (remoteHosts is not { Length: > 0 } || string.IsNullOrWhiteSpace(remotePath) || string.IsNullOrWhiteSpace(localPath))
                    {
                        throw new Fault("InvalidArgument", "spec needs the remote host(s), the remote path and the local path");
                    }
                    if (accessMode is not ("readWrite" or "readOnly"))
                    {
                        throw new Fault("InvalidArgument", $"spec.accessMode '{accessMode}' is not one of readWrite, readOnly");
                    }
                    var existing = dc.Datastores.FirstOrDefault(ds => string.Equals(ds.Name, localPath, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        return Ref("Datastore", Add(dc, new Datastore { Name = localPath, Type = type, RemoteHosts = remoteHosts, RemotePath = remotePath },
                            host, accessMode).Id);
                    }
                    if (existing.Type != type || existing.RemotePath != remotePath || !existing.RemoteHosts.SequenceEqual(remoteHosts)
                        || !existing.Mounts.TryAdd(host.Id, accessMode))
                    {
                        throw new Fault("DuplicateName", $"The name '{localPath}' already exists.");
                    }
                    return Ref("Datastore", existing.Id);
            }
            throw new Fault("MethodNotFound", $"Unknown operation 'HostDatastoreSystem.{operation}'");
        }

        #endregion

        #region inventory helpers

        private const string RootFolder = "group-d1";

        private sealed class Folder;

        /// <summary>
        /// Sessions stay in the table until Logout; vCenter also ends a session after it has been
        /// idle for its timeout, which never happens here.
        /// </summary>
        private Session Open(User user, HttpContext context, bool cookie = false)
        {
            var session = new Session(Guid.NewGuid().ToString("N"), user, DateTime.UtcNow, context.Connection.RemoteIpAddress?.ToString());
            _sessions[session.Key] = session;
            if (cookie)
            {
                context.Response.Cookies.Append(SessionCookie, session.Key, new CookieOptions { HttpOnly = true, Secure = true, Path = "/" });
            }
            log.LogInformation("Session opened for '{User}'", user.Name);
            return session;
        }

        private Session RequireSession(HttpContext context) =>
            _sessions.GetValueOrDefault(context.Request.Cookies[SessionCookie] ?? "")
            ?? throw new Fault("NotAuthenticated", "The session is not authenticated.");

        private User FindUser(string name) =>
            inventory.Users.FirstOrDefault(user => string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase));

        private string[] Privileges(User user) => inventory.Roles[user.Role];

        /// <summary>
        /// Checks only the user's one role, with no entity. vCenter checks the privilege on the
        /// object the operation acts on.
        /// </summary>
        private void Require(User user, string privilege)
        {
            if (!Privileges(user).Contains(privilege))
            {
                throw new Fault("NoPermission", $"Permission to perform this operation was denied (needs '{privilege}').");
            }
        }

        private Host FindHost(string id) => inventory.Datacenters.SelectMany(dc => dc.Hosts).FirstOrDefault(host => host.Id == id);

        private Datacenter DatacenterOf(Host host) => inventory.Datacenters.First(dc => dc.Hosts.Contains(host));

        private static Hba FindHba(Host host, string device) =>
            host.VisibleHbas.FirstOrDefault(hba => hba.Device == device) ?? throw new Fault("NotFound", $"No adapter '{device}' on host '{host.Name}'");

        private bool InUse(string diskName) =>
            inventory.Datacenters.SelectMany(dc => dc.Datastores).Any(ds => ds.Type == "VMFS" && ds.Disk == diskName);

        private static string DevicePath(Lun lun) => $"/vmfs/devices/disks/{lun.CanonicalName}";

        private Datastore Add(Datacenter dc, Datastore ds, Host host, string accessMode)
        {
            ds.Id = $"datastore-{_nextId++}";
            ds.Uuid = Guid.NewGuid().ToString();
            ds.Mounts[host.Id] = accessMode;
            dc.Datastores.Add(ds);
            log.LogInformation("{Type} datastore '{Name}' ({Id}) created on '{Host}'", ds.Type, ds.Name, ds.Id, host.Name);
            return ds;
        }

        private static (string Type, string Value) MoRef(JsonNode node) =>
            (node?["type"]?.GetValue<string>(), node?["value"]?.GetValue<string>());

        private object ResolveEntity(JsonNode node)
        {
            var (type, value) = MoRef(node);
            object entity = type switch
            {
                "Folder" when value == RootFolder => new Folder(),
                "Datacenter" => inventory.Datacenters.FirstOrDefault(dc => dc.Id == value),
                "HostSystem" => FindHost(value),
                "Datastore" => inventory.Datacenters.SelectMany(dc => dc.Datastores).FirstOrDefault(ds => ds.Id == value),
                _ => null
            };
            return entity ?? throw NotFound(type, value);
        }

        private object View(object entity) => entity switch
        {
            Datacenter dc => new { _type = "Datacenter", moRef = Ref("Datacenter", dc.Id), name = dc.Name, datastore = dc.Datastores.Select(ds => Ref("Datastore", ds.Id)) },
            Host host => new
            {
                _type = "HostSystem",
                moRef = Ref("HostSystem", host.Id),
                name = host.Name,
                overallStatus = host.Status,
                summary = new { config = new { name = host.Name } },
                config = new
                {
                    storageDevice = new
                    {
                        softwareInternetScsiEnabled = host.SoftwareIscsiEnabled,
                        hostBusAdapter = host.VisibleHbas.Select(hba => hba.IsIscsi
                            ? (object)new
                            {
                                _type = "HostInternetScsiHba",
                                device = hba.Device,
                                status = hba.Status,
                                iScsiName = hba.IscsiName,
                                isSoftwareBased = hba.SoftwareBased,
                                configuredSendTarget = hba.SendTargets
                            }
                            : new { device = hba.Device, status = hba.Status })
                    }
                },
                configManager = new { storageSystem = Ref("HostStorageSystem", $"storageSystem-{host.Id}"), datastoreSystem = Ref("HostDatastoreSystem", $"datastoreSystem-{host.Id}") }
            },
            Datastore ds => new
            {
                _type = "Datastore",
                moRef = Ref("Datastore", ds.Id),
                name = ds.Name,
                summary = new { name = ds.Name, type = ds.Type },
                info = ds.Type == "VMFS" ? (object)new { _type = "VmfsDatastoreInfo", vmfs = new { extent = new[] { new { diskName = ds.Disk } } } } : new { },
                host = ds.Mounts.Select(mount => new
                {
                    key = Ref("HostSystem", mount.Key),
                    mountInfo = new { path = $"/vmfs/volumes/{ds.Uuid}", accessMode = mount.Value, mounted = true, accessible = true }
                })
            },
            _ => throw new Fault("InvalidArgument", "Not a managed entity")
        };

        private static object Ref(string type, string value) => new { type, value };

        private static object UserSession(Session session) => new
        {
            key = session.Key,
            userName = session.User.Name,
            fullName = session.User.FullName,
            loginTime = session.LoginTime,
            ipAddress = session.IpAddress
        };

        private static string Str(JsonObject node, string name) => node[name]?.GetValue<string>();

        private static Fault NotFound(string type, string value) =>
            new("ManagedObjectNotFound", $"The object '{type}:{value}' has already been deleted or has not been completely created");

        #endregion
    }

    public sealed class Fault(string type, string message) : Exception(message)
    {
        public string Type { get; } = type;
    }

    public sealed record Session(string Key, User User, DateTime LoginTime, string IpAddress);
}

// Stand-in for VMware's VMware.Vim SDK, written from its callers: the inventory views (datacenters, hosts, datastores).
using System.Text.Json.Serialization;

namespace VMware.Vim;

/// <summary>A managed entity view; "_type" in the JSON names the kind.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "_type")]
[JsonDerivedType(typeof(Datacenter), nameof(Datacenter))]
[JsonDerivedType(typeof(HostSystem), nameof(HostSystem))]
[JsonDerivedType(typeof(Datastore), nameof(Datastore))]
public abstract class EntityViewBase : ViewBase
{
    protected EntityViewBase() { }

    protected EntityViewBase(VimClient client, ManagedObjectReference moRef) : base(client, moRef) { }

    public string Name { get; set; }
}

public class Datacenter : EntityViewBase
{
    /// <summary>
    /// Only JSON reading creates a datacenter here; the SDK class also has a public constructor
    /// that takes a client and a reference.
    /// </summary>
    [JsonConstructor]
    internal Datacenter() { }

    public ManagedObjectReference[] Datastore { get; set; }
}

public class Datastore : EntityViewBase
{
    [JsonConstructor]
    internal Datastore() { }

    /// <summary>A view with its reference only: read it with <see cref="VimClient.GetView"/>.</summary>
    public Datastore(VimClient client, ManagedObjectReference moRef) : base(client, moRef) { }

    public DatastoreSummary Summary { get; set; }
    public DatastoreInfo Info { get; set; }
    public DatastoreHostMount[] Host { get; set; }
}

/// <summary>
/// Carries only the name and type; the SDK summary also reports capacity, free space, URL and
/// accessibility.
/// </summary>
public class DatastoreSummary
{
    public string Name { get; set; }
    /// <summary>"VMFS", "NFS", "NFS41"</summary>
    public string Type { get; set; }
}

/// <summary>A datastore's info; "_type": "VmfsDatastoreInfo" for a VMFS datastore, none for others.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "_type")]
[JsonDerivedType(typeof(VmfsDatastoreInfo), nameof(VmfsDatastoreInfo))]
public class DatastoreInfo
{
}

public class VmfsDatastoreInfo : DatastoreInfo
{
    public HostVmfsVolume Vmfs { get; set; }
}

public class HostVmfsVolume
{
    public HostScsiDiskPartition[] Extent { get; set; }
}

/// <summary>
/// Holds only the disk name; the SDK partition also carries the partition number.
/// </summary>
public class HostScsiDiskPartition
{
    /// <summary>The disk's canonical name, e.g. "eui.6e2f3a0b9c4d5e61".</summary>
    public string DiskName { get; set; }
}

public class DatastoreHostMount
{
    public ManagedObjectReference Key { get; set; }
    public HostMountInfo MountInfo { get; set; }
}

public class HostMountInfo
{
    public string Path { get; set; }
    public string AccessMode { get; set; }
    public bool? Mounted { get; set; }
    public bool? Accessible { get; set; }
    public string InaccessibleReason { get; set; }
}

public enum ManagedEntityStatus
{
    gray,
    green,
    yellow,
    red
}

public class HostSystem : EntityViewBase
{
    /// <summary>
    /// As with Datacenter, the SDK's public constructor from a client and a reference is absent
    /// here, so only JSON reading creates hosts.
    /// </summary>
    [JsonConstructor]
    internal HostSystem() { }

    public ManagedEntityStatus OverallStatus { get; set; }
    public HostListSummary Summary { get; set; }
    public HostConfigInfo Config { get; set; }
    public HostConfigManager ConfigManager { get; set; }

    public HostConnectInfo QueryHostConnectionInfo() => Invoke<HostConnectInfo>("QueryHostConnectionInfo", new { _this = MoRef });
}

public class HostListSummary
{
    public HostConfigSummary Config { get; set; }
}

public class HostConfigSummary
{
    public string Name { get; set; }
}

public class HostConfigManager
{
    public ManagedObjectReference StorageSystem { get; set; }
    public ManagedObjectReference DatastoreSystem { get; set; }
}

public class HostConnectInfo
{
    public string ServerIp { get; set; }
}

public class HostConfigInfo
{
    public HostStorageDeviceInfo StorageDevice { get; set; }
}

public class HostStorageDeviceInfo
{
    public bool SoftwareInternetScsiEnabled { get; set; }
    public HostHostBusAdapter[] HostBusAdapter { get; set; }
}

/// <summary>A host bus adapter; "_type": "HostInternetScsiHba" for an iSCSI one, none for others.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "_type")]
[JsonDerivedType(typeof(HostInternetScsiHba), nameof(HostInternetScsiHba))]
public class HostHostBusAdapter
{
    public string Device { get; set; }
    /// <summary>"online", "offline", "unbound", "unknown"</summary>
    public string Status { get; set; }
}

public class HostInternetScsiHba : HostHostBusAdapter
{
    public string IScsiName { get; set; }
    public bool IsSoftwareBased { get; set; }
    public HostInternetScsiHbaSendTarget[] ConfiguredSendTarget { get; set; }
}

public class HostInternetScsiHbaSendTarget
{
    public string Address { get; set; }
    public int? Port { get; set; }
}

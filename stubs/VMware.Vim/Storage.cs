// Stand-in for VMware's VMware.Vim SDK, written from its callers: a host's storage system and datastore system.
namespace VMware.Vim;

public class HostStorageSystem : ViewBase
{
    public HostStorageSystem(VimClient client, ManagedObjectReference moRef) : base(client, moRef) { }

    public void RescanAllHba() => Invoke<object>("RescanAllHba", new { _this = MoRef });

    public void RescanHba(string hbaDevice) => Invoke<object>("RescanHba", new { _this = MoRef, hbaDevice });

    public void RescanVmfs() => Invoke<object>("RescanVmfs", new { _this = MoRef });

    public void RefreshStorageSystem() => Invoke<object>("RefreshStorageSystem", new { _this = MoRef });

    public void UpdateSoftwareInternetScsiEnabled(bool enabled) =>
        Invoke<object>("UpdateSoftwareInternetScsiEnabled", new { _this = MoRef, enabled });

    public void AddInternetScsiSendTargets(string iScsiHbaDevice, HostInternetScsiHbaSendTarget[] targets) =>
        Invoke<object>("AddInternetScsiSendTargets", new { _this = MoRef, iScsiHbaDevice, targets });

    /// <param name="lunId">The LUN's uuid.</param>
    public void SetMultipathLunPolicy(string lunId, HostMultipathInfoLogicalUnitPolicy policy) =>
        Invoke<object>("SetMultipathLunPolicy", new { _this = MoRef, lunId, policy });
}

public class HostMultipathInfoLogicalUnitPolicy
{
    /// <summary>e.g. "VMW_PSP_RR"</summary>
    public string Policy { get; set; }
}

public class HostDatastoreSystem : ViewBase
{
    public HostDatastoreSystem(VimClient client, ManagedObjectReference moRef) : base(client, moRef) { }

    /// <param name="datastore">The VMFS datastore to extend, or null for disks for a new one.</param>
    public HostScsiDisk[] QueryAvailableDisksForVmfs(ManagedObjectReference datastore) =>
        Invoke<HostScsiDisk[]>("QueryAvailableDisksForVmfs", new { _this = MoRef, datastore });

    public VmfsDatastoreOption[] QueryVmfsDatastoreCreateOptions(string devicePath, int? vmfsMajorVersion) =>
        Invoke<VmfsDatastoreOption[]>("QueryVmfsDatastoreCreateOptions", new { _this = MoRef, devicePath, vmfsMajorVersion });

    public ManagedObjectReference CreateVmfsDatastore(VmfsDatastoreCreateSpec spec) =>
        Invoke<ManagedObjectReference>("CreateVmfsDatastore", new { _this = MoRef, spec });

    public ManagedObjectReference CreateNasDatastore(HostNasVolumeSpec spec) =>
        Invoke<ManagedObjectReference>("CreateNasDatastore", new { _this = MoRef, spec });
}

/// <summary>
/// Holds three fields only; the SDK disk also reports its capacity and display name.
/// </summary>
public class HostScsiDisk
{
    public string CanonicalName { get; set; }
    public string DevicePath { get; set; }
    public string Uuid { get; set; }
}

/// <summary>
/// Only the spec; the SDK option also has an info part that describes the partition layout.
/// </summary>
public class VmfsDatastoreOption
{
    public VmfsDatastoreCreateSpec Spec { get; set; }
}

/// <summary>
/// Carries only the VMFS part; the SDK spec also holds the disk uuid, the partition layout and any
/// extra extents.
/// </summary>
public class VmfsDatastoreCreateSpec
{
    public HostVmfsSpec Vmfs { get; set; }
}

public class HostVmfsSpec
{
    /// <summary>The disk (partition) the file system goes on.</summary>
    public HostScsiDiskPartition Extent { get; set; }
    public string VolumeName { get; set; }
    public int MajorVersion { get; set; }
    public int? BlockSizeMb { get; set; }
    public int? BlockSize { get; set; }
}

public class HostNasVolumeSpec
{
    public string RemoteHost { get; set; }
    public string[] RemoteHostNames { get; set; }
    public string RemotePath { get; set; }
    /// <summary>The datastore name.</summary>
    public string LocalPath { get; set; }
    /// <summary>"readWrite" or "readOnly"</summary>
    public string AccessMode { get; set; }
    /// <summary>"NFS" (v3) or "NFS41"</summary>
    public string Type { get; set; }
}

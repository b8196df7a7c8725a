/*
 * Declares the REST models for datastores: a datastore with per-host mount details, rescan and
 * creation settings, a task list, and the enums these use. Creation settings share VolumeName from
 * the base config; the VMFS variant adds block devices and the NFS variant adds a share and an
 * access mode. Enum properties are sent as their EnumMember strings, such as "vmfs_6".
 */
using System;
using Newtonsoft.Json.Converters;
using LanroLia.Common.Data.Model;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

[DataContract]
public class Datastore : ModelObject
{
    [DataMember(Name = "vCenterName")]
    public string VCenterName { get; set; }
    [DataMember(Name = "miverel_device")]
    public string MiverelDevice { get; set; }
    [DataMember(Name = "hostsMount")]
    public List<HostMountInfo> HostsMount { get; set; }
}

[DataContract]
public class DatastoreRescanConfig
{
    /// <summary>
    /// When the JSON omits rescanType, the initializer leaves All, so both rescan kinds are
    /// requested; All is the value 3 and serializes as "rescanAll".
    /// </summary>
    [DataMember(Name = "rescanType")]
    [JsonConverter(typeof(StringEnumConverter))]
    public EDatastoreRescanType RescanType { get; set; } = EDatastoreRescanType.All;
}

[DataContract]
public class DatastoreCreateConfig
{
    /// <summary>
    /// VolumeName is a public field rather than a property; DataMember still maps it to
    /// "volumeName", and both create configs below inherit it.
    /// </summary>
    [DataMember(Name = "volumeName")]
    public string VolumeName;
}

[DataContract]
public class VmfsDatastoreCreateConfig : DatastoreCreateConfig
{
    [DataMember(Name = "devices")]
    public VirtualDeviceModel[] Devices { get; set; }
    /// <summary>
    /// There is no initializer, so an absent "version" leaves VMFS6, the zero member of EVmfsType.
    /// </summary>
    [DataMember(Name = "version")]
    [JsonConverter(typeof(StringEnumConverter))]
    public EVmfsType Version { get; set; }
    [DataMember(Name = "isMPIO")]
    public bool IsMPIO { get; set; }
    [DataMember(Name = "generateUniqueName")]
    public bool GenerateUniqueName { get; set; }
}

[DataContract]
public class NfsDatastoreCreateConfig : DatastoreCreateConfig
{
    [DataMember(Name = "shareInfo")]
    public NfsShare ShareInfo { get; set; }
    /// <summary>
    /// An absent "accessMode" leaves ReadWrite, the zero member.
    /// </summary>
    [DataMember(Name = "accessMode")]
    [JsonConverter(typeof(StringEnumConverter))]
    public ENfsDatastoreAccessMode AccessMode { get; set; }
    [DataMember(Name = "localPath")]
    public string LocalPath { get; set; }
}

[DataContract]
public class TaskCollection
{
    [DataMember(Name = "members")]
    public List<TaskInfo> Members { get; set; }
}

[DataContract]
public class HostMountInfo
{
    [DataMember(Name = "path")]
    public string Path { get; set; }
    /// <summary>
    /// Here AccessMode is a plain string, not ENfsDatastoreAccessMode, so any text passes through
    /// as received.
    /// </summary>
    [DataMember(Name = "accessMode")]
    public string AccessMode { get; set; }

    ///<summary>
    ///  Indicates if a datastore is mounted to the host or not. When a datastore is unmounted, its associated files and folders remain intact and only access to the datastore from the host is removed.
    ///  </summary>
    [DataMember(Name = "isMounted")]
    public bool? Mounted { get; set; }

    ///<summary>
    ///  Indicates if the datastore is accessible from the host or not.
    ///  </summary>
    /// <example>true</example>
    [DataMember(Name = "isAccessible")]
    public bool? Accessible { get; set; }

    ///<summary>
    ///  Cause if the Datastore is not accessible.
    ///  </summary>
    [DataMember(Name = "inaccessibleReson")]
    public string InaccessibleReason { get; set; }

    ///<summary>
    ///  Host identifier
    ///  </summary>
    [DataMember(Name = "hostId")]
    public string HostId { get; set; }

    ///<summary>
    ///  Host name
    ///  </summary>
    [DataMember(Name = "hostName")]
    public string HostName { get; set; }
}

[DataContract]
public class NfsShare
{
    [DataMember(Name = "remoteHosts")]
    public string[] RemoteHosts { get; set; }
    [DataMember(Name = "remotePath")]
    public string RemotePath { get; set; }
    /// <summary>
    /// The initializer makes NFSv3 the default when "version" is absent, although NFS41 is the
    /// enum's zero value. The property has no converter of its own, but the converter declared on
    /// ENfsType still writes "nfs_3".
    /// </summary>
    [DataMember(Name = "version")]
    public ENfsType Version { get; set; } = ENfsType.NFSv3;
}

[JsonConverter(typeof(StringEnumConverter))]
[DataContract]
public enum ENfsDatastoreAccessMode
{
    [EnumMember(Value = "readWrite")]
    ReadWrite,
    [EnumMember(Value = "readOnly")]
    ReadOnly
}

[JsonConverter(typeof(StringEnumConverter))]
[DataContract]
public enum ENfsType
{
    [EnumMember(Value = "nfs_41")]
    NFS41,
    [EnumMember(Value = "nfs_3")]
    NFSv3
}

[JsonConverter(typeof(StringEnumConverter))]
[DataContract]
public enum EVmfsType
{
    [EnumMember(Value = "vmfs_6")]
    VMFS6,
    [EnumMember(Value = "vmfs_5")]
    VMFS5
}

/// <summary>
/// VMFS is bit 1, AllHBA is bit 2, and All is their union 3. A test like (RescanType &amp;
/// EDatastoreRescanType.VMFS) != 0 therefore holds for both VMFS and All.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
[DataContract]
[Flags]
public enum EDatastoreRescanType
{
    [EnumMember(Value = "rescanVMFS")]
    VMFS = 0x01,
    [EnumMember(Value = "rescanAllHBA")]
    AllHBA = 0x02,
    [EnumMember(Value = "rescanAll")]
    All = VMFS | AllHBA
}

// Stand-in for vCenter Server: the inventory, read from inventory.json at start and changed in memory by the calls.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VCenterStandIn;

public sealed class Inventory
{
    public AboutData About { get; set; }
    /// <summary>Role name: its privilege ids.</summary>
    public Dictionary<string, string[]> Roles { get; set; }
    public List<User> Users { get; set; }
    /// <summary>The iSCSI targets (the storage side) the hosts can reach through send targets.</summary>
    public List<IscsiTarget> IscsiTargets { get; set; }
    public List<Datacenter> Datacenters { get; set; }

    public static Inventory Load(string path)
    {
        var inventory = JsonSerializer.Deserialize<Inventory>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip });
        foreach (var hba in inventory.Datacenters.SelectMany(dc => dc.Hosts).SelectMany(host => host.Hbas).Where(hba => hba.IsIscsi))
        {
            inventory.Discover(hba);
        }
        return inventory;
    }

    /// <summary>An iSCSI adapter sees the LUNs of the targets at its send target addresses.</summary>
    public void Discover(Hba hba) =>
        hba.Discovered = IscsiTargets
            .Where(target => hba.SendTargets.Any(send => send.Address == target.Address && send.Port == target.Port))
            .SelectMany(target => target.Luns).ToList();
}

public sealed class AboutData
{
    public string Version { get; set; }
    public string Build { get; set; }
    /// <summary>The appliance (VAMI) version, e.g. 8.0.2.00100.</summary>
    public string ApplianceVersion { get; set; }
    public string InstanceUuid { get; set; }
}

public sealed class User
{
    public string Name { get; set; }
    public string Password { get; set; }
    public string FullName { get; set; }
    public string Role { get; set; }
}

public sealed class IscsiTarget
{
    public string Iqn { get; set; }
    public string Address { get; set; }
    public int Port { get; set; } = 3260;
    public List<Lun> Luns { get; set; }
}

public sealed class Lun
{
    /// <summary>The device serial; an iSCSI LUN's canonical name is "eui." + the serial in lower case.</summary>
    public string Serial { get; set; }
    public string CanonicalName { get => field ?? "eui." + Serial.ToLowerInvariant(); set; }
    public string Uuid { get; set; }
}

public sealed class Datacenter
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<Host> Hosts { get; set; }
    public List<Datastore> Datastores { get; set; }
}

public sealed class Host
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Ip { get; set; }
    /// <summary>gray, green, yellow, red</summary>
    public string Status { get; set; }
    public bool SoftwareIscsiEnabled { get; set; }
    public List<Hba> Hbas { get; set; }
    /// <summary>LUN uuid: path selection policy.</summary>
    public Dictionary<string, string> LunPolicies { get; set; } = [];

    /// <summary>The software iSCSI adapter is there only while software iSCSI is enabled.</summary>
    public IEnumerable<Hba> VisibleHbas => Hbas.Where(hba => !hba.SoftwareBased || SoftwareIscsiEnabled);

    public IEnumerable<Lun> Disks => VisibleHbas.SelectMany(hba => hba.IsIscsi ? hba.Discovered : hba.Luns).DistinctBy(lun => lun.CanonicalName);
}

public sealed class Hba
{
    public string Device { get; set; }
    public string Status { get; set; }
    /// <summary>The initiator IQN: set for an iSCSI adapter only.</summary>
    public string IscsiName { get; set; }
    public bool SoftwareBased { get; set; }
    public List<SendTarget> SendTargets { get; set; } = [];
    /// <summary>Local disks of a non-iSCSI adapter.</summary>
    public List<Lun> Luns { get; set; } = [];
    [JsonIgnore]
    public List<Lun> Discovered { get; set; } = [];

    public bool IsIscsi => IscsiName != null;
}

public sealed class SendTarget
{
    public string Address { get; set; }
    public int Port { get; set; } = 3260;
}

public sealed class Datastore
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>VMFS, NFS, NFS41</summary>
    public string Type { get; set; }
    public string Uuid { get; set; }
    /// <summary>VMFS: the canonical name of the disk it lives on.</summary>
    public string Disk { get; set; }
    public string[] RemoteHosts { get; set; }
    public string RemotePath { get; set; }
    /// <summary>Host id: access mode, for the hosts that mount it.</summary>
    public Dictionary<string, string> Mounts { get; set; } = [];
}

/*
 * Works against a vCenter through the VimClient held by a session. It finds datastores by a name
 * pattern or by their backing iSCSI disk, rescans host storage, and creates NFS or VMFS datastores
 * on the hosts the vCenter reports. Each public method loads fresh data center or host views, so
 * the only state shared between calls is the session. VMFS creation can first ask the name-index
 * lookup for a unique "name-N" name. It then walks the hosts in order, registering iSCSI targets
 * on each one, and builds the datastore only on the first host where creation succeeds. Progress
 * goes through 2, 5, per-host increments and 95, then ends in completion or failure.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using NLog;
using MiveRel.vCenter.Utils.Sessions;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Common.Log;
using MiveRel.vCenterPlugin.Common;
using VMware.Vim;
using IOperationProgress = LanroLia.Common.Progress.IOperationProgress;
using Datastore = VMware.Vim.Datastore;

namespace LanroLia.Platform.VMware.vCenter
{
    /// <summary>
    /// Stateless apart from the session passed in, so one instance can serve several calls in a
    /// row.
    /// </summary>
    public class DatastoreUtils
    {
        /// <summary>
        /// Shared by all instances; the parallel rescan in RescanDatastores logs through it from
        /// several threads at once.
        /// </summary>
        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("VCenter.Datastore");

        /// <summary>
        /// Used only through the Client property below.
        /// </summary>
        private VCenterApiSession _session;

        public DatastoreUtils(VCenterApiSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Reads the session's Api on every access instead of caching the client.
        /// </summary>
        private VimClient Client => _session.Api;

        /// <summary>
        /// Returns the next free numeric suffix for datastores named "name" or "name-N", across all
        /// data centers. For existing "vol", "vol-1" and "vol-3": the bare name sets idx to 2,
        /// "vol-1" leaves it there because 1 &lt; 2, and "vol-3" raises it to 4. The result is 4,
        /// and 1 when nothing matches. The result depends on order: if a suffixed name comes before
        /// the bare name, the bare name is no longer treated specially and goes through the split
        /// checks.
        /// </summary>
        public int LookupDatastoreLastNameIndex(string name)
        {
            Log.Info($"*** Lookup datastore by name mask '{name}-NN'");
            var dcList = Client.FindEntityViews(typeof(Datacenter), null, null, null);
            Log.Info($"Found '{dcList?.Count ?? 0}' data center instances");
            // Kept across every data center in the loop, so the result is the maximum over the
            // whole inventory, not per data center.
            int idx = 0;
            foreach (var dcObj in dcList)
            {
                var dc = (dcObj as Datacenter);

                Log.Info("Lookup datastore in the data center '" + (dc?.Name ?? "unknown")+"'");
                var dlist = dc.Datastore;
                Log.Info($"Found '{dlist?.Length ?? 0}' datastore in data center '{dc?.Name ?? "unknown"}'");
                var dsviews = Client.GetViewsByMorefs(dc.Datastore, null);

                // Both tests ignore case (StartsWith with ignoreCase true and the current
                // culture), so "VOL-2" counts for "vol". The query is deferred and is enumerated
                // again by Count() and by the loop below.
                var dsnames =
                    dsviews?.OfType<Datastore>()
                        .Where(ds =>
                            ds.Name.StartsWith(name + "-", true, null)
                            || string.Compare(ds.Name, name, true) == 0)
                        .Select(ds => ds.Name);
                Log.Info($"Found '{dsnames?.Count() ?? 0}' datastore like '{name}'");
                Log.Info("Lookup max index for existing datastore named like '" + name + "'");

                foreach (var ds in dsnames)
                {
                    // The first bare-name match counts as index 1, so idx becomes 2 and the next
                    // datastore is "name-2".
                    if (string.Compare(ds, name, true) == 0)
                    {
                        Log.Info("Found datastore with name exact '" + name + "'");
                        if (idx == 0)
                        {
                            idx = 2;
                            continue;
                        }
                    }
                    // Only the text after the last '-' is read as the number, so "vol-a-7" yields
                    // 7. A name that itself contains '-' still splits into two or more parts.
                    var part = ds.Split('-');
                    if (part.Length>=2)
                    {
                        Log.Info($"Found datastore with name like '{name}-' is '{ds}'");
                        if (int.TryParse(part[part.Length-1],out var numIdx))
                        {
                            // With int.MaxValue the increment below would overflow, so that value
                            // is logged and skipped.
                            if (numIdx < int.MaxValue)
                            {
                                // idx only ever grows. It ends at the largest suffix seen plus
                                // one, or 2 if only the bare name exists.
                                if (numIdx >= idx)
                                {
                                    idx = numIdx = numIdx + 1; 
                                }
                            }
                            else
                            {
                                Log.Info($"Found datastore name has invalid index value '{numIdx}' will be ignored");
                            }
                        }
                        else
                        {
                            Log.Info($"Found datastore name has invalid index type '{ds}' will be ignored");
                        }
                    }
                    else
                    {
                        Log.Info($"Found datastore name has invalid naming template '{ds}' will be ignored");
                    }
                }
            }

            // Zero means no datastore matched at all, so numbering starts at 1.
            if (idx == 0)
            {
                idx = 1;
                Log.Info($"No one datastore with name like '{name}' found. Set the index value '{idx}'");
            }
            return idx;
        }
        
        /// <summary>
        /// Returns the first VMFS datastore, in data center order, whose extents include the disk
        /// "eui." plus the lowercased serial, or null if there is none. targetIQN appears only in
        /// the log line. deviceSerial must be non-null because ToLower is called on it.
        /// </summary>
        public Datastore LookupDatastoreByDevice(string deviceSerial, string targetIQN)
        {
            Log.Info($"*** Lookup datastore related to device '[SerialID:'{deviceSerial}', IQN:'{targetIQN}']'...");
            var dcList = Client.FindEntityViews(typeof(Datacenter), null, null, null);
            Log.Info($"Found '{dcList?.Count()??0}' data center instances");
            foreach (var dcObj in dcList)
            {
                var dc = (dcObj as Datacenter);

                var dlist = dc.Datastore;
                Log.Info($"Found '{dlist?.Count() ?? 0}' Datastore in the data center '{dc.Name}'");
                Log.Info("Select Datastore [Type:'VMFS', Mounted:'yes'] ...");
                var dsviews = Client.GetViewsByMorefs(dc.Datastore, null);
                // Keeps only datastores of type "VMFS" that are mounted on at least one host.
                // Deferred again, so Count() and FirstOrDefault below each run the filter.
                var datastore =
                    dsviews?.OfType<Datastore>().Where(ds => 
                            ds.Summary.Type == "VMFS"
                            && ds.Host.FirstOrDefault(dsHost => dsHost.MountInfo.Mounted == true) != null);
                // Data centers with no mounted VMFS datastore are skipped without checking
                // extents.
                if (datastore.Count()==0)
                {
                    Log.Info("No Datastore found [Type:'vmfs', Mounted:'yes']");
                    continue;
                }
                
                Log.Info("Lookup Datastore [Vmfs.Extent.DiskName:'MIVEREL iSCSI Disk (eui."+ deviceSerial.ToLower() + ")']");
                // Serial "ABC12" matches an extent whose DiskName is exactly "eui.abc12". Only the
                // serial is lowercased, so the DiskName comparison itself is case-sensitive. A
                // datastore whose Info is not VmfsDatastoreInfo is never matched.
                var filteredByDiskId =
                    datastore.FirstOrDefault(ds => ds!=null && ds.Info is VmfsDatastoreInfo
                                                            && (ds.Info as VmfsDatastoreInfo).Vmfs.Extent.FirstOrDefault(
                                                                disk => disk.DiskName == "eui."+deviceSerial.ToLower())!=null);
                // The first hit ends the whole search; later data centers are not examined.
                if (filteredByDiskId!=null)
                {
                    Log.Info("Found Datastore related to disk 'MIVEREL iSCSI Disk (eui."+ deviceSerial.ToLower() + ")'");
                    return filteredByDiskId;
                }
            }
            
            Log.Info("No Datastore found related to disk 'MIVEREL iSCSI Disk (eui."+ deviceSerial.ToLower() + ")'");
            return null;
        }


        /// <summary>
        /// Rescans and refreshes storage information on all hosts in a inventory.
        /// </summary>
        /// <param name="rescanConfig">Defines what is rescanned (HBA and/or VMFS).</param>
        /// <param name="progress">Operation progress.</param>
        public void RescanDatastores(DatastoreRescanConfig rescanConfig, IOperationProgress progress=null)
        {
            // The same 2% starting mark that the create methods use.
            if (progress != null) progress.Report(2);
            
            Log.Info("*** Rescan data center");

            // All host systems, unfiltered; hosts that are not connected are still attempted and
            // fail inside the per-host try.
            var list=Client.FindEntityViews(typeof(HostSystem), null, null, null);
            Log.Info($"Found '{list?.Count ?? 0}' vCenter nodes");
            if (list!=null && list.Count > 0)
            {
                
                // One worker per host, so every host rescans at the same time. ForAll blocks until
                // every host has finished, which keeps progress.Completed from firing early.
                list.OfType<HostSystem>().AsParallel().WithDegreeOfParallelism(list.Count).ForAll((HostSystem hs) =>
                {
                    // The name from the host summary is preferred, with the entity name and then
                    // an empty string as fallbacks, so log lines always have a label.
                    string host = hs.Summary.Config.Name ?? hs.Name??"";
                    try
                    {
                        HostStorageSystem sm = null;
                        // Any failure to get the storage system, including a missing reference,
                        // becomes one "No access" exception. The outer catch logs it, so one bad
                        // host never stops the others.
                        try
                        {
                            Log.Info($"Connect to ESXi '{host}' host's storage system");
                            if (hs.ConfigManager.StorageSystem == null )
                            {
                                throw new Exception();
                            }

                            sm=new HostStorageSystem(Client, hs.ConfigManager.StorageSystem);
                            if (sm == null)
                            {
                                throw new Exception();
                            }
                        }
                        catch
                        {
                            throw new Exception($"No access to ESXi '{host}' host's storage system");
                        }
                        
                        // RescanType is a flag set; AllHBA and VMFS are checked independently, so
                        // either, both or neither rescan can run.
                        if ((rescanConfig.RescanType & EDatastoreRescanType.AllHBA) != 0)
                        {
                            try
                            {
                                Log.Info($"Rescan all HBA on ESXi '{host}'");
                                sm.RescanAllHba();
                            }
                            catch (VimException vEx)
                            {
                                Log.Warn($"Rescan of HBA finished on ESXi '{host}' with timeout! Status ('{vEx.Message}')");
                            }
                            catch (Exception ex)
                            {
                                throw new Exception($"Failed to rescan host bus adapters on ESXi '{host}'. " +
                                                    $"Error ('{ex.Message}')");
                            }
                        }
                        // The same test as the HBA branch, written as a negated zero check.
                        if (!((rescanConfig.RescanType & EDatastoreRescanType.VMFS)==0))
                        {
                            try
                            {
                                Log.Info($"Rescan all VMFS on ESXi '{host}'");
                                sm.RescanVmfs();
                            }
                            catch (VimException vEx)
                            {
                                Log.Warn($"Rescan of VMFS finished on ESXi '{host}' with timeout! Status ('{vEx.Message}')");
                            }
                            catch (Exception ex)
                            {
                                throw new Exception($"Failed to rescan VMFS on ESXi '{host}'. " +
                                                    $"Error ('{ex.Message}')");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged at Info, not Error. The line after it still runs, so a failed
                        // host logs both "not performed" and "performed".
                        Log.Info($"Rescan for '{host}' not performed. Error: "+ex.Message);
                    }
                    Log.Info($"Rescan for '{host}' performed.");
                });
            }
            
            // Marked complete regardless of how many hosts failed.
            if (progress != null)
                progress.Completed();
            Log.Info("Rescan data center finished");
        }

        /// <summary>
        /// Create new NFS datastore
        /// </summary>
        /// <param name="volumeName">Name of created datastore</param>
        /// <param name="localPath">Local path to NFS volume(share)</param>
        /// <param name="accessMode">Access mode of NFS volume(share)</param>
        /// <param name="shareInfo">NFS share: remote hosts, remote path and protocol version</param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public Datastore CreateNFSDatastore(string volumeName, string localPath, string accessMode, NfsShare shareInfo,
            IOperationProgress progress = null)
        {
            // Progress runs 2 → 5 → one increment per host → 95 → Completed or Failed.
            if (progress != null) progress.Report(2);

            Log.Info($"*** Creating NFS Datastore '{volumeName}'...");

            Log.Trace("Lookup managed hosts");
            var lst = Client.FindEntityViews(typeof(HostSystem), null, null, null);

            // Unlike CreateVMFSDatastore, an empty host list reports failure and returns null
            // instead of throwing.
            if (lst == null || lst.Count == 0)
            {
                Log.Error("No managed hosts found on vCenter.");
                progress?.Failed("No managed hosts found on vCenter");
                return null;
            }
            Log.Trace($"Found '{lst.Count}' managed hosts");

            Datastore ds = null;
            if (progress != null) progress.Report(5);
            // Spreads 90 percentage points over the hosts: 4 hosts give truncate(22.5) = 22 each
            // and 3 hosts give 30. With more than 90 hosts the increment is 0.
            uint incr_size = (uint)Math.Truncate(90 / (double)lst.Count);
            // The NAS volume is mounted on every host in turn, so one NFS datastore ends up on all
            // hosts where the call succeeds.
            foreach (EntityViewBase esxi in lst)
            {
                var host = esxi as HostSystem;
                if (progress != null) progress.ReportIncremental(incr_size);
                try
                {
                    var storageSystem = new HostStorageSystem(Client, host.ConfigManager.StorageSystem);
                    HostConnectInfo hostInfo = host.QueryHostConnectionInfo();

                    VmfsDatastoreCreateSpec spec = new VmfsDatastoreCreateSpec();
                    var dsSystem = new HostDatastoreSystem(Client, host.ConfigManager.DatastoreSystem);

                    // NFSv3 takes only the first remote host and type "NFS"; other versions pass
                    // all remote hosts and type "NFS41". RemoteHosts therefore needs at least one
                    // entry for NFSv3. localPath, defaulting to "nas_volume", goes into the spec,
                    // while volumeName appears only in log and error messages.
                    var nasVolSpec = new HostNasVolumeSpec()
                    {
                        RemoteHostNames = shareInfo.Version== ENfsType.NFSv3 ? new string[]{ shareInfo.RemoteHosts[0] } : shareInfo.RemoteHosts,
                        RemotePath = shareInfo.RemotePath,
                        LocalPath = localPath==null?"nas_volume":localPath,
                        AccessMode = accessMode,
                        Type = shareInfo.Version==ENfsType.NFSv3 ? "NFS" : "NFS41"
                    };
                    if (shareInfo.Version == ENfsType.NFSv3)
                    {
                        // NFSv3 also needs the single RemoteHost field, filled with the same first
                        // address.
                        nasVolSpec.RemoteHost = nasVolSpec.RemoteHostNames[0];
                    }
                    var newDsRef = dsSystem.CreateNasDatastore(nasVolSpec);
                    // Refreshes the host's storage view after the mount.
                    storageSystem.RefreshStorageSystem();
                    
                    Log.Trace($"Do create new Datastore [ESXi:'{host.Name}', VolumeName:'{spec?.Vmfs?.VolumeName}'");

                    if (newDsRef == null)
                    {
                        Log.Error($"Failed to create NFS Datastore [ESXi'{host.Name}', VolumeName:'{volumeName}']");
                        continue;
                    }
                    
                    // Only the first created reference is kept and returned; later hosts'
                    // references are only logged.
                    if (ds == null)
                    {
                        ds = new Datastore(dsSystem.Client, newDsRef);
                    }
                    Log.Info($"*** NFS Datastore '{ds.Summary?.Name ?? volumeName}' has been created  " + 
                             $"and mounted on host '{host.Name}'");
                }
                catch (Exception ex)
                {
                    // Per-host failures go to Trace and the loop moves on to the next host.
                    Log.Trace($"Failed to create NFS Datastore [ESXi:'{host.Name}', VolumeName:'{volumeName}']. " +
                                   $"Error ('{ex.Message}')");
                }
            }

            if (progress != null) progress.Report(95);
            if (ds != null)
            {
                // Reloads the datastore by its reference so the caller gets a freshly loaded view.
                // If that works, this is the normal return.
                var dsChk = Client.GetView(ds.MoRef, null) as Datastore;
                if (dsChk != null)
                {
                    if (progress != null) progress.Completed();
                    return dsChk;
                }
            }

            // Reached when nothing was created, or when the reload returned null; in the latter
            // case the first unrefreshed object is still returned as a success.
            if (ds != null)
            {
                if (progress != null) progress.Completed();
            }
            else
            {
                var errorMessage=$"Failed to create NFS Datastore '{volumeName}' for any host";
                if (progress != null) progress.Failed(errorMessage);
                Log.Trace(errorMessage);
            }
            return ds;
        }

        /// <summary>
        /// Creates one VMFS datastore from the given iSCSI devices. Every usable host gets the
        /// devices' send targets and HBA rescans, but the datastore itself is built only on the
        /// first host where creation succeeds. It throws VCenterPluginException when there are no
        /// hosts or when no host created it.
        /// </summary>
        public Datastore CreateVMFSDatastore(string volumeName, VirtualDeviceModel[] devices, EVmfsType version,
            bool isMPIO, bool genUniqueName=false, IOperationProgress progress = null)
        {
            if (progress != null) progress.Report(2);
            Log.Info($"*** Creating VMFS Datastore '{volumeName}'...");

            Log.Trace("Lookup managed hosts");
            var lst = Client.FindEntityViews(typeof(HostSystem), null, null, null);
            // The null and empty cases both land here and throw after reporting failure.
            if ((lst?.Count??0) == 0)
            {
                Log.Error("No managed hosts found on vCenter.");
                progress?.Failed("No available ESXi hosts found");
                throw new VCenterPluginException("No available ESXi hosts found");
            }
            var hostList = lst.Cast<HostSystem>().ToList();
            Log.Trace($"Found '{hostList.Count}' managed hosts " +
                      $"[{string.Join(",", hostList.Select(t=>$"{t.Name} (status:{t.OverallStatus})").ToList())} " +
                      $"]");

            Datastore ds = null;
            if (progress != null) progress.Report(5);
            // The same 90-point split as in the NFS method, e.g. 3 hosts give 30 each.
            uint incr_size = (uint)Math.Truncate(90 / (double)hostList.Count);

            // Holds the last exception from any host; after the loop its message becomes the
            // failure message.
            Exception exCaught = null;
            // With existing "vol" and "vol-3", volumeName becomes "vol-4". If the lookup throws,
            // the warning is logged and the original name is kept.
            if (genUniqueName)
            {
                Log.Info($"Generate unique name for datastore '{volumeName}-#' ");
                try
                {
                    var lastIdx=LookupDatastoreLastNameIndex(volumeName);
                    volumeName = $"{volumeName}-{lastIdx}";
                    Log.Info($"Generated unique name for datastore is '{volumeName}'");
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to generate the unique datastore name for volume '{volumeName}'. " +
                             $"Error ('{ex.Message}')");
                    Log.Warn(ex.StackTrace??"");
                }
            }

            foreach (HostSystem hostItem in hostList)
            {
                var host = hostItem;
                if (progress != null)
                    progress.ReportIncremental(incr_size);
                try
                {
                    // A non-green host is only warned about; the attempt still goes ahead.
                    if (host.OverallStatus!=ManagedEntityStatus.green)
                    {
                        Log.Warn($"ESXi Host '{host.Name}' has status '{host.OverallStatus}'");
                    }

                    var storageSystem = new HostStorageSystem(Client, host.ConfigManager.StorageSystem);
                    var stDev = host.Config.StorageDevice;
                    HostConnectInfo hostInfo = host.QueryHostConnectionInfo();

                    // After enabling software iSCSI, the host view is reloaded and the storage
                    // system and StorageDevice are rebuilt, so the adapter list below includes the
                    // new software adapter.
                    if (!stDev.SoftwareInternetScsiEnabled)
                    {
                        Log.Trace($"Enable iScsi adapter [vCenter:'{host.Name}', ESXi:'{hostInfo.ServerIp}']");
                        
                        storageSystem.UpdateSoftwareInternetScsiEnabled(true);
                        host = Client.GetView(host.MoRef, null) as HostSystem;
                        storageSystem = new HostStorageSystem(Client, host.ConfigManager.StorageSystem);
                        stDev = host.Config.StorageDevice;
                    }
                    Log.Trace($"Lookup available iScsi adapter [vCenter:'{host.Name}', ESXi:'{hostInfo.ServerIp}']");
                    var hbaList = stDev.HostBusAdapter
                        .Where(adpt => adpt is HostInternetScsiHba)
                        .Cast<HostInternetScsiHba>();
                    Log.Trace($"Found #'{hbaList.Count()}' iSCSI adapters " +
                              $"[{string.Join(',',hbaList.Select(t=>t.IScsiName).ToImmutableList())}]");

                    // Only software-based, online adapters are used, and the first one is picked.
                    // A host without one is skipped before anything is registered on it.
                    var onlineHbaList = hbaList
                        .Where(adpt => adpt.IsSoftwareBased && adpt.Status == HBAStatus.Online);
                    if (onlineHbaList == null || !onlineHbaList.Any())
                    {
                        Log.Error($"No available iSCSI (software based and on-line) adapters found " +
                                  $"[vCenter:'{host.Name}', ESXi:'{hostInfo.ServerIp}']");
                        continue;
                    }
                    Log.Info($"#'{onlineHbaList.Count()}' iSCSI adapters are software based and on-line " +
                              $"[{string.Join(',',onlineHbaList.Select(t=>t.IScsiName).ToImmutableList())}]");
                    HostInternetScsiHba hba = onlineHbaList.First();

                    // One send target per address of every device, all on port 3260, the standard
                    // iSCSI port.
                    HostInternetScsiHbaSendTarget[] targets = 
                        devices.SelectMany(t=>t.IscsiAddress).Select(addr=>new HostInternetScsiHbaSendTarget
                        {
                            Address = addr,
                            Port = 3260
                        }).ToArray();

                    Log.Trace($"Rescan HBA adapter '{hba.Device}' on vCenter '{Client.ServiceUrl}'");
                    storageSystem.RescanHba(hba.Device);
                    HostInternetScsiHbaSendTarget[] targetsChk = hba.ConfiguredSendTarget;
                    var newTargets = targets;
                    if (targetsChk != null)
                    {
                        newTargets = targets.Where(trg => !Array.Exists(targetsChk, rt => rt.Address == trg.Address))
                            .ToArray();
                    }
                    if (newTargets != null && newTargets.Length>0)
                    {
                        Log.Trace($"Registering new dynamic iScsi targets on ESXi '{host.Name}' from hosts " +
                                  $"[IP:'{string.Join(',', newTargets.Select(t => t.Address).ToImmutableList())}', " +
                                  $"port:'{3260}']");
                        storageSystem.AddInternetScsiSendTargets(hba.Device, newTargets);
                    }
                    else
                    {
                        Log.Warn($"iScsi target already added on ESXi '{host.Name}' from hosts " +
                                 $"[IP:'{string.Join(',', targets.Select(t => t.Address).ToImmutableList())}', " +
                                 $"port:'{3260}' ]");
                    }                        
                    Log.Trace($"Rescan HBA adapter '{hba.Device}' on vCenter '{Client.ServiceUrl}'");
                    // A second rescan after adding targets lets the new LUNs appear in the
                    // available-disk query below.
                    storageSystem.RescanHba(hba.Device);

                    if (ds!=null) // datastore already created, the remaining hosts only get the iSCSI targets
                        continue;

                    Log.Trace("Prepare datastore spec...");
                    VmfsDatastoreCreateSpec spec = new VmfsDatastoreCreateSpec();
                    var dsSystem = new HostDatastoreSystem(Client, host.ConfigManager.DatastoreSystem);

                    Log.Trace($"Find iSCSI disks ready for VMFS");
                    // A null argument asks for candidate disks from all adapters.
                    var disks = dsSystem.QueryAvailableDisksForVmfs(null);
                    Log.Trace($"Found #'{disks.Length}' disks from all adapters [{Environment.NewLine}"+
                              $"{String.Join(Environment.NewLine,disks.Select(disk=>disk.CanonicalName+"-"+disk.DevicePath).ToImmutableList())}"+
                              $"{Environment.NewLine}]");
                    
                    // Devices are matched by canonical name "eui." plus the lowercased serial,
                    // compared exactly against each disk's CanonicalName.
                    var swDiskNames=devices.Select(t=>"eui."+t.DeviceSerial.ToLower()).ToImmutableList();
                    Log.Trace($"Select MiveRel disks related to adding virtual devices [{String.Join(',', swDiskNames)}]");
                    var swDisks=disks.Where(disk=>swDiskNames.Contains(disk.CanonicalName));
                    if (swDisks==null || !swDisks.Any())
                    {
                        Log.Error($"No available MiveRel disks '{swDiskNames}' found. Datastore can not be created");
                        continue;
                    }
                    Log.Trace($"Found #'{swDisks.Count()}' MiveRel disks '{string.Join(',', swDisks.Select(t=>t.DevicePath))}'");


                    // Two or more devices set the round-robin path policy "VMW_PSP_RR" on every
                    // matched LUN. This runs only on the host that creates the datastore, because
                    // other hosts leave at the continue above. isMPIO only controls the warning.
                    if (devices.Length >= 2)
                    {
                        Log.Trace("HA device is adding, lets configure the 'round-robin' policy");
                        if (!isMPIO)
                        {
                            Log.Warn("!! MPIO is not configured for HA device!!");
                        }
                        var swDisksUuids = swDisks.Select(sw => sw.Uuid);
                        var swPolicy=new HostMultipathInfoLogicalUnitPolicy(){Policy="VMW_PSP_RR"};
                        foreach (var lunName in swDisksUuids)
                        {
                            storageSystem.SetMultipathLunPolicy(lunName, swPolicy);
                        }
                    }

                    // Options are asked for on the first matched disk only; VMFS6 maps to major
                    // version 6 and any other value to 5.
                    VmfsDatastoreOption opt = dsSystem.QueryVmfsDatastoreCreateOptions
                        (
                        swDisks.First().DevicePath, 
                        (version == EVmfsType.VMFS6 ? 6 : 5)
                        )
                        ?.FirstOrDefault();

                    // If no option comes back, the empty spec created earlier is passed to
                    // CreateVmfsDatastore unchanged.
                    if (opt != null)
                    {
                        spec = (VmfsDatastoreCreateSpec)opt.Spec;
                        spec.Vmfs.VolumeName = volumeName;
                        // Overrides the block size from the option with 1 MB and sets the chosen
                        // name.
                        spec.Vmfs.BlockSizeMb = 1;
                    }
                    storageSystem.RefreshStorageSystem();

                    Log.Trace($"Do create new Datastore [ESXi:'{host.Name}', VolumeName:'{spec?.Vmfs?.VolumeName}', " +
                              $"BlockSizeInMB:'{spec?.Vmfs?.BlockSize}'");
                    var newDsRef = dsSystem.CreateVmfsDatastore(spec);

                    if (newDsRef == null)
                    {
                        Log.Error($"Failed to create VMFS Datastore [ESXi'{host.Name}', VolumeName:'{volumeName}']");
                        continue;
                    }
                    
                    // Once ds is set, later hosts stop at the early continue after their rescans,
                    // so creation happens once.
                    if (ds == null)
                    {
                        ds = new Datastore(dsSystem.Client, newDsRef);
                    }
                    Log.Info($"VMFS Datastore '{ds.Summary?.Name??volumeName}' has been created and mounted on host '{host.Name}'");
                }
                catch (VimException vEx)
                {
                    Log.Warn($"Failed to create VMFS Datastore [ESXi:'{host.Name}', VolumeName:'{volumeName}']. " +
                             $"Error ('{vEx.Message}').");
                    Log.Trace($"[method_failed: '{vEx.MethodFault?.FaultCause?.LocalizedMessage??"undefined"}]");
                    exCaught = vEx;
                }
                catch (Exception ex)
                {
                    Log.Trace($"Failed to create VMFS Datastore [ESXi:'{host.Name}', VolumeName:'{volumeName}']. " +
                              $"Error ('{ex.Message}')");
                    exCaught=ex;
                }
            }

            if (progress != null) progress.Report(95);
            // Reloads the datastore by reference; if found, the fresh view is returned at once.
            if (ds != null)
            {
                Log?.Info("Checking the new datastore availability");
                var dsChk = Client.GetView(ds.MoRef, null) as Datastore;
                if (dsChk != null)
                {
                    if (progress != null) progress.Completed();
                    return dsChk;
                }
                Log?.Warn("No datastore available by object reference!");
            }

            // With no datastore, the last exception's message, or an empty string if every host
            // was skipped without an exception, is reported and thrown.
            if (ds != null)
            {
                if (progress != null) progress.Completed();
            }
            else
            {
                if (progress != null) progress.Failed(exCaught?.Message??"");
                Log.Trace(exCaught?.Message??"");
                throw new VCenterPluginException(exCaught?.Message??"");
            }
            // Reached only when the reload returned null; the first unrefreshed object is returned
            // as a success.
            Log.Info("*** VMFS Datastore creation complete");
            return ds;
        }
    }
}

namespace MiveRel.vCenter.Utils;

/// <summary>
/// Static класс для хранения слов, используемых для привилегий на VCenter
/// </summary>
/// <example>
/// string Datastore_Rename = "Datastore.Rename";
/// In vCenter Host name:
/// -https://{YOUR_VCENTER->VIRTUALHOST_HOST_NAME}/ui/app/role/manage/builtin_8/privileges
///
/// In vCenter Config:
/// -{YOUR_VCENTERCONFIG->VIRTUALHOST_HOST_NAME}/ui/app/role/manage/builtin_8/privileges
///
/// </example>
/// <seealso href="https://dp-downloads.broadcom.com/api-content/apis/API_VWSA_001/8.0U3/html/GUID-74FDB616-E5F7-42E4-B967-51A40CB2299E.html">
/// VMware privileges
/// </seealso>
public static class VCenterPrivileges
{
    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_Rename = "Datastore.Rename";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_Move = "Datastore.Move";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_Delete = "Datastore.Delete";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_Browse = "Datastore.Browse";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_DeleteFile = "Datastore.DeleteFile";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_FileManagement = "Datastore.FileManagement";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_AllocateSpace = "Datastore.AllocateSpace";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_Config = "Datastore.Config";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_UpdateVirtualMachineFiles = "Datastore.UpdateVirtualMachineFiles";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Datastore_UpdateVirtualMachineMetadata = "Datastore.UpdateVirtualMachineMetadata";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Extension_Register = "Extension.Register";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Extension_Update = "Extension.Update";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Extension_Unregister = "Extension.Unregister";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_AddStandaloneHost = "Host.Inventory.AddStandaloneHost";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_CreateCluster = "Host.Inventory.CreateCluster";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_AddHostToCluster = "Host.Inventory.AddHostToCluster";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_RemoveHostFromCluster = "Host.Inventory.RemoveHostFromCluster";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_MoveCluster = "Host.Inventory.MoveCluster";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_RenameCluster = "Host.Inventory.RenameCluster";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_DeleteCluster = "Host.Inventory.DeleteCluster";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_EditCluster = "Host.Inventory.EditCluster";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Inventory_MoveHost = "Host.Inventory.MoveHost";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Hbr_HbrManagement = "Host.Hbr.HbrManagement";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_AuthenticationStore = "Host.Config.AuthenticationStore";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_SystemManagement = "Host.Config.SystemManagement";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Connection = "Host.Config.Connection";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Maintenance = "Host.Config.Maintenance";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_AutoStart = "Host.Config.AutoStart";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_HyperThreading = "Host.Config.HyperThreading";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Storage = "Host.Config.Storage";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_NetService = "Host.Config.NetService";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Memory = "Host.Config.Memory";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Network = "Host.Config.Network";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_AdvancedConfig = "Host.Config.AdvancedConfig";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Resources = "Host.Config.Resources";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Snmp = "Host.Config.Snmp";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_DateTime = "Host.Config.DateTime";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_PciPassthru = "Host.Config.PciPassthru";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Settings = "Host.Config.Settings";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Patch = "Host.Config.Patch";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Firmware = "Host.Config.Firmware";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Power = "Host.Config.Power";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Image = "Host.Config.Image";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Quarantine = "Host.Config.Quarantine";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Config_Nvdimm = "Host.Config.Nvdimm";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Local_InstallAgent = "Host.Local.InstallAgent";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Local_ManageUserGroups = "Host.Local.ManageUserGroups";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Local_CreateVM = "Host.Local.CreateVM";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Local_ReconfigVM = "Host.Local.ReconfigVM";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Local_DeleteVM = "Host.Local.DeleteVM";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Host_Cim_CimInteraction = "Host.Cim.CimInteraction";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Network_Move = "Network.Move";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Network_Delete = "Network.Delete";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Network_Config = "Network.Config";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string Network_Assign = "Network.Assign";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_ResourceConfig = "VApp.ResourceConfig";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_InstanceConfig = "VApp.InstanceConfig";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_ApplicationConfig = "VApp.ApplicationConfig";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_ManagedByConfig = "VApp.ManagedByConfig";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Export = "VApp.Export";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Import = "VApp.Import";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_ExtractOvfEnvironment = "VApp.ExtractOvfEnvironment";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_AssignVM = "VApp.AssignVM";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_AssignResourcePool = "VApp.AssignResourcePool";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_AssignVApp = "VApp.AssignVApp";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Clone = "VApp.Clone";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Create = "VApp.Create";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Delete = "VApp.Delete";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Unregister = "VApp.Unregister";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Move = "VApp.Move";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_PowerOn = "VApp.PowerOn";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_PowerOff = "VApp.PowerOff";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Suspend = "VApp.Suspend";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VApp_Rename = "VApp.Rename";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Inventory_Create = "VirtualMachine.Inventory.Create";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Inventory_CreateFromExisting = "VirtualMachine.Inventory.CreateFromExisting";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Inventory_Register = "VirtualMachine.Inventory.Register";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Inventory_Delete = "VirtualMachine.Inventory.Delete";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Inventory_Unregister = "VirtualMachine.Inventory.Unregister";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Inventory_Move = "VirtualMachine.Inventory.Move";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_PowerOn = "VirtualMachine.Interact.PowerOn";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_PowerOff = "VirtualMachine.Interact.PowerOff";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_Suspend = "VirtualMachine.Interact.Suspend";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_Reset = "VirtualMachine.Interact.Reset";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_Pause = "VirtualMachine.Interact.Pause";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_AnswerQuestion = "VirtualMachine.Interact.AnswerQuestion";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_ConsoleInteract = "VirtualMachine.Interact.ConsoleInteract";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_DeviceConnection = "VirtualMachine.Interact.DeviceConnection";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_SetCDMedia = "VirtualMachine.Interact.SetCDMedia";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_SetFloppyMedia = "VirtualMachine.Interact.SetFloppyMedia";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_ToolsInstall = "VirtualMachine.Interact.ToolsInstall";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_GuestControl = "VirtualMachine.Interact.GuestControl";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_DefragmentAllDisks = "VirtualMachine.Interact.DefragmentAllDisks";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_CreateSecondary = "VirtualMachine.Interact.CreateSecondary";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_TurnOffFaultTolerance = "VirtualMachine.Interact.TurnOffFaultTolerance";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_MakePrimary = "VirtualMachine.Interact.MakePrimary";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_TerminateFaultTolerantVM = "VirtualMachine.Interact.TerminateFaultTolerantVM";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_DisableSecondary = "VirtualMachine.Interact.DisableSecondary";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_EnableSecondary = "VirtualMachine.Interact.EnableSecondary";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_Record = "VirtualMachine.Interact.Record";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_Replay = "VirtualMachine.Interact.Replay";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_Backup = "VirtualMachine.Interact.Backup";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_CreateScreenshot = "VirtualMachine.Interact.CreateScreenshot";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_PutUsbScanCodes = "VirtualMachine.Interact.PutUsbScanCodes";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_SESparseMaintenance = "VirtualMachine.Interact.SESparseMaintenance";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Interact_DnD = "VirtualMachine.Interact.DnD";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_GuestOperations_Query = "VirtualMachine.GuestOperations.Query";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_GuestOperations_Modify = "VirtualMachine.GuestOperations.Modify";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_GuestOperations_Execute = "VirtualMachine.GuestOperations.Execute";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_GuestOperations_QueryAliases = "VirtualMachine.GuestOperations.QueryAliases";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_GuestOperations_ModifyAliases = "VirtualMachine.GuestOperations.ModifyAliases";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_Rename = "VirtualMachine.Config.Rename";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_Annotation = "VirtualMachine.Config.Annotation";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_AddExistingDisk = "VirtualMachine.Config.AddExistingDisk";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_AddNewDisk = "VirtualMachine.Config.AddNewDisk";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_RemoveDisk = "VirtualMachine.Config.RemoveDisk";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_RawDevice = "VirtualMachine.Config.RawDevice";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_HostUSBDevice = "VirtualMachine.Config.HostUSBDevice";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_CPUCount = "VirtualMachine.Config.CPUCount";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_Memory = "VirtualMachine.Config.Memory";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_AddRemoveDevice = "VirtualMachine.Config.AddRemoveDevice";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_EditDevice = "VirtualMachine.Config.EditDevice";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_Settings = "VirtualMachine.Config.Settings";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_Resource = "VirtualMachine.Config.Resource";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_UpgradeVirtualHardware = "VirtualMachine.Config.UpgradeVirtualHardware";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_ResetGuestInfo = "VirtualMachine.Config.ResetGuestInfo";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_ToggleForkParent = "VirtualMachine.Config.ToggleForkParent";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_AdvancedConfig = "VirtualMachine.Config.AdvancedConfig";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_DiskLease = "VirtualMachine.Config.DiskLease";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_SwapPlacement = "VirtualMachine.Config.SwapPlacement";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_DiskExtend = "VirtualMachine.Config.DiskExtend";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_ChangeTracking = "VirtualMachine.Config.ChangeTracking";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_QueryUnownedFiles = "VirtualMachine.Config.QueryUnownedFiles";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_ReloadFromPath = "VirtualMachine.Config.ReloadFromPath";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_QueryFTCompatibility = "VirtualMachine.Config.QueryFTCompatibility";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_MksControl = "VirtualMachine.Config.MksControl";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Config_ManagedBy = "VirtualMachine.Config.ManagedBy";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_State_CreateSnapshot = "VirtualMachine.State.CreateSnapshot";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_State_RevertToSnapshot = "VirtualMachine.State.RevertToSnapshot";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_State_RemoveSnapshot = "VirtualMachine.State.RemoveSnapshot";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_State_RenameSnapshot = "VirtualMachine.State.RenameSnapshot";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Hbr_ConfigureReplication = "VirtualMachine.Hbr.ConfigureReplication";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Hbr_ReplicaManagement = "VirtualMachine.Hbr.ReplicaManagement";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Hbr_MonitorReplication = "VirtualMachine.Hbr.MonitorReplication";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_Customize = "VirtualMachine.Provisioning.Customize";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_Clone = "VirtualMachine.Provisioning.Clone";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_PromoteDisks = "VirtualMachine.Provisioning.PromoteDisks";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_CreateTemplateFromVM = "VirtualMachine.Provisioning.CreateTemplateFromVM";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_DeployTemplate = "VirtualMachine.Provisioning.DeployTemplate";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_CloneTemplate = "VirtualMachine.Provisioning.CloneTemplate";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_MarkAsTemplate = "VirtualMachine.Provisioning.MarkAsTemplate";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_MarkAsVM = "VirtualMachine.Provisioning.MarkAsVM";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_ReadCustSpecs = "VirtualMachine.Provisioning.ReadCustSpecs";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_ModifyCustSpecs = "VirtualMachine.Provisioning.ModifyCustSpecs";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_DiskRandomAccess = "VirtualMachine.Provisioning.DiskRandomAccess";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_DiskRandomRead = "VirtualMachine.Provisioning.DiskRandomRead";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_FileRandomAccess = "VirtualMachine.Provisioning.FileRandomAccess";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_GetVmFiles = "VirtualMachine.Provisioning.GetVmFiles";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Provisioning_PutVmFiles = "VirtualMachine.Provisioning.PutVmFiles";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Namespace_Management = "VirtualMachine.Namespace.Management";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Namespace_Query = "VirtualMachine.Namespace.Query";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Namespace_ModifyContent = "VirtualMachine.Namespace.ModifyContent";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Namespace_ReadContent = "VirtualMachine.Namespace.ReadContent";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Namespace_Event = "VirtualMachine.Namespace.Event";

    //
    // Summary:
    //     Privilege defined by VIM API.
    public const string VirtualMachine_Namespace_EventNotify = "VirtualMachine.Namespace.EventNotify";
}

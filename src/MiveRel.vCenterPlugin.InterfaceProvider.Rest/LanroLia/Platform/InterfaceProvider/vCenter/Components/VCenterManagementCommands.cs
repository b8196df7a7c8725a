/*
 * Groups the vCenter management command name strings; here a single datastore creation command.
 */
namespace LanroLia.Platform.InterfaceProvider.vCenter.Components
{
    public static class VCenterManagementCommands
    {
        public static class Datastore
        {
            public const string Create = "CreateDatastore";
        }
    }
}

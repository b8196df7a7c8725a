// Namespaces that the plugin REST files import but take no type from: declared so that their using directives resolve.
namespace LanroliaClient.Core { }
namespace LanroLia.ProfileProviders.VirtualMachines { }
namespace LanroLia.ProfileProviders.Workspaces { }
namespace LanroLia.VirtualMachines.Storage { }
namespace LanroLia.Common.InterfaceProvider.Rest.Extensions.SwashbuckleFilters { }
namespace LanroLia.Common.Data.Model.Plugin.Requests { }
namespace LanroLia.Common.Data.Model.Plugin.Responses { }
namespace MiveRel.vCenterPlugin.Common.Exceptions { }
namespace MiveRel.vCenterPlugin.Common.Models { }
namespace MiveRel.vCenterPlugin.Common.StorageBrowser.Models { }
namespace MiveRel.vCenterPlugin.InterfaceProvider.Rest.DataServices { }

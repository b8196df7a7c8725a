// Namespaces that the setup REST files import but take no type from: declared so that their using directives resolve.
namespace LanroLia.Common.ComponentModel.InterfaceProvider { }
namespace LanroLia.Common.DTO.Platform { }
namespace LanroLia.Common.InterfaceProvider.Rest.Token { }
namespace LanroLia.Platform.InterfaceProvider.vCenter.Common.Exceptions { }
namespace LanroLia.Platform.InterfaceProvider.vCenter.Helpers { }
namespace LanroLia.Platform.InterfaceProvider.vCenter.Models.Model { }

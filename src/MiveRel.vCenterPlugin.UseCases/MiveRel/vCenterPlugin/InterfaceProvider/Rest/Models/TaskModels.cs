using System.Runtime.Serialization;
using LanroLia.Common.Data.Model;

namespace MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

/// <summary>
/// Task item of a TaskCollection
/// </summary>
[DataContract]
public class TaskInfo : ModelObject
{
}

/// <summary>
/// Product item of the plugin's required products (PluginProductDependencies)
/// </summary>
[DataContract]
public class ProductInfo
{
}

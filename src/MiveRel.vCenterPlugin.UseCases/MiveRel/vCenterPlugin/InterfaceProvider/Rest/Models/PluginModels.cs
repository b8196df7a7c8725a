/*
 * Declares the plugin REST models: build details with required-product dependencies and links, the
 * installed-plugin record reported for a vCenter, and the API's service root.
 * PluginBuildInfo.RequiredProducts nests PluginProductDependencies, whose list holds ProductInfo
 * entries. ServiceRoot fixes its identifier to "api/v1" and sets protocol version "1.0.0" on
 * construction.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LanroLia.Common.Data.Model;
using LanroLia.Common.InterfaceProvider.Rest.Models;

namespace MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;

[DataContract]
public class PluginBuildInfo
{
    [DataMember(Name = "requiredProducts")]
    public PluginProductDependencies RequiredProducts { get; set; }

    [DataMember(Name = "applianceDocumentationUrl")]
    public string ApplianceDocumentationUrl { get; set; }

    [DataMember(Name = "productInstallationUrl")]
    public string ProductInstallationUrl { get; set; }

    [DataMember(Name = "productUrl")]
    public string ProductUrl { get; set; }

    [DataMember(Name = "releaseInfoUrl")]
    public string ReleaseInfoUrl { get; set; }

    [DataMember(Name = "releaseNotes")]
    public List<string> ReleaseNotes { get; set; }

    [DataMember(Name = "version")]
    public string Version { get; set; }

    /// <summary>
    /// PluginInfo here is a string property, distinct from the PluginInfo class declared below.
    /// </summary>
    [DataMember(Name = "pluginInfo")]
    public string PluginInfo { get; set; }
    [DataMember(Name="build")]
    public string Build { get; set; }
}

/// <summary>
/// Status has no default, so a record built without one reports NotInstalled, the zero member of
/// EVCenterPluginStatus, written as "notInstalled".
/// </summary>
[DataContract]
public class PluginInfo : ModelObject
{
    ///<summary>
    ///  Plugin version
    ///  </summary>
    /// <example>1.3.5</example>
    [DataMember(Name = "version")]
    public string Version { get; set; }

    ///<summary>
    ///  Plugin build number
    ///  </summary>
    /// <example>4771</example>
    [DataMember(Name = "build")]
    public string Build { get; set; }

    ///<summary>
    ///  Type of VCP
    ///  </summary>
    /// <example>plugin</example>
    [DataMember(Name = "type")]
    public string Type { get; set; }

    ///<summary>
    ///  Plugin status on VCP
    ///  </summary>
    /// <example>installed</example>
    [DataMember(Name = "status")]
    [JsonConverter(typeof(StringEnumConverter))]
    public EVCenterPluginStatus Status { get; set; }

    ///<summary>
    ///  IP address of VCP
    ///  </summary>
    /// <example>127.0.0.1</example>
    [DataMember(Name = "vcenterIp")]
    public string VCenterIp { get; set; }

    ///<summary>
    ///  Plugin vendor
    ///  </summary>
    /// <example>MiveRel</example>
    [DataMember(Name = "vendor")]
    public string Vendor { get; set; }
    [DataMember(Name="thumbprint")]
    public string Thumbprint { get; set; }
    [DataMember(Name = "vcenterPluginUrl")]
    public string VCenterPluginUrl { get; set; }
}

[DataContract]
public class PluginProductDependencies
{
    [DataMember(Name = "dependencies")]
    public List<ProductInfo> Dependencies { get; set; }
}

/// <summary>
/// Id is an override computed from ODataIdRoot with no setter, so every instance reports "api/v1".
/// ServiceRootId holds the same string for use without an instance.
/// </summary>
[DataContract]
public class ServiceRoot : ModelServiceRoot
{
    public const string ODataIdRoot = "api/v1";

    ///<summary>
    ///  Identifier of service root object
    ///  </summary>
    public override string Id => ODataIdRoot;

    /// <summary>
    ///  Static ID of service root object
    /// </summary>
    public const string ServiceRootId = "api/v1";

    /// <summary>
    /// rootName is optional, so new ServiceRoot() leaves Name null. Name and ProtocolVersion are
    /// members inherited from ModelServiceRoot.
    /// </summary>
    public ServiceRoot(string rootName = null)
    {
        Name = rootName;
        ProtocolVersion = "1.0.0";
    }
}

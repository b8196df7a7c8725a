/*
 * Manages a vCenter plugin extension and the appliance server entries bound to it, using one
 * VCenterApiSession held by each instance. The extension's Server array follows a fixed layout:
 * index 0 is the primary MANIFEST_SERVER entry, and any later entries are appliances, so searches
 * skip index 0 and removals keep it. Most public methods resolve the extension with FindExtension,
 * change the Extension object in memory, and then send the whole object back through
 * ExtService.UpdateExtension; failures are rethrown as VCenterException with an error code. The
 * nested lookup strategy matches appliances by UID, thumbprint or URL. Multi-appliance support
 * depends on the vCenter major version being 7 or higher.
 */
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.Log;
using MiveRel.vCenter.Utils.Appliance;
using MiveRel.vCenter.Utils.Extensions;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenter.Utils.Sessions;
using VMware.Vim;

namespace MiveRel.vCenter.Utils
{
    /// <summary>
    /// Utils library for the vCenter extension based plugins managing 
    /// </summary>
    public class VCenterExtensionUtils
    {
        /// <summary>
        /// Use this type name as server item to identify the primary plugin data
        /// </summary>
        public const string MANIFEST_SERVER_TYPE = "MANIFEST_SERVER";

        /// <summary>
        /// Type given to the single client entry that RegisterExtension creates.
        /// </summary>
        private const string REMOTE_PLUGIN_TYPE = "vsphere-client-remote";
        /// <summary>
        /// Fallback admin address for the primary and appliance server entries in RegisterExtension
        /// when the deploy settings give none.
        /// </summary>
        private const string ADMIN_EMAIL = "noreply@vmware.com";

        /// <summary>
        /// Compared with the Major part of the parsed vCenter version: "6.7" gives 6, which is not
        /// supported, and "7.0.3" gives 7, which is supported.
        /// </summary>
        public const int MULTI_APPLIANCE_VCENTER_MIN_VER_MAJ = 7;
        /// <summary>
        /// Fallback version used when the real version can't be read. Its major part is 6, so a
        /// failed version lookup always means "multi-appliance not supported".
        /// </summary>
        public const string VCENTER_MIN_VER = "6.7";

        /// <summary>
        /// The session is supplied by the caller and used by every instance method. Nothing here
        /// reconnects it, so all calls on one instance share that connection.
        /// </summary>
        public VCenterExtensionUtils(VCenterApiSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Connect to vCenter by credentials
        /// </summary>
        /// <param name="vCenterCreds">Connection settings</param>
        /// <returns></returns>
        /// <exception cref="VCenterException"></exception>
        public static VCenterExtensionUtils ConnectToVCenter(VCenterCredentials vCenterCreds)
        {
            // The session is opened first, so a failed connection throws before any wrapper
            // exists.
            var session = VCenterApiSession.ConnectByCreds(vCenterCreds.Ip, vCenterCreds.Login, vCenterCreds.Password, null);
            return new VCenterExtensionUtils(session);
        }

        /// <summary>
        /// Connect to vCenter by credentials.
        /// </summary>
        /// <param name="vCenterIpOrDns">IP or DNS name</param>
        /// <param name="login"></param>
        /// <param name="pass"></param>
        /// <returns></returns>
        /// <exception cref="VCenterException"></exception>
        public static VCenterExtensionUtils ConnectToVCenter(string vCenterIpOrDns, string login, string pass)
        {
            var session = VCenterApiSession.ConnectByCreds(vCenterIpOrDns, login, pass, null);
            return new VCenterExtensionUtils(session);
        }

        /// <summary>
        /// Throws OBJECT_NOT_FOUND when the plugin is absent, unlike FindExtension, which returns
        /// null. Returns null, not an empty list, when only the manifest entry is registered.
        /// </summary>
        public List<VCenterApplianceInfo>? GetRegisteredAppliances(string pluginId)
        {
            var vimExt = FindExtension(pluginId);
            if (vimExt == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                                           $"Plugin not found [plugin_id:'{pluginId}']");
            }

            return GetRegisteredAppliances(vimExt.Extension);
        }

        public string? TryGetVCenterGUID()
        {
            // Passes the session's raw API client to the helper. The result may be null.
            return VCenterUtils.GetVCenterGUID(_session.Api);
        }

        #region private

        /// <summary>
        /// Converts each server entry after index 0 into appliance info. When Server has zero or
        /// one items it returns null, because index 0 is always the manifest and never an
        /// appliance.
        /// </summary>
        private List<VCenterApplianceInfo>? GetRegisteredAppliances(Extension vimExt)
        {
            Log.Debug($"Getting registered appliances from vCenter '{_session.VCenterHost}'");
            // First exint.Server item is a "MANIFEST_SERVER" itself.
            // It needs to be skipped prior to looking for the rest of the server items related to the registered appliances.

            // No appliances found at all
            if (vimExt.Server.Length <= 1)
            {
                return null;
            }

            // Views the array from index 1 without copying it. For a 3-entry Server array this
            // covers indices 1 and 2, so it yields two appliances.
            var servers = new Span<ExtensionServerInfo>(vimExt.Server, 1, vimExt.Server.Length - 1);

            var appliances = new List<VCenterApplianceInfo>(servers.Length);

            foreach (var srv in servers)
            {
                appliances.Add(srv.ToAppliance());
            }

            Log.Debug($"Found '{appliances.Count}' appliances from vCenter '{_session.VCenterHost}'");
            return appliances;
        }

        #endregion

        #region static helpers

        /// <summary>
        /// Makes its own version lookup from credentials instead of using a session. Any exception,
        /// null info or null version is swallowed, and the fallback "6.7" is used, which returns
        /// false. Version.Parse needs at least major.minor: "8.0.2" parses to major 8 and returns
        /// true.
        /// </summary>
        public static bool CheckIfMultiapplianceSupported(string vCenterIpOrDns, string login, string pass)
        {
            // by default use last minimal VC version that supports the multi-appliance plugin type
            var vCenterVersion = VCENTER_MIN_VER;
            try
            {
                // The null-conditional and ?? chain lets a missing info object and a missing
                // Version both fall back to the minimum version string.
                vCenterVersion = VCenterUtils.GetVCenterInfo(vCenterIpOrDns, login, pass)?.Version ?? VCENTER_MIN_VER;
            }
            catch
            {
            }

            var ver = Version.Parse(vCenterVersion);

            return ver.Major >= MULTI_APPLIANCE_VCENTER_MIN_VER_MAJ;
        }

        /// <summary>
        /// Same threshold check, but the version comes from the session, with VCENTER_MIN_VER as
        /// the fallback. A fallback result is therefore false.
        /// </summary>
        public bool CheckIfMultiapplianceSupported()
        {
            var vCenterVersion = _session.GetVCenterVersion(VCENTER_MIN_VER);

            var ver = Version.Parse(vCenterVersion);

            return ver.Major >= MULTI_APPLIANCE_VCENTER_MIN_VER_MAJ;
        }

        #endregion

        #region extension API

        /// <summary>
        /// Update appliance registration details.<br />
        /// Generally for vCenter WebUI the following data are used to identify what appliance must be controlled <br />
        /// -vCenter extension data <br />
        /// -Registered appliance absolute URL <br />
        /// </summary>
        /// <param name="pluginId"></param>
        /// <param name="applianceIdentity"></param>
        /// <param name="newApplianceData"> Fill appliance settings that need to be updated only </param>
        /// <returns> True if update successfull </returns>
        /// <exception cref="VCenterException"></exception>
        public bool UpdateAppliance(string pluginId, VCenterApplianceBindSettings applianceIdentity, ref VCenterApplianceInfo newApplianceData)
        {
            // resolve identifier types appliance (url, uid, thumbprint)
            var vimExt = FindExtension(pluginId);
            if (vimExt == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                                           $"Plugin not found [plugin_id:'{pluginId}']");
            }
            return UpdateAppliance(vimExt, applianceIdentity, ref newApplianceData);
        }

        /// <summary>
        /// Handles two registration layouts. A single MANIFEST_SERVER entry is the old layout,
        /// where the primary entry is the appliance itself; only the thumbprint and the URL host
        /// change, and client 0 is kept in step. Otherwise the appliance entry is looked up by
        /// identity, and its URL, thumbprint and the fields encoded in its Type string are changed.
        /// Only non-empty input values that differ count as changes. Returns false when nothing
        /// changed, throws when no entry is found, and contacts vCenter only when an update is
        /// needed. updateData is passed by ref because the old-layout path writes a base URL back
        /// into it.
        /// </summary>
        public bool UpdateAppliance(VCenterExtension vimExt, VCenterApplianceBindSettings applianceIdentity, ref VCenterApplianceInfo updateData)
        {
            if (vimExt == null)
            {
                throw new ArgumentNullException(nameof(vimExt), "Plugin extension object not specified");
            }

            // existing is the server entry that gets changed in place; it is later written back as
            // part of the whole Extension.
            ExtensionServerInfo? existing;
            var isOldPlugin = false;

            // Found old plugin format. Mininal server set is: primary + appliance
            if (vimExt.Extension.Server?.Length == 1)
            {
                // Single registered server is treated as an old style plugin registration
                if (vimExt.Extension.Server[0].Type == MANIFEST_SERVER_TYPE)
                {
                    Log.Warn("Old plugin registration detected! Only IP, version and the certificate thumbprint values will be updated");
                    // In the old layout the manifest entry doubles as the appliance, so it is the
                    // entry to edit.
                    existing = vimExt.Extension.Server[0];
                    isOldPlugin = true;
                }
                else
                {
                    // A single entry whose type is not MANIFEST_SERVER is left untouched, and
                    // false is returned without any remote call.
                    Log.Warn("Wrong plugin registration " +
                             "('The server type is not 'MANIFEST_SERVER'). Update of plugin registration will be ignored!");
                    return false;
                }
            }
            else
            {
                // The lookup skips index 0, so the manifest entry can never be picked here. With
                // no appliance entries the result is null, and the method throws below.
                existing = LookupExtensionServer(vimExt.Extension.Server, applianceIdentity);
            }

            if (isOldPlugin)
            {
                Log.Info($"==> Prepare to update plugin: '  \r\n" +
                         $"Existing settings:[ver:{vimExt.Extension.Version}, url:'{existing.Url}', " +
                         $"thumb:'{existing.ServerThumbprint}'] \r\n" +
                         $"Update settings :[{updateData.ToLogMessage()}]");
            }
            else
            {
                Log.Info($"==> Prepare to update extension [ver:{vimExt.Extension.Version}]'  \r\n" +
                         $"existing_appliance:[{existing?.ToLogMessage() ?? "not found"}] \r\n" +
                         $"update_properties :[{updateData.ToLogMessage()}]");
            }

            // The log above runs first, so a missing appliance still appears as "not found" in the
            // log before the exception.
            if (existing == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                                           $"Appliance not found [plugin_id:'{vimExt.Extension.Key}', " +
                                           $"appliance_identity:[{applianceIdentity.ToLogMessage()}]]");
            }

            // Any failure in this block is rethrown as INTERNAL_SERVER_ERROR, including a failure
            // of the final vCenter call. Changes already made to the in-memory Extension object
            // stay on it.
            try
            {
                // begin update data
                var updated = false;

                // by plugin identity
                if (!string.IsNullOrEmpty(updateData.CertThumbprint) && existing.ServerThumbprint != updateData.CertThumbprint)
                {
                    // The thumbprint applies to both layouts. An empty value leaves the stored
                    // thumbprint as it is.
                    existing.ServerThumbprint = updateData.CertThumbprint;
                    updated = true;
                }

                if (isOldPlugin)
                {
                    #region update old style plugin params

                    if (!string.IsNullOrEmpty(updateData.Ip))
                    {
                        var builder = new UriBuilder(existing.Url);

                        if (builder.Host != updateData.Ip)
                        {
                            builder.Host = updateData.Ip;
                            existing.Url = builder.Uri.ToString();
                            updated = true;
                            Log.Info("New plugin URL is generated: '" + existing.Url + "'");
                            // In the old layout the client URL must match the server URL, so both
                            // are rewritten together. This line assumes Client has at least one
                            // entry.
                            vimExt.Extension.Client[0].Url = existing.Url;
                        }

                        // Hands the caller a config URL made of the scheme and host only; the port
                        // and path of the plugin URL are not carried over. This happens whenever
                        // Ip is non-empty, even if the host was unchanged.
                        updateData.Url = new UriBuilder(builder.Scheme, builder.Host).ToString();
                        Log.Info("New plugin config URL is generated: '" + updateData.Url + "'");
                    }

                    #endregion
                }
                else
                {
                    #region update new style plugin params

                    // In the new layout the URL is replaced as a whole when a different non-empty
                    // value is given.
                    if (!string.IsNullOrEmpty(updateData.Url) && existing.Url != updateData.Url)
                    {
                        existing.Url = updateData.Url;
                        updated = true;
                    }

                    // The Type string encodes version, UID, name and IP. If it does not parse into
                    // a valid value, those fields are skipped, but the URL and thumbprint changes
                    // above still apply.
                    var applianceType = VCenterApplianceType.ParseApplianceTypeValue(existing.Type);
                    if (!applianceType.IsValid())
                    {
                        Log.Warn("Invalid appliance type detected: '" + existing.Type + "'");
                    }
                    else
                    {
                        // by appliance identy vcpIP:vcpPort
                        if (!string.IsNullOrEmpty(updateData.Version?.Trim()) && applianceType.ApplianceVersion != updateData.Version)
                        {
                            // Whitespace-only input counts as absent. Any other value is compared
                            // and stored exactly as given, without trimming.
                            applianceType.ApplianceVersion = updateData.Version;
                            updated = true;
                        }

                        // by appliance identy vcpIP:vcpPort
                        if (!string.IsNullOrEmpty(updateData.Uid?.Trim()) && applianceType.ApplianceUID != updateData.Uid)
                        {
                            applianceType.ApplianceUID = updateData.Uid;
                            updated = true;
                        }

                        // by appliance identy vcpIP:vcpPort
                        if (!string.IsNullOrEmpty(updateData.Name?.Trim()) && applianceType.ApplianceName != updateData.Name)
                        {
                            applianceType.ApplianceName = updateData.Name;
                            updated = true;
                        }

                        // by appliance identy vcpIP:vcpPort
                        if (!string.IsNullOrEmpty(updateData.Ip?.Trim()) && applianceType.ApplianceIp != updateData.Ip)
                        {
                            applianceType.ApplianceIp = updateData.Ip;
                            var builder = new UriBuilder(existing.Url);
                            builder.Host = applianceType.ApplianceIp;
                            existing.Url = builder.Uri.ToString();
                            Log.Info("New plugin URL is generated: '" + existing.Url + "'");
                            updated = true;
                        }

                        // The Type string is re-encoded even when no field changed; this does not
                        // set the updated flag.
                        existing.Type = applianceType.ToApplianceTypeValue();
                    }

                    #endregion
                }

                // Returning here avoids a remote update when every supplied value matched what was
                // already stored.
                if (!updated)
                {
                    Log.Warn("No appliance changes detected. Extension has not been updated");
                    return false;
                }

                Log.Info("Do update extension ...");
                // The whole Extension object is sent back, so any other changes made in memory
                // before this point are saved too.
                vimExt.ExtService.UpdateExtension(vimExt.Extension);
                Log.Info("<== Update extension completed [plugin_id:'" + vimExt.Extension.Key + "']");
                return true;
            }
            catch (Exception ex)
            {
                // The original exception type is lost; only its message is kept in the wrapped
                // error.
                throw new VCenterException(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR,
                                           $"Failed to update appliance [plugin_id:'{vimExt.Extension.Key}', " +
                                           $"appliance:[{existing.ToLogMessage()}]]. " +
                                           $"Error ('{ex.Message ?? ""}')");
            }
        }

        /// <summary>
        /// Bind new plugin appliance.<br />
        /// If plugin is not registered or registered as a single appliance - only multi-appliance registration will
        /// be generated <br />
        /// If plugin is registered as a multi-appliance and some appliances are bound - new appliance will me added. <br />
        /// Be carefull. Appliance identifier (IP:Port or UID) must be unique.<br />
        /// 
        /// </summary>
        /// <param name="vimExt"></param>
        /// <param name="applianceSettings"></param>
        /// <exception cref="VCenterException"></exception>
        public void BindAppliance(VCenterExtension vimExt, VCenterApplianceBindSettings applianceSettings)
        {
            // Only changes the Extension object in memory; the caller must then call
            // ExtService.UpdateExtension, as the string overload does. The duplicate check uses
            // the same UID, then thumbprint, then URL priority as every other single-appliance
            // lookup, so uniqueness is enforced only on the identifier that is chosen.
            Log.Info($"Bind appliance [IP:'{applianceSettings.Ip ?? applianceSettings.Url}', UID:{applianceSettings.Uid}]");

            // look for applianceSettings record
            var registeredAppliances = GetRegisteredAppliances(vimExt.Extension);

            // plugin has been registered and some appliances are bound
            if (registeredAppliances != null && registeredAppliances.Count > 0)
            {
                // A match on any non-primary entry aborts the bind with OBJECT_ALREADY_EXIST
                // before anything is changed.
                var boundServer = LookupExtensionServer(vimExt.Extension.Server, applianceSettings);
                if (boundServer != null)
                {
                    throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_ALREADY_EXIST,
                                               $"Appliance already bound [" + boundServer.ToLogMessage() + "]");
                }
            }

            // use primary server as a template to register additional extension appliances
            var primaryServer = vimExt.Extension.Server[0];

            // Each value missing from the settings falls back to the extension's company and
            // description or to the primary server's admin emails. The encoded Type carries the
            // appliance identity that later UID lookups parse.
            var newExtSrv = new ExtensionServerInfo
            {
                Url = applianceSettings.Url,             // https://10.0.0.1:1715
                Type = applianceSettings.GetApplianceTypeValue(),    // appliance:uid:MiveRel VSAN:101
                Company = applianceSettings.Company ?? vimExt.Extension.Company,
                ServerThumbprint = applianceSettings.CertThumbprint, // cert hash sha1,
                AdminEmail = !string.IsNullOrEmpty(applianceSettings.AdminEmail) ? [applianceSettings.AdminEmail] : primaryServer.AdminEmail,

                Description = new Description
                {
                    Label = applianceSettings.Description ?? vimExt.Extension.Description.Label,
                    Summary = applianceSettings.Summary ?? vimExt.Extension.Description.Summary
                }
            };

            // new registration
            var servers = vimExt.Extension.Server.ToList();
            // Appending keeps index 0 as the manifest entry, which every lookup relies on.
            servers.Add(newExtSrv);

            try
            {
                // Only the array is replaced here; nothing reaches vCenter until UpdateExtension
                // is called.
                vimExt.Extension.Server = servers.ToArray();
            }
            catch (Exception ex)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR,
                                           $"Failed to bind appliance [appliance:[{applianceSettings.ToLogMessage()}]. " +
                                           $"Error ('{ex.Message ?? ""}')");
            }
        }

        /// <summary>
        /// Finds the plugin, binds the appliance in memory, then saves the extension. A
        /// VCenterException is rethrown unchanged, so codes such as OBJECT_ALREADY_EXIST reach the
        /// caller; other failures become INTERNAL_SERVER_ERROR.
        /// </summary>
        public void BindAppliance(string pluginId, VCenterApplianceBindSettings applianceSettings)
        {
            Log.Info($"==> Bind extension [plugin_id:'{pluginId ?? "undefined"}', " +
                     $"appliance:[{applianceSettings.ToLogMessage()}]]");

            var vimExt = FindExtension(pluginId);
            if (vimExt == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND, $"Plugin not found [plugin_id:'{pluginId}']");
            }

            try
            {
                BindAppliance(vimExt, applianceSettings);

                // update registration
                vimExt.ExtService.UpdateExtension(vimExt.Extension);
            }
            catch (VCenterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR,
                                           $"Failed to bind appliance [plugin_id:'{pluginId}', " +
                                           $"appliance:[{applianceSettings.ToLogMessage()}]]. " +
                                           $"Error ('{ex.Message ?? ""}')");
            }

            Log.Info("<== Bind extension completed [plugin_id:'" + pluginId + "']");
        }

        /// <summary>
        /// Removes appliances by certificate thumbprint only: the list overload of Build ignores
        /// UID and URL. Every non-primary entry whose thumbprint matches any requested one,
        /// ignoring case, is removed. A count mismatch only causes a warning. When only the
        /// manifest entry exists, it returns without contacting vCenter.
        /// </summary>
        public void UnbindAppliances(string pluginId, IReadOnlyList<VCenterApplianceBindSettings> applianceSettings)
        {
            Log.Info($"==> Unbind set of appliances #'{applianceSettings?.Count}'");

            var vimExt = FindExtension(pluginId);
            if (vimExt == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                                           $"Plugin not found [plugin_id:'{pluginId}']");
            }

            if (vimExt.Extension.Server.Length <= 1)
            {
                Log.Warn("*** There are no appliances to be removed. Only one server item 'MANIFEST_SERVER' is registered");
                Log.Info("<== Unbind ignored");
                return;
            }
            var servers = vimExt.Extension.Server.ToList();

            // first server is a manifest. Always leave it
            var lookup = ExtensionServerLookupStrategy.Build(applianceSettings);
            // This is a lazy query over the list as it was before removal. It is used only for
            // counting and logging, and always before RemoveAll runs.
            var removed = servers.Skip(1).Where(lookup.Comparer);

            // Requesting 3 thumbprints with only 2 matching gives a warning, and the 2 matches are
            // still removed. Two entries that share one thumbprint both count.
            if (removed.Count() != applianceSettings.Count)
            {
                Log.Warn("Not all of requested appliances are registered in plugin!");
                Log.Info($"Found #'{removed.Count()}' appliances in plugin registration: " + Environment.NewLine
                         + removed.ToLogMessage());
            }

            // The reference comparison with servers[0] keeps the primary entry even if its
            // thumbprint matches a requested one.
            servers.RemoveAll(srv => srv != servers[0] && lookup.Predicate(srv));
            try
            {
                var srvArray = servers.ToArray();

                vimExt.Extension.Server = srvArray;

                // Saves the reduced server list. A failure here is rethrown as
                // INTERNAL_SERVER_ERROR.
                vimExt.ExtService.UpdateExtension(vimExt.Extension);

                // Only the manifest entry remains, so the plugin now has no bound appliances.
                if (srvArray.Length <= 1)
                {
                    Log.Warn("*** Only one server item 'MANIFEST_SERVER' is still registered after appliances have been removed. There is no registered appliances!!");
                }
                else
                {
                    Log.Info("Appliances are registered after Only one server item 'MANIFEST_SERVER' is still registered after appliances have been removed. There is no registered appliances!!");
                }
            }
            catch (Exception ex)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR,
                                           $"Failed to unbind set of appliances. Error ('{ex.Message}')");
            }

            Log.Info("<== Unbind appliances completed");
        }

        /// <summary>
        /// Finds one appliance through the lookup strategy, then finds its position by a
        /// case-insensitive URL match over the whole server list. If that match is index 0, because
        /// the primary has the same URL, or there is no match at all (-1), it logs a warning and
        /// returns without change or exception.
        /// </summary>
        public void UnbindAppliance(string pluginId, VCenterApplianceBindSettings applianceSettings)
        {
            Log.Info($"==> Unbind appliance by settings'[" + applianceSettings.ToLogMessage() + "]]");

            // Extension deploy configuration is provided as an ordered list of appliances.
            // First appliance is primary.

            var vimExt = FindExtension(pluginId);
            if (vimExt == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                                          $"Plugin not found [plugin_id:'{pluginId}']");
            }

            // A missing appliance is an error here, unlike the soft return further down.
            var existAppliance = FindAppliance(vimExt, applianceSettings);
            if (existAppliance == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND, $"Appliance not found [plugin_id:'{pluginId}', appliance:[{applianceSettings.ToLogMessage()}]]");
            }

            var servers = vimExt.Extension.Server.ToList();

            //first server is a manifest. Always leave it
            var serverIndex = servers.FindIndex(srv => string.Compare(srv.Url, existAppliance.Url, true) == 0);

            // Index 0 is the manifest entry, and -1 means no URL match; both stop the unbind so
            // that the primary entry is never removed.
            if (serverIndex <= 0)
            {
                Log.Warn($"Failed to lookup target appliance in extension servers [plugin_id:'{pluginId}', " +
                         $"appliance:[{applianceSettings.ToLogMessage()}]]. " +
                         $"Stop appliance unbinding.");
                return;
            }

            // unbind specified appliance
            servers.RemoveAt(serverIndex);

            try
            {
                vimExt.Extension.Server = servers.ToArray();

                // update registration
                vimExt.ExtService.UpdateExtension(vimExt.Extension);
            }
            catch (Exception ex)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR, $"Failed to unbind appliance [plugin_id:'{pluginId}']. Error ('{ex.Message ?? ""}')");
            }

            Log.Info("<== Unbind appliance completed [plugin_id:'" + (pluginId ?? "undefined") + "']");
        }

        /// <summary>
        /// Throws when the plugin is missing. Returns null when there are no appliance entries or
        /// no entry matches.
        /// </summary>
        public ExtensionServerInfo? FindExtensionServer(string pluginId, VCenterApplianceBindSettings applianceSettings)
        {
            var vimExt = FindExtension(pluginId);
            if (vimExt == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                                           $"Plugin not found [plugin_id:'{pluginId}']");
            }

            return FindExtensionServer(vimExt, applianceSettings);
        }

        /// <summary>
        /// Returns null when no matching server entry exists; otherwise converts the entry into
        /// appliance info.
        /// </summary>
        public VCenterApplianceInfo? FindAppliance(VCenterExtension plugin, VCenterApplianceBindSettings applianceSettings)
        {
            var serverInfo = FindExtensionServer(plugin, applianceSettings);
            if (serverInfo is null)
            {
                return null;
            }
            return serverInfo.ToAppliance();
        }

        /// <summary>
        /// FindExtension returns null both when the plugin is absent and when the lookup fails, so
        /// either case reports false. An empty id still throws BAD_REQUEST.
        /// </summary>
        public bool CheckIfPluginRegistered(string pluginId)
        {
            var result = FindExtension(pluginId);
            return result != null;
        }

        /// <summary>
        /// Builds a summary of a registered plugin. Multi-appliance support comes from the vCenter
        /// version, the thumbprint and IP come from the primary entry, and the appliances come from
        /// the server list. When doGetAppliances is set and no appliance entries exist, one
        /// appliance is made up from client 0. Returns null when the plugin is absent.
        /// </summary>
        public VCenterExtensionInfo? FindRegisteredPlugin(string pluginId, bool doGetAppliances = true)
        {
            Log.Info($"Find registered plugin '{pluginId}' [do_get_appliances:'{doGetAppliances}'] ");

            var vimExt = FindExtension(pluginId)?.Extension;
            if (vimExt is null)
            {
                return null;
            }

            // May return null. Support then stays false, and the method continues as for an older
            // vCenter.
            var vcenterInfo = VCenterUtils.GetVCenterInfo(_session);

            var pluginInfo = new VCenterExtensionInfo
            {
                Version = vimExt.Version,
                LastHeartbeatTime = vimExt.LastHeartbeatTime,
                Description = vimExt.Description.Label,
                Summary = vimExt.Description.Summary,

                IsMultiApplianceSupport = false,
                IsMultiApplianceMode = false
            };

            if (vcenterInfo != null)
            {
                // Version.Parse requires at least major.minor: "7.0.3" gives major 7.
                var vcVer = Version.Parse(vcenterInfo.Version);

                Log.Info($"vCenter version '{vcVer}'");

                // major version more than 7 is generally required for the multi-platform plugins support
                if (vcVer.Major >= MULTI_APPLIANCE_VCENTER_MIN_VER_MAJ)
                {
                    pluginInfo.IsMultiApplianceSupport = true;
                }
                else
                {
                    Log.Warn("vCenter does not support the multi-instance mode");
                }
            }

            var primary = vimExt.Server[0];

            // With support enabled, a non-manifest primary is treated as a broken install. The
            // result then carries only the version and description fields, with no thumbprint, IP
            // or appliances.
            if (pluginInfo.IsMultiApplianceSupport && primary.Type != MANIFEST_SERVER_TYPE)
            {
                Log.Error($"Plugin has seems its installation broken. " + 
                          $"First registered server is a none '{MANIFEST_SERVER_TYPE}' but actually is {primary.Type}!");
                return pluginInfo;
            }

            // primary server data
            pluginInfo.Thumbprint = primary.ServerThumbprint;
            // The primary URL must be absolute; its host becomes PluginIp.
            var primaryUri = new Uri(primary.Url);
            pluginInfo.PluginIp = primaryUri.Host;

            // check registered appliances
            if (pluginInfo.IsMultiApplianceSupport)
            {
                if (doGetAppliances)
                {
                    // Multi-appliance mode is set only when at least one appliance entry exists.
                    pluginInfo.Appliances = GetRegisteredAppliances(vimExt)?.ToArray();

                    if (pluginInfo.Appliances != null && pluginInfo.Appliances.Length != 0)
                    {
                        pluginInfo.IsMultiApplianceMode = true;
                    }
                }
                else if (vimExt.Server.Length > 1)
                {
                    // Without building appliance objects, mode is set as soon as one non-primary
                    // entry has a recognized appliance Type.
                    var servers = new Span<ExtensionServerInfo>(vimExt.Server, 1, vimExt.Server.Length - 1);
                    foreach (var srv in servers)
                    {
                        if (VCenterApplianceType.IsApplianceType(srv.Type))
                        {
                            pluginInfo.IsMultiApplianceMode = true;
                            break;
                        }
                    }
                }
            }

            // Also runs when the vCenter version is too old, because mode stays false then. When
            // doGetAppliances is false, no appliance is made up and Appliances stays unset.
            if (doGetAppliances && !pluginInfo.IsMultiApplianceMode)
            {
                Log.Warn($"Registered plugin instance is not registered as a multi-appliance! Single appliance will be generated");

                // The made-up appliance takes its IP from the client 0 URL host, its thumbprint
                // from server 0 and its version from client 0, and is always marked READY.
                var clientUri = new Uri(vimExt.Client[0].Url);
                var plApplianceIp = clientUri.Host;

                pluginInfo.Appliances = new VCenterApplianceInfo[]
                {
                    new VCenterApplianceInfo
                    {
                        CertThumbprint = vimExt.Server[0].ServerThumbprint,
                        Ip = plApplianceIp,
                        State = ApplianceState.READY,
                        Version = vimExt.Client[0].Version,
                    }
                };

                Log.Info($"Generated appliance: [Cert:'{pluginInfo.Appliances[0].CertThumbprint}', " +
                         $"ip:'{pluginInfo.Appliances[0].Ip}', " +
                         $"ver:'{pluginInfo.Appliances[0].Version}'");
            }

            return pluginInfo;
        }

        /// <summary>
        /// A null or empty id throws BAD_REQUEST. A missing extension and any exception during
        /// lookup both return null; the exception is logged as a warning only. The result bundles
        /// the extension with the manager that found it, and later updates go through that same
        /// manager as ExtService.
        /// </summary>
        public VCenterExtension? FindExtension(string? pluginId)
        {
            Log.Info($"Lookup plugin extension [plugin_id:'{pluginId ?? "undefined"}', " +
                      $"vcenter:'{_session.VCenterHost}']");

            if (string.IsNullOrEmpty(pluginId))
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.BAD_REQUEST, $"Plugin id not specified");
            }

            try
            {
                // A new manager wrapper is built on every call from the session's client and the
                // service content's extension manager reference.
                var extMgr = new ExtensionManager(_session.Api, _session.Api.ServiceContent.ExtensionManager);

                var ext = extMgr.FindExtension(pluginId);
                if (ext == null)
                {
                    Log.Info($"Extension not found [plugin_id:'{pluginId}', " +
                              $"vcenter:'{_session.VCenterHost}']");
                    return null;
                }
                return VCenterExtension.CreateExtensionInstance(ext, extMgr);
            }
            catch (Exception e)
            {
                // The error is swallowed, so callers can't tell a failed lookup from a missing
                // plugin.
                Log.Warn($"Failed to lookup plugin extension [plugin_id:'{pluginId}', " +
                                     $"vcenter:'{_session.VCenterHost}']. " +
                                     $"Error ('{e.Message}')");
            }

            Log.Info($"Extension not found [plugin_id:'{pluginId}', " +
                      $"vcenter:'{_session.VCenterHost}']");
            return null;
        }

        /// <summary>
        /// Unregister existent plugi
        /// </summary>
        /// <param name="pluginId"> Plugin identifier within vCenter registry. Generally is a plugin_uid </param>
        /// <exception cref="VCenterException"></exception>
        public void UnregisterExtension(string? pluginId)
        {
            // Checks existence first, so a missing plugin gives OBJECT_NOT_FOUND rather than an
            // API error. API exceptions become API_CALL_FAILED, and anything else becomes
            // INTERNAL_SERVER_ERROR.
            Log.Info($"==> Unregister extension [plugin_id:'{pluginId ?? "undefined"}']");
            var vimExt = FindExtension(pluginId);
            if (vimExt == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                                           $"Extension not found [plugin_id:'{pluginId}']");
            }

            try
            {
                // extension is exist. Delete it
                vimExt.ExtService.UnregisterExtension(pluginId);
            }
            catch (VimException vimEx)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.API_CALL_FAILED,
                                          $"Failed to unregister extension. Error('{vimEx.Message}')");
            }
            catch (Exception e)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR,
                                          $"Failed to unregister extension. Error('{e.Message}')");
            }

            Log.Info("<== Unregister extension completed [plugin_id:'" + (pluginId ?? "undefined") + "']");
        }

        /// <summary>
        /// Applies the deploy settings to the primary entry and client 0, and saves only when
        /// something changed. It returns the extension in either case. Errors from the updater,
        /// such as a non-https URL, are thrown outside the try block and are not wrapped.
        /// </summary>
        public VCenterExtension UpdateExtension(VCenterExtensionDeploySettings extSettings)
        {
            Log.Info("==> Update extension [plugin_id:'" + (extSettings.Id ?? "undefined") + "']");

            var vimExt = FindExtension(extSettings.Id);
            if (vimExt == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_NOT_FOUND,
                                           "Extension not found [plugin_id:'" + (extSettings.Id ?? "undefined") + "']");
            }

            // do not update if nothing to update
            if (ExtensionDataUpdater.UpdateAllData(vimExt, extSettings))
            {
                try
                {
                    vimExt.ExtService.UpdateExtension(vimExt.Extension);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to update extension data. Error('" + e.Message + "')");
                    throw new VCenterException(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR,
                      "Failed to update extension data. Error('" + e.Message + "')");
                }
            }

            Log.Info("<== Update extension completed plugin id:'" + extSettings.Id + "']");
            return vimExt;
        }

        /// <summary>
        /// Register new extension
        /// </summary>
        /// <param name="extSettings">Extension deploy settings</param>
        /// <exception cref="VCenterException"></exception>
        public void RegisterExtension(in VCenterExtensionDeploySettings extSettings)
        {
            // Fails with OBJECT_ALREADY_EXIST if the id is already registered. Builds an extension
            // with one remote client entry and one or two server entries: the manifest primary at
            // the plugin URL and, if appliances are given, only the first appliance.
            Log.Info("==> Register extension [plugin_id::'" + (extSettings.Id ?? "undefined") + "']");

            var vimExt = FindExtension(extSettings.Id);

            // if plugin registered, do not do nothing witout update request
            if (vimExt != null)
            {
                Log.Warn("Extension already exist [plugin_id:'" + extSettings.Id + "']");
                throw new VCenterException(ErrorModel.ErrorCodeEnum.OBJECT_ALREADY_EXIST,
                                           "Extension already exist [plugin_id:'" + extSettings.Id + "']");
            }

            Log.Info("Preparing extension data");
            // The heartbeat time is set to the current UTC time at registration.
            var ext = new Extension()
            {
                Version = extSettings.Version,
                Company = extSettings.Company,
                ShownInSolutionManager = extSettings.ShowInSolutionManager,
                Key = extSettings.Id,
                LastHeartbeatTime = DateTime.UtcNow,
                Description = new Description()
                {
                    Label = extSettings.Description,
                    Summary = extSettings.Summary
                }
            };

            // Editor section settings

            ext.Client = new ExtensionClientInfo[]
            {
                new ExtensionClientInfo
                {
                    // The client and both server entries share the extension's Description object.
                    Company = extSettings.Company,
                    Version = extSettings.Version,
                    Url = extSettings.PluginUrl,
                    Description = ext.Description,
                    Type = REMOTE_PLUGIN_TYPE
                }
            };

            // Index 0 must be the manifest entry, so the primary is added before any appliance.
            var extServers = new List<ExtensionServerInfo>();

            // At least primary server will be registered.
            var primarySrv = new ExtensionServerInfo
            {
                AdminEmail = [extSettings.AdminEmail ?? ADMIN_EMAIL],
                Company = extSettings.Company,
                Description = ext.Description,
                ServerThumbprint = extSettings.CertThumbprint,
                Url = extSettings.PluginUrl,
                Type = MANIFEST_SERVER_TYPE
            };
            extServers.Add(primarySrv);

            // if there are appliances specified - register it 
            if (extSettings.Appliances != null && extSettings.Appliances.Length != 0)
            {
                // With 3 appliances given, only Appliances[0] is registered; the rest are ignored,
                // with a warning.
                if (extSettings.Appliances.Length > 1)
                {
                    Log.Warn("Found the multiple appliance configuration [plugin_id:'" + extSettings.Id + "']. Only first appliance configuration will be applied");
                }

                var applService = new ExtensionServerInfo
                {
                    AdminEmail = [extSettings.AdminEmail ?? ADMIN_EMAIL], // plugin owner e-mail address
                    Company = extSettings.Company,
                    Description = ext.Description,
                    ServerThumbprint = extSettings.Appliances[0].CertThumbprint, // cert hash sha1,
                    Url = extSettings.Appliances[0].Url,

                    // Identifier && identifier is used for the federation of VSAN VCSA services
                    Type = extSettings.Appliances[0].GetApplianceTypeValue(),
                };
                extServers.Add(applService);
            }
            else
            {
                Log.Info("No appliance configuration found [plugin_id:'" + extSettings.Id + "']");
            }

            // The list is copied into the array that vCenter receives.
            ext.Server = extServers.ToArray();

            try
            {
                Log.Info("Do register extension '" + extSettings.Id + "'");
                // A separate manager is used, because FindExtension returned null and so provided
                // none.
                var extMgr = new ExtensionManager(
                    _session.Api, _session.Api.ServiceContent.ExtensionManager);

                // The full extension, including URLs and thumbprints, is written to the log as
                // indented JSON before registration.
                Log.Info($"Extension configuration:" +Environment.NewLine+ 
                         Newtonsoft.Json.JsonConvert.SerializeObject(ext, Newtonsoft.Json.Formatting.Indented));
                extMgr.RegisterExtension(ext);
            }
            catch (VimException vimEx)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.API_CALL_FAILED,
                                          $"Failed to register extension [plugin_id:'{extSettings.Id}']. " +
                                          $"Error ('{vimEx.Message ?? "undefined"}')");
            }
            catch (Exception e)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.INTERNAL_SERVER_ERROR,
                                           $"Failed to register extension [plugin_id:'{extSettings.Id}']. " +
                                           $"Error ('{e.Message ?? "undefined"}')");
            }

            Log.Info("<= Register extension completed [plugin_id:'" + extSettings.Id + "']");
        }

        #endregion

        #region private
        /// <summary>
        /// Returns null when Server is null or holds only the manifest entry, so callers never
        /// search an empty appliance range.
        /// </summary>
        private static ExtensionServerInfo? FindExtensionServer(VCenterExtension vimExt, VCenterApplianceBindSettings applianceSettings)
        {
            if (vimExt.Extension.Server == null)
            {
                return null;
            }
            if (vimExt.Extension.Server.Length <= 1)
            {
                return null;
            }

            return LookupExtensionServer(vimExt.Extension.Server, applianceSettings);
        }

        /// <summary>
        /// Loop-up extension servers assigned by their type
        /// </summary>
        /// <param name="servers"></param>
        /// <param name="applSettings"></param>
        /// <returns></returns>
        private static ExtensionServerInfo? LookupExtensionServer(in ExtensionServerInfo[] servers, VCenterApplianceBindSettings applSettings)
        {
            // Picks one comparison for the settings: UID, then thumbprint, then URL.
            var lookupStrategy = ExtensionServerLookupStrategy.Build(applSettings);

            Log.Info($"Lookup extension server by settings: " + applSettings.ToLogMessage() + "]");

            // first server is a manifest, not an appliance
            var result = servers.Skip(1).FirstOrDefault(srvInfo => lookupStrategy.Execute(in srvInfo));

            Log.Info($"Found server: " + (result?.ToLogMessage() ?? "none"));

            return result;
        }

        #endregion

        /// <summary>
        /// One static logger is shared by every instance and by the nested helper classes.
        /// </summary>
        private static readonly NLog.ILogger Log = PlatformLogManager.GetDefaultLogger("VCenter.Extension");
        /// <summary>
        /// Every instance call runs against this session.
        /// </summary>
        private readonly VCenterApiSession _session;

        #region ExtensionServerLookupStrategy

        /// <summary>
        /// Describe the ExtensionServerInfo comparer
        /// </summary>
        private class ExtensionServerLookupStrategy
        {
            /// <summary>
            /// The matching function, set once by Build and used through Execute or Predicate.
            /// </summary>
            public Func<ExtensionServerInfo, bool> Comparer { get; init; }

            /// <summary>
            /// Adapts the comparer to List.RemoveAll. A new delegate is created on each access.
            /// </summary>
            public Predicate<ExtensionServerInfo> Predicate => 
                new Predicate<ExtensionServerInfo>((ExtensionServerInfo t) => Comparer(t));

            public bool Execute(in ExtensionServerInfo data) =>
                Comparer(data);

            /// <summary>
            /// Priority is UID, then thumbprint, then URL; whitespace-only values count as absent.
            /// Settings with Uid "  " and a thumbprint pick the thumbprint comparer. With neither,
            /// the URL is used even if it is null; string.Compare treats two nulls as equal.
            /// </summary>
            public static ExtensionServerLookupStrategy Build(VCenterApplianceBindSettings aplSettings) 
            { 
                if(!string.IsNullOrEmpty(aplSettings.Uid?.Trim()))
                {
                    return new ExtensionServerLookupStrategy()
                    {
                        Comparer = GetApplianceUidComparer(aplSettings.Uid!)
                    };
                }
                if (!string.IsNullOrEmpty(aplSettings.CertThumbprint?.Trim()))
                {
                    return new ExtensionServerLookupStrategy()
                    {
                        Comparer = GetThumbprintComparer(aplSettings.CertThumbprint!)
                    };
                }
                return new ExtensionServerLookupStrategy()
                {
                    Comparer = GetUrlComparer(aplSettings.Url!)
                };
            }

            /// <summary>
            /// Matches by thumbprint only, against every thumbprint in the list.
            /// </summary>
            public static ExtensionServerLookupStrategy Build(IReadOnlyList<VCenterApplianceBindSettings> apls)
            {
                return new ExtensionServerLookupStrategy()
                {
                    Comparer = GetThumbprintComparer(apls.Select(t => t.CertThumbprint)!)
                };
            }

            /// <summary>
            /// Case-insensitive equality, so "ab:cd" matches "AB:CD".
            /// </summary>
            public static Func<ExtensionServerInfo, bool> GetThumbprintComparer(string originThumbprint)
            {
                return (ExtensionServerInfo ext) =>
                       {
                           return string.Compare(originThumbprint, ext.ServerThumbprint, true) == 0;
                       };
            }

            public static Func<ExtensionServerInfo, bool> GetApplianceUidComparer(string originAppliance)
            {
                return (ExtensionServerInfo ext) =>
                       {
                           // An entry whose Type doesn't parse leaves ApplianceUID null, so it
                           // never matches a non-empty UID.
                           var srvApplType = VCenterApplianceType.ParseApplianceTypeValue(ext.Type);
                           return string.Compare(originAppliance, srvApplType?.ApplianceUID, true) == 0;
                       };
            }

            /// <summary>
            /// An entry matches when any listed thumbprint equals its own, ignoring case.
            /// </summary>
            public static Func<ExtensionServerInfo, bool> GetThumbprintComparer(IEnumerable<string> originThumbprints)
            {
                return (ExtensionServerInfo ext) =>
                {
                    return originThumbprints.FirstOrDefault(x => string.Compare(x,
                                                                      ext.ServerThumbprint,
                                                                      true) == 0) != null;
                };
            }

            public static Func<ExtensionServerInfo, bool> GetUrlComparer(string originUrl)
            {
                return (ExtensionServerInfo ext) =>
                {
                    return  string.Compare(originUrl, ext.Url, true) == 0;
                };
            }
        }

        #endregion

        /// <summary>
        /// Changes the primary server entry and client 0 in memory from deploy settings; saving is
        /// left to the caller.
        /// </summary>
        private class ExtensionDataUpdater
        {
            public static bool UpdateAllData(VCenterExtension vimExt, VCenterExtensionDeploySettings extSettings)
            {
                bool isUpdated = false;
                // Each step has its own if, so all three run even after an earlier one reports a
                // change.
                if (UpdateExtensionVersion(vimExt, extSettings))
                {
                    isUpdated = true;
                }

                if (UpdateExtensionUrl(vimExt, extSettings))
                {
                    isUpdated = true;
                }

                if (UpdateExtensionThumbprint(vimExt, extSettings))
                {
                    isUpdated = true;
                }

                return isUpdated;
            }

            /// <summary>
            /// Changes the version only when the current one compares lower; an equal or older
            /// target is ignored. The stored value is the parsed version's string form, and client
            /// 0 gets the same value.
            /// </summary>
            public static bool UpdateExtensionVersion(VCenterExtension vimExt, VCenterExtensionDeploySettings extSettings)
            {
                if (string.IsNullOrEmpty(extSettings.Version))
                {
                    Log.Info("Ignore plugin version updating");
                    return false;
                }
                var newVer = VCenterUtils.ParseVersion(extSettings.Version);
                var currentVer = VCenterUtils.ParseVersion(vimExt.Extension.Version);

                if (currentVer.CompareTo(newVer) >= 0)
                {
                    Log.Info("Plugin version is up to date. Current version '" + vimExt.Extension.Version + "'");
                    return false;
                }
                Log.Info($"Updating plugin version. Current version '{vimExt.Extension.Version}', new version '{newVer}'");
                vimExt.Extension.Version = newVer.ToString();
                vimExt.Extension.Client[0].Version = vimExt.Extension.Version;
                return true;
            }

            public static bool UpdateExtensionUrl(VCenterExtension vimExt, VCenterExtensionDeploySettings extSettings)
            {
                if (string.IsNullOrEmpty(extSettings.PluginUrl))
                {
                    Log.Info("Ignore plugin url updating");
                    return false;
                }

                var url = new Uri(extSettings.PluginUrl);

                if (url.Scheme != "https")
                {
                    throw new VCenterException(ErrorModel.ErrorCodeEnum.INVALID_PARAMETER,
                                               "Invalid scheme within plugin Url [Url:'" + extSettings.PluginUrl + "']. Only 'https' is allowed");
                }

                // An update happens when either the server 0 URL or the client 0 URL differs, and
                // both are then set together.
                if (vimExt.Extension.Server[0].Url == extSettings.PluginUrl &&
                    vimExt.Extension.Client[0].Url == extSettings.PluginUrl)
                {
                    Log.Info("Plugin url is up to date. Plugin url '" + vimExt.Extension.Server[0].Url + "'");
                    return false;
                }

                Log.Info($"Updating plugin url. Current url is '{vimExt.Extension.Server[0].Url}', " +
                         $"new url '{extSettings.PluginUrl}'");

                vimExt.Extension.Server[0].Url = extSettings.PluginUrl;
                vimExt.Extension.Client[0].Url = extSettings.PluginUrl;
                return true;
            }

            /// <summary>
            /// Only the primary entry's thumbprint changes. The comparison is exact and
            /// case-sensitive, unlike the case-insensitive lookup comparers.
            /// </summary>
            public static bool UpdateExtensionThumbprint(VCenterExtension vimExt, VCenterExtensionDeploySettings extSettings)
            {
                if (string.IsNullOrEmpty(extSettings.CertThumbprint))
                {
                    Log.Info("Ignore plugin thumbprint updating");
                    return false;
                }

                if (vimExt.Extension.Server[0].ServerThumbprint == extSettings.CertThumbprint)
                {
                    Log.Info("Plugin thumbprint is up to date. Plugin thumbprint '" + vimExt.Extension.Server[0].ServerThumbprint + "'");
                    return false;
                }

                Log.Info($"Updating plugin thumbprint. Current thumbprint is '{vimExt.Extension.Server[0].ServerThumbprint}', " +
                         $"new url '{extSettings.CertThumbprint}'");
                vimExt.Extension.Server[0].ServerThumbprint = extSettings.CertThumbprint;
                return true;
            }
        }
    }
}

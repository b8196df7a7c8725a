/*
 * Creates authenticated vCenter API sessions for the plugin. It connects from a plugin UI session
 * or, when none is given, from the service-user credentials in the stored vCenter configuration.
 * Initialize must run before GetSession, because it creates the configuration provider. It also
 * builds a cache keyed by UI session whose entries expire after a period without access.
 * SessionCacheLoader builds cached sessions along the same two paths as GetSession, and
 * SessionCacheRemover logs each removal notification.
 */
using NLog;
using LanroLia.Common;
using LanroLia.Common.IO;
using LanroLia.Common.Log;
using LanroLia.Utils;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Cache;
using MiveRel.vCenter.Utils.Sessions;
using System;
using VMware.Vim;

namespace LanroLia.Platform.VMware.vCenter
{
    public class VCenterSessionService : Singleton<VCenterSessionService>
    {
        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("VCenter.SessionService");
        /// <summary>
        /// SessionTimeout is read as minutes once, in Initialize. A timeout of 20 evicts a session
        /// untouched for 20 minutes, and a later change in the stored configuration does not alter
        /// this cache.
        /// </summary>
        private Cache<VCenterPluginUiSession, VCenterApiSession> _sessionsCache;
        private VCenterConfigurationProvider _configProvider;

        /// <summary>
        /// Private, so the only instance comes from
        /// Singleton&lt;VCenterSessionService&gt;.Instance.
        /// </summary>
        private VCenterSessionService() { }

        /// <summary>
        /// Calling it again replaces both the configuration provider and the cache with new ones.
        /// </summary>
        public void Initialize(IPlatform platform)
        {
            _configProvider = new VCenterConfigurationProvider(platform);

            _sessionsCache = new CacheBuilder<VCenterPluginUiSession, VCenterApiSession>()
                .ExpireAfterAccess(TimeSpan.FromMinutes(_configProvider.GetConfiguration().SessionTimeout))
                .SetRemovalHandler(new SessionCacheRemover())
                .Build(new SessionCacheLoader(_configProvider));
        }

        /// <summary>
        /// Connect to vCenter server.
        /// </summary>
        /// <param name="uiSession">VCenter UI session</param>
        /// <param name="tryServiceUser">Whether to establish connection with service user credentials</param>
        /// <exception cref="VCenterException"></exception>
        public VCenterApiSession GetSession((string ssId, string ssGateway) uiSession, bool tryServiceUser = true, 
            VCenterUtils.VimClientImplBinder VimClientImplBinder = null)
        {
            Log.Info(" +-- Creating vCenter session");

            // The configuration is read on every call, so a changed stored configuration applies
            // to the next session. This check sits outside the try, so its exception is not logged
            // a second time by the catch.
            VCenterConfiguration config = _configProvider.GetConfiguration();
            if (config is null || !config.IsConfigured)
            {
                Log.Error("Plugin is not installed on current appliance. vCenter session can not be created");
                throw new VCenterException("Plugin is not installed on current appliance. vCenter session can not be created");
            }

            try
            {
                // A null or empty ss_id or ss_gateway falls back to the service user. When
                // tryServiceUser is false, the call fails instead.
                if (string.IsNullOrEmpty(uiSession.ssId) || string.IsNullOrEmpty(uiSession.ssGateway))
                {
                    if (!tryServiceUser)
                    {
                        Log.Warn($"Failed to create vCenter session! Error ('Invalid plugin UI session parameters " +
                            $"[ss_id:'{uiSession.ssId}', ss_gateway:'{uiSession.ssGateway}'])");
                        // Thrown inside the try, so the catch below logs it again before
                        // rethrowing.
                        throw new VCenterException("Invalid plugin UI session data");
                    }

                    Log.Warn("Connect to vCenter using credentials of a service user ('Plugin UI session is not specified')");
                    var session = VCenterApiSession.ConnectByCreds(config.Host,
                        config.Authentication.User,
                        config.Authentication.Pwd,
                        VimClientImplBinder);

                    Log.Info($"New session '[user:'{config.Authentication.User}', host:'{config.Host}']' create");

                    return session;
                }

                // The UI session is paired with the configured extension GUID. VimClientImplBinder
                // is passed through unchanged on both connection paths.
                return VCenterApiSession.ConnectByPluginUiSession(config.Host,
                        new VCenterPluginUiSession(uiSession.ssId, config.GUID, uiSession.ssGateway), VimClientImplBinder);
            }
            catch (Exception ex)
            {
                Log?.Error($"Failed to create vCenter session " +
                    $"[ss_id:'{uiSession.ssId}', ss_gateway:'{uiSession.ssGateway}'! Error ('{ex.Message}')");
                // Rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Logs the removal and takes no further action on the removed session.
        /// </summary>
        public class SessionCacheRemover : CacheRemovalListener<VCenterPluginUiSession, VCenterApiSession>
        {
            public override void OnRemoval(CacheNotification<VCenterPluginUiSession, VCenterApiSession> notification)
            {
                Log.Info("Cached session has been expired");
            }
        }

        public class SessionCacheLoader : CacheLoader<VCenterPluginUiSession, VCenterApiSession>
        {
            private VCenterConfigurationProvider _configProvider;
            public SessionCacheLoader(VCenterConfigurationProvider configProvider) { _configProvider = configProvider; }

            /// <summary>
            /// Builds the session for a cache key. An empty PluginApiSessionId selects the
            /// service-user credentials; otherwise the key itself is used to connect.
            /// </summary>
            public override VCenterApiSession Load(VCenterPluginUiSession session)
            {
                try
                {
                    Log.Info("Creating vCenter session");

                    VCenterConfiguration config = _configProvider.GetConfiguration();
                    if (config is null || !config.IsConfigured)
                    {
                        Log.Error("Plugin is not installed on current appliance. vCenter session can not be created and cached");
                        throw new Exception("Plugin is not installed on current appliance. vCenter session can not be created and cached");
                    }

                    if (string.IsNullOrEmpty(session.PluginApiSessionId))
                    {
                        Log.Error("Plugin UI session is not specified. Connect using credentials of a service user");
                        var newSession = VCenterApiSession.ConnectByCreds(config.Host,
                            config.Authentication.User,
                            config.Authentication.Pwd,
                            null);

                        Log.Info($"New session '[user:'{config.Authentication.User}', host:'{config.Host}']' is cached");
                        return newSession;
                    }

                    Log.Info("Connect to vCenter using plugin UI session");
                    return VCenterApiSession.ConnectByPluginUiSession(config.Host, session, null);
                }
                catch (Exception ex)
                {
                    // Every failure, including an unconfigured plugin, is logged and turned into a
                    // null result instead of an exception.
                    Log.Error("Failed creating vCenter session. Error ('" + ex.Message + "')");
                    return null;
                }
            }
        }
    }
}

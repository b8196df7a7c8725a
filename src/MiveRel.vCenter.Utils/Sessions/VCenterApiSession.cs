/*
 * Wraps a connected VimClient together with the UserSession logged in on it, and offers several
 * ways to build that pair: from credentials, by cloning a plugin UI session from its ticket, or by
 * binding objects the caller already has. One credentials factory reports failure through an out
 * status and a null result, while the others throw. ConnectByCreds and the address-based
 * ConnectByPluginUiSession dispose the client they opened if login or cloning fails. Once built,
 * the session answers privilege checks through vCenter's AuthorizationManager for its own user
 * name, and Disconnect hands the client to VCenterUtils.DisposeVCenterClient.
 */
using System.Linq;
using NLog;
using LanroLia.Common.Data.Model.Platform;
using MiveRel.vCenter.Utils.Extensions;
using VMware.Vim;

namespace MiveRel.vCenter.Utils.Sessions;

public sealed class VCenterApiSession : VCenterSession
{
    #region FIELDS

    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set once in the constructor and never replaced, so one instance always speaks for the same
    /// client and login.
    /// </summary>
    private readonly UserSession _apiSession;
    private readonly VimClient _api;
    /// <summary>
    /// Host part of the client's ServiceUrl, used in log messages and by callers such as
    /// VCenterUtils.GetVCenterInfo.
    /// </summary>
    private readonly String _vCenterHost;

    #endregion

    #region PROPERTIES

    public VimClient Api            => _api;
    public VMware.Vim.UserSession ApiSession => _apiSession;
    public String VCenterHost      => _vCenterHost;
    /// <summary>
    /// Null when the session object is missing. UserName below has no such guard, but the
    /// constructor already rejects a null session.
    /// </summary>
    public String ClientHost => ApiSession?.IpAddress;
    public String UserName   => _apiSession.UserName;

    #endregion

    #region PRIVILEGED

    /// <summary>
    /// Returns true only when each name in privileges appears in the Privileges of every result
    /// vCenter returns for the given objects. For example, with privileges {"A","B"} and two
    /// results where the second lacks "B", it logs a warning for "B" and returns false. A null
    /// privileges array throws inside the try and ends as false, as does any other exception. An
    /// empty array, or a query returning no results, yields true.
    /// </summary>
    public Boolean HasPrivilegesOn(String[] privileges, ManagedObjectReference[] objects = null)
    {
        try
        {
            // Locks on the instance, so concurrent checks on the same session run one at a time.
            lock (this)
            {
                AuthorizationManager authManager = new AuthorizationManager(Api, Api.ServiceContent.AuthorizationManager);

                // Without explicit objects, the check covers only the inventory root folder.
                if (objects == null)
                    objects = new[]{ Api.ServiceContent.RootFolder };
                
                
                // Stops before querying, because privileges are fetched by user name.
                if (String.IsNullOrEmpty(ApiSession.UserName))
                {
                    _logger.Error("Empty user name from vCenter session");
                    return false;
                }
                
                _logger.Info($"Total privileges to be checked '{privileges.Length}'");

                List<UserPrivilegeResult> userPrivilege = authManager.FetchUserPrivilegeOnEntities(
                    objects,
                    ApiSession.UserName).ToList();

                _logger.Info($"Fetched '{userPrivilege?.Count ?? 0}' privileges for session " +
                             $"'{ApiSession?.UserName ?? ApiSession?.FullName}' " +
                             $"vCenter '{VCenterHost}'.");

                foreach (UserPrivilegeResult result in userPrivilege)
                {
                    foreach (String priv in privileges)
                    {
                        if (!result.Privileges!.Contains(priv))
                        {
                            _logger.Warn($"Privilege '{priv}' is required but not assigned");
                            return false;
                        }
                    }
                }

                return true;
            }
        }
        catch (Exception exception)
        {
            _logger.Error($"Failed getting privileges! Error ('{exception.Message}')");
            _logger.Debug(exception.StackTrace ?? "");
        }

        return false;
    }
    
    #endregion

    #region BUILD_AND_DISPOSE

    /// <summary>
    /// Private, so every instance comes from one of the static factories. new Uri throws if the
    /// client's ServiceUrl is not an absolute URI.
    /// </summary>
    private VCenterApiSession(VimClient api, UserSession apiSession)
    {
        _api = api ?? throw new Exception("API access object should exist");
        _apiSession = apiSession ?? throw new Exception("API session object should exist");
        _vCenterHost = new Uri(api.ServiceUrl).Host;

        _logger?.Info("VCenter API session created");
    }

    /// <summary>
    /// Wraps existing objects without connecting or logging in; the same null checks apply.
    /// </summary>
    public static VCenterApiSession Bind(VimClient vim, UserSession session)
    {
        return new VCenterApiSession(vim, session);
    }

    /// <summary>
    /// On success, status stays OK. A VCenterException passes its own code into status, for example
    /// SERVER_NOT_AVAILABLE from ConnectVCenter. Any other failure, such as a rejected login, sets
    /// NOT_AUTHORIZED and disposes the client. Both failure paths return null.
    /// </summary>
    public static VCenterApiSession TryConnectByCreds(String addr, String login, String pass,
        out ErrorModel.ErrorCodeEnum status)
    {
        status = ErrorModel.ErrorCodeEnum.OK;

        VimClient api = null;
        try
        {
            api = VCenterUtils.ConnectVCenter(addr);
            _logger.Info($"Login to vCenter '{addr ?? "undefined"}' as '{login ?? "undefined"}'");
            UserSession session = api.Login(login, pass);

            return new VCenterApiSession(api, session);
        }
        catch (VCenterException ex)
        {
            status = ex.ErrorCode;
            _logger.Error($"vCenter is unaccessible at '{addr ?? "undefined"}'");
        }
        catch (Exception exception)
        {
            status = ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED;
            _logger.Error($"vCenter login failed '{addr ?? "undefined"}'. Error ('{exception.Message}')");
            api?.Dispose();
        }

        return null;
    }

    /// <summary>
    /// Connection errors come from ConnectVCenter outside the try and reach the caller as its
    /// VCenterException. Any failure during login disposes the new client and is replaced by
    /// NOT_AUTHORIZED.
    /// </summary>
    public static VCenterApiSession ConnectByCreds(String addr, String login, String pass,
                                                    VCenterUtils.VimClientImplBinder cfgBinder = null)
    {
        _logger.Info($"Connect to vCenter '{addr}' using credentials '{login}'");
        
        VimClient api = VCenterUtils.ConnectVCenter(addr, cfgBinder);
        
        try
        {
            _logger.Info($"Login to vCenter ");
            return new VCenterApiSession(api, api.Login(login, pass));
        }
        catch (Exception exception)
        {
            _logger.Warn($"Failed to login to vCenter '{addr}' using credentials '{login}'! Error ('{exception.Message}')");
            api?.Dispose();
            throw new VCenterException(ErrorModel.ErrorCodeEnum.NOT_AUTHORIZED, "Authentication failed");
        }
    }

    /// <summary>
    /// Works on a client the caller already connected. On failure it disposes that client and
    /// rethrows the original exception, so the caller must not reuse the client afterwards.
    /// </summary>
    public static VCenterApiSession ConnectByPluginUiSession(VimClient vCenterApi, 
                                                VCenterPluginUiSession pluginUiSession)
    {
        _logger.Info($"Login to vCenter using plugin UI session '{pluginUiSession.PluginApiSessionId}'");
        
        try
        {
            _logger.Info($"Acquire ticket for plugin UI session '{pluginUiSession.PluginApiSessionId}'");
            String sessionTicket = pluginUiSession.GetSessionTicket();
            
            // Only the first five characters of the ticket are logged. A ticket that is null or
            // shorter than five characters makes Substring throw, and that lands in the catch.
            _logger.Info($"Clone plugin UI session '{pluginUiSession.PluginApiSessionId}' " +
                            $"using ticket '{sessionTicket.Substring(0, 5)}XXX'");

            SessionManager sessionManager = new SessionManager(vCenterApi, vCenterApi.ServiceContent.SessionManager);
            UserSession userSession = sessionManager.CloneSession(sessionTicket);

            _logger.Info($"Login using plugin UI session '{pluginUiSession.PluginApiSessionId}' " + 
                         $"has been completed for user '{userSession.UserName}'");
            return new VCenterApiSession(vCenterApi, userSession);
        }
        catch (Exception exception)
        {
            _logger.Warn($"Failed to login to vCenter using plugin UI session " + 
                         $"'{pluginUiSession.PluginApiSessionId}'! Error ('{exception.Message}')");
            
            vCenterApi?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens its own client first; errors there propagate directly. Failures while fetching the
    /// ticket or cloning dispose that client and rethrow.
    /// </summary>
    public static VCenterApiSession ConnectByPluginUiSession(String addr, 
                                                VCenterPluginUiSession pluginUiSession,
                                                VCenterUtils.VimClientImplBinder vimClientCfg = null)
    {
        _logger.Info($"Connect to vCenter '{addr}' using plugin UI session '{pluginUiSession.PluginApiSessionId}'");
        
        VimClient api = VCenterUtils.ConnectVCenter(addr, vimClientCfg);
        
        try
        {
            _logger.Info($"Clone plugin UI session '{pluginUiSession.PluginApiSessionId}'");
            SessionManager sessionManager = new SessionManager(api, api.ServiceContent.SessionManager);

            return new VCenterApiSession(api, sessionManager.CloneSession(pluginUiSession.GetSessionTicket()));
        }
        catch (Exception exception)
        {
            _logger.Warn($"Failed to connect to vCenter '{addr}' using plugin UI session " + 
                         $"'{pluginUiSession.PluginApiSessionId}'! Error ('{exception.Message}')");
            
            api?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Logs the session's identity, then delegates to DisposeVCenterClient, which logs any error
    /// rather than throwing it.
    /// </summary>
    public void Disconnect()
    {
        _logger?.Info($"Close vCenter API session [login_time:'{ApiSession?.LoginTime}', name:'{ApiSession?.FullName}', " +
                      $" id:'{ApiSession?.Key}', ip:'{ApiSession?.IpAddress}']");
        VCenterUtils.DisposeVCenterClient(Api);
    }
    
    #endregion
}

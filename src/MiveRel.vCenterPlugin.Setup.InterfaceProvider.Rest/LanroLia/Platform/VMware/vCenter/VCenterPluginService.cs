/*
 * Installs, removes, upgrades and checks a vCenter plugin by running a platform-specific
 * registration script as a child process while reporting staged progress. Each real operation
 * first reads a REST session id from the shared static cache. On a miss, the cache loader logs in,
 * checks setup privileges and opens the REST session, so the lookup also validates the
 * credentials. The vCenter version is then queried, with 6.7 as the fallback, and GetScriptPath
 * and GetScriptFullPath pick the script folder before VCenterCommandStringBuilder builds the
 * command line. Install and upgrade save a registration record on success, and uninstall removes
 * it.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LanroLia.Common.Data.Model.Platform.ErrorModel;
using LanroLia.Common.Log;
using LanroLia.Common.Progress;
using LanroLia.Common.Storage;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Common;
using LanroLia.Platform.InterfaceProvider.vCenter.DataServices.Security;
using LanroLia.Platform.InterfaceProvider.vCenter.DTO;
using LanroLia.Platform.InterfaceProvider.vCenter.Models;
using LanroLia.Utils;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Cache;
using MiveRel.vCenter.Utils.DTO;
using VMware.Vim;

namespace LanroLia.Platform.VMware.vCenter
{
    /// <summary>
    /// All members are static, so the session cache and logger are shared by every caller in the
    /// process. The deploy methods block the calling thread for their fixed delays plus the whole
    /// script run.
    /// </summary>
    public static class VCenterPluginService
    {
        /// <summary>
        /// Holds external link constants; DocumentationUrl is the one copied into the deploy
        /// results built below.
        /// </summary>
        public sealed class ProductExternalLinks
        {
            public const string DocumentationUrl = "https://docs.product.example/resource-library/san-and-nas/";
            public const string InstallationUrl = "https://docs.product.example/resource-library/san-and-nas/";
        }

        /// <summary>
        /// Path pieces that GetScriptPath joins into BaseDirectory/scripts/setup/&lt;version
        /// folder&gt;/prebuilt. The root piece already contains a forward slash, and Path.Combine
        /// keeps it inside that segment.
        /// </summary>
        private const string ScriptsRootPath = "scripts/setup";
        /// <summary>
        /// Folder used for vCenter major version 7 and every major version above it.
        /// </summary>
        private const string ScriptsPathV70 = "7.0";
        /// <summary>
        /// Folder used for major version 6, every major version below it, and the default version.
        /// </summary>
        private const string ScriptsPathV67 = "6.7";
        private const string ScriptsPrebuilt = "prebuilt";
        /// <summary>
        /// File names chosen by GetScriptName: the .sh script on Linux and the .bat script on every
        /// other OS.
        /// </summary>
        private const string ScriptRegisterLinux = "extension-registration.sh";
        private const string ScriptRegisterWin = "extension-registration.bat";
        /// <summary>
        /// Fallback version text, used when the vCenter version is unknown or cannot be parsed. It
        /// picks the script folder and is stored as VCenterVersion in the registration record.
        /// </summary>
        public const string VCENTER_DEFAULT_VER = "6.7";
        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("SetupService");

        /// <summary>
        /// REST session ids keyed by credentials. Entries are created only by
        /// VCenterSessionCacheLoader, so reading a missing key runs the full login and privilege
        /// check.
        /// </summary>
        private static Cache<VCenterCredentials, string> _cachedRestSessions;
        /// <summary>
        /// Read-only access to the cache. The methods below call GetValue on it, which returns a
        /// stored entry or runs the loader.
        /// </summary>
        public static Cache<VCenterCredentials, string> CacheRestSessions
        {
            get => _cachedRestSessions;
        }

        /// <summary>
        /// Removal hook registered with the cache. OnRemoval is empty, so an expired REST session
        /// id is simply dropped, and no call goes back to vCenter.
        /// </summary>
        public class VCenterSessionCacheRemover : CacheRemovalListener<VCenterCredentials, string>
        {
            public override void OnRemoval(CacheNotification<VCenterCredentials, string> notification)
            {
            }
        }

        /// <summary>
        /// Computes the cache value on a miss. It validates the credentials and privileges over a
        /// vSphere API session, then opens a separate REST session and returns that session's id.
        /// </summary>
        public class VCenterSessionCacheLoader : CacheLoader<VCenterCredentials, string>
        {
            public override string Load(VCenterCredentials vCenterCreds)
            {
                // Every failure leaves as a VCenterException. A privilege failure keeps its
                // UnAuthorized code, and anything else becomes AuthenticationFailed.
                try
                {
                    var session = VCenterPluginSession.ConnectByCreds(vCenterCreds.Ip, vCenterCreds.Login, 
                        vCenterCreds.Password);
                    // A null session is turned into a plain Exception, so the catch-all below
                    // reports it as AuthenticationFailed.
                    if (session == null)
                    {
                        throw new Exception();
                    }
                    
                    try
                    {
                        // Checks SETUP_PRIVILEGES against the inventory root folder. A false
                        // result rejects the credentials even though the login itself succeeded.
                        var hasPrivilegePassed = session.HasPrivilegesOn(VCenterPrivilegeSets.SETUP_PRIVILEGES, 
                            new ManagedObjectReference[]{ session.Api.ServiceContent.RootFolder });
                        if (!hasPrivilegePassed)
                        {
                            throw new VCenterException(ErrorCodeEnum.UnAuthorized, "Insufficient access rignts");
                        }
                    }
                    finally
                    {
                        // The API session is used only for this check. It is disposed whether the
                        // check passes or throws, before the REST login starts.
                        session.Dispose();
                    }
                    
                    // Opens the REST session with the same IP, login and password. This id, not
                    // the API session, is what the cache stores.
                    var restSessionId = VCenterUtils.GetRestSession(vCenterCreds.Ip, vCenterCreds.Login, 
                        vCenterCreds.Password);
                    
                    // A null or empty id is treated like a login failure and ends up as
                    // AuthenticationFailed.
                    if (string.IsNullOrEmpty(restSessionId))
                    {
                        throw new Exception();
                    }
                    
                    return restSessionId;
                }
                catch (VCenterException)
                {
                    // VCenterException is rethrown unchanged, so the generic catch below does not
                    // overwrite the UnAuthorized code from the privilege check.
                    throw;
                }
                catch
                {
                    // Any other failure, including network errors and the plain Exceptions thrown
                    // above, gets this fixed code and message; the original exception is not
                    // attached.
                    throw new VCenterException(ErrorCodeEnum.AuthenticationFailed, "Authorization failed");
                }
            }
        }

        /// <summary>
        /// Builds the cache once per process. An entry expires two minutes after it was last read,
        /// so operations within that window reuse one REST session, and idle credentials are
        /// checked again on their next use.
        /// </summary>
        static VCenterPluginService()
        {
            _cachedRestSessions = new CacheBuilder<VCenterCredentials, string>()
                .ExpireAfterAccess(TimeSpan.FromMinutes(2))
                .SetRemovalHandler(new VCenterSessionCacheRemover())
                .Build(new VCenterSessionCacheLoader());
        }

        /// <summary>
        /// Loads the web server certificate and its key from fixed paths under /etc/ssl and returns
        /// the certificate thumbprint. A missing file or any load error is logged and yields null
        /// instead of an exception.
        /// </summary>
        public static string GetExternalEndpointCertificateThumbprint()
        {
            Log.Info("Acquiring external endpoint certificate thumbprint");
            try
            {
                // Both files are checked before loading, so the log names the missing file rather
                // than showing a generic load error.
                if (!File.Exists("/etc/ssl/certs/san_and_nas_web_server.crt"))
                {
                    throw new Exception("Certificate file '/etc/ssl/certs/san_and_nas_web_server.crt' doesn't exist");
                }

                if (!File.Exists("/etc/ssl/private/san_and_nas_web_server.key"))
                {
                    throw new Exception("Certificate key file '/etc/ssl/private/san_and_nas_web_server.key' doesn't exist");
                }

                // The key file's full text is read and passed as the second argument of the
                // X509Certificate2 constructor, next to the certificate path.
                var privateKey = File.ReadAllText("/etc/ssl/private/san_and_nas_web_server.key");
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = new(
                    "/etc/ssl/certs/san_and_nas_web_server.crt", privateKey);
                // X509Certificate2.Thumbprint is the certificate's SHA-1 hash as an uppercase hex
                // string.
                var thumbprint = cert.Thumbprint;
                Log.Info("Sucessfully acquired external endpoint certificate thumbprint: " + thumbprint);
                return thumbprint;
            }
            catch (Exception e)
            {
                Log.Error("Failed to acquire external endpoint certificate thumbprint. Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// ErrorDataReceived handler shared by every script run. A null Data value marks the end of
        /// the redirected stream, so on_null is logged at Info. For example, the prefix
        /// "[Install][Process] output: " with on_null "Success" logs "[Install][Process] output:
        /// Success" once stderr closes.
        /// </summary>
        public static void ProcessErrorLogger(DataReceivedEventArgs e, string prefix, string on_null = "")
        {
            if (e?.Data == null)
            {
                Log?.Info(prefix + on_null);
                return;
            }
            
            // RegexHelper.MaskField gets the "password" key with ":" and "-" and a " ***"
            // replacement, which hides that field's value. Every other stderr line is logged at
            // Error level, whatever its content.
            var maskedData = RegexHelper.MaskField(e.Data, "password", ":", " ***", "-");
            Log?.Error(prefix + maskedData);
        }
        
        /// <summary>
        /// Returns registration details when the plugin with pluginInfo.Id is registered, and null
        /// otherwise. Null also covers every failure, so callers cannot tell "not installed" from
        /// "check failed". Two conditions must hold: the script's stdout contains "is registered",
        /// and ExtensionManager finds the extension.
        /// </summary>
        public static PluginRegistrationInfo CheckPluginInstalled(VCenterCredentials vCenterCreds, PluginInfo pluginInfo)
        {
            // Declared outside the try, so the finally block can close the process on every exit
            // path, including exceptions thrown after Start.
            Process process = null;
            try
            {
                Log?.Info("[Install] Getting session ID for credentials");

                // A cache miss runs the full login and privilege check here.
                var restSessionId = CacheRestSessions.GetValue(vCenterCreds);
                // The thumbprint fetched with the session id is written into the caller's
                // credentials object, so the object passed in is changed.
                vCenterCreds.Thumbprint = VCenterUtils.GetCertificateThumbprint(restSessionId, vCenterCreds.Ip);
                
                string vCenterVersionText = null;
                // A failed version query is not fatal. vCenterVersionText stays null, and
                // GetScriptPath falls back to the 6.7 script folder.
                try
                {
                    (vCenterVersionText) = VCenterUtils.GetVCenterApplianceInfo(vCenterCreds.Login, vCenterCreds.Password, vCenterCreds.Ip)?.Version;
                }
                catch (Exception e)
                {
                    Log?.Error("Failed getting vCenter info. Error ('" + e.Message + "'). Default version is used");
                }

                // The version folder is both the process working directory and the base of the
                // full script path.
                var pathScript = GetScriptPath(vCenterVersionText);
                var commandString = VCenterCommandStringBuilder.BuildScriptCheckPluginInstalled(
                    GetScriptFullPath(pathScript), vCenterCreds, pluginInfo, vCenterVersionText);
                
                // The command line carries the credentials, so the password value is replaced with
                // *** before logging.
                Log?.Info("[CheckInstalled][Prepare] Script execution string: " + 
                          RegexHelper.MaskCommandLineField(commandString, "password", "***"));
                Log?.Info("[CheckInstalled][Prepare] Script working directory : " + pathScript);
                
                // On Linux the command runs through bash -c inside double quotes, after each
                // embedded double quote is doubled. On Windows it follows cmd.exe /c unchanged.
                // Both redirect stdout and stderr and open no window, so the handlers below
                // receive every line.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("/bin/bash", "-c \"" + commandString.Replace("\"", "\"\"") + "\"")
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("cmd.exe", "/c " + commandString)
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }

                // Captured by the stdout handler. It only changes from false to true, so a single
                // matching line anywhere in the output is enough.
                var isInstalled = false;
                process.OutputDataReceived += (sender, e) =>
                {
                    // A line counts if "is registered" appears anywhere in it, not only at the
                    // start.
                    if (e?.Data != null && e.Data.IndexOf("is registered") >= 0)
                    {
                        isInstalled = true;
                    }
                };

                // Stderr lines go to the error log through ProcessErrorLogger, and the
                // end-of-stream event logs "Success".
                process.ErrorDataReceived += (sender, e) => { ProcessErrorLogger(e, "[CheckInstalled][Process] output: ", "Success"); };

                // The handlers are attached before Start and before the Begin*ReadLine calls that
                // start raising events, so no line arrives unhandled.
                process.Start();

                // Asynchronously read the standard output of the spawned process. 
                // This raises OutputDataReceived events for each line of output.
                process.BeginOutputReadLine();
                // Reading stderr asynchronously as well keeps both pipes drained, so the script
                // cannot stall on a full buffer while WaitForExit blocks.
                process.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so isInstalled is final once it returns.
                process.WaitForExit();

                
                // The exit code is only logged. The decision below rests on the output text and
                // the extension lookup.
                Log.Info("[CheckInstalled][Completing] ExitCode: {0}", process.ExitCode);
                var exitCode = process.ExitCode;

                if (!isInstalled)
                {
                    return null;
                }
                
                // A separate vSphere client logs in with the same credentials to read the
                // extension record directly from vCenter.
                var  vcClient = VCenterUtils.MakeVCenterClient(vCenterCreds.Ip);
                vcClient.Login(vCenterCreds.Login, vCenterCreds.Password);

                var extMgr = new ExtensionManager(vcClient, vcClient.ServiceContent.ExtensionManager);
                // Looks the extension up by pluginInfo.Id. A null result means the script reported
                // a registration but vCenter holds no matching extension, and this is also
                // returned as null.
                var extension = extMgr?.FindExtension(pluginInfo.Id);
                if (extension == null)
                {
                    return null;
                }

                var hypervisor = vCenterCreds.Ip;
                // For example, label "Storage Client" with version "1.0.3" gives PluginInfo
                // "Storage Client v.1.0.3". LastChecked is local time written in the current
                // culture's format.
                return new PluginRegistrationInfo
                {
                    Hypervisor = hypervisor,
                    LastChecked = DateTime.Now.ToString(),
                    PluginInfo = extension.Description.Label + " v." + extension.Version,
                    Version = extension.Version
                };
            }
            catch (Exception e)
            {
                // Any exception during the check is logged here and returned as null, the same
                // result as "not installed".
                Log.Error("[CheckInstalled] Failed to check plugin installed. Error ('" + e.Message + "')");
                return null;
            }
            finally
            {
                // Releases the process resources on every path. process is still null if the
                // failure happened before it was created.
                process?.Close();
            }
        }
        
        /// <summary>
        /// Reads the vCenter instance UUID from the service content of a new client made for the
        /// IP, without logging in, then disposes the client. Errors are logged and return null. The
        /// body has no await, so the task is already complete when returned, and callers read
        /// .Result synchronously.
        /// </summary>
        public static async Task<string> GetVCenterGUIDAsync(VCenterCredentials vCenterCreds)
        {
            try
            {
                var vcClient = VCenterUtils.MakeVCenterClient(vCenterCreds.Ip);
                var vcenterGUID = vcClient.ServiceContent.About.InstanceUuid;

                VCenterUtils.DisposeVCenterClient(vcClient);

                return vcenterGUID;
            }
            catch (Exception e)
            {
                Log.Error("Failed to get vCenter instance UUID. Error ('" + e.Message + "')");
                return null;
            }
        }

        /// <summary>
        /// Validates credentials and returns vCenter's certificate thumbprint after
        /// VCenterUtils.FormatThumbprint. On a cache miss, the lookup runs the loader's login and
        /// privilege check.
        /// </summary>
        public static string ValidateVCenterConnection(VCenterCredentials vCenterCreds)
        {
            try
            {
                var restSessionId = CacheRestSessions.GetValue(vCenterCreds);
                var thumbprint = VCenterUtils.GetCertificateThumbprint(restSessionId, vCenterCreds.Ip);
                return VCenterUtils.FormatThumbprint(thumbprint);
            }
            catch (VCenterException)
            {
                // A VCenterException from the loader keeps its code, for example UnAuthorized or
                // AuthenticationFailed.
                throw;
            }
            catch
            {
                // Every other failure, such as the thumbprint fetch failing, is reported as
                // ConnectionFailed.
                throw new VCenterException(ErrorCodeEnum.ConnectionFailed, "vCenter connection failed");
            }
        }


        /// <summary>
        /// Walks the same three progress stages as InstallPlugin on fixed timers (10, 5 and 3
        /// seconds) and logs a fixed command string. It starts no process, contacts no vCenter, and
        /// stores no registration.
        /// </summary>
        public static DtoPluginDeployResult StubInstallPlugin(VCenterCredentials vCenterCreds, PluginInfo pluginInfo, 
            string applianceEndpoint, CancellationToken cancelToken, IOperationProgress? progress, IPersistStorage? storage = null)
        {
            try
            {
                // An empty endpoint throws into the catch below, which marks progress Failed and
                // returns null.
                if (string.IsNullOrEmpty(applianceEndpoint))
                {
                    throw new Exception("No appliance endpoint information provided");
                }

                // Partial result returned on cancellation; only the console URL is filled.
                var ret = new DtoPluginDeployResult
                {
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
                
                // The third StartOperation arguments across the three stages are 15, 80 and 5,
                // which sum to 100. Each stage then gets Report calls of its own.
                var operation = progress?.StartOperation("Preparing", "Preparing for plugin installation", 15)
                    ?.Report(50);
                
                // This string is only masked and logged below; it is never executed.
                var commandString = "/ opt / MiveRel.vCenterPlugin / scripts / setup / 6.7 / prebuilt / extension - " +
                                    "registration.sh -action registerPlugin -remote -url " +
                                    "https://172.16.6.10/sdk -username administrator@vsphere.local -password " +
                                    "<password> -key com.miverel.san_nas.client -version 1.0.0.2223 " +
                                    "-pluginUrl https://172.16.6.12:8643//plugin.json -serverThumbprint " + 
                                    "67:35:FA:E7:CF:F0:B8:77:5C:B2:D8:cd:79:7E:2D:5C:85:C5:95:10 " +
                                    "-c 'MiveRel Software Inc.' -n 'MiveRel Plugin' -s 'MiveRel SAN & NAS Client " +
                                    "Plugin' -vct FD:17:01:EC:C2:96:F8:89:D4:05:5B:53:F6:E7:36:9C:7E:D0:14:9A";

                Log?.Info("[Install][Prepare] Script execution string: " + RegexHelper.MaskCommandLineField(commandString, "password", "***"));

                operation?.Completed();
                operation = progress?.StartOperation("Started", "Installing plugin ...", 80)
                    ?.Report(20);
                
                // Blocks the thread for ten seconds. Cancellation is not observed during the wait,
                // only at the checks after it.
                Task.Delay(10000).Wait();
                
                operation?.Report(20);
                
                // A cancel returns the partial result that holds only VsaConsoleUrl.
                if (cancelToken.IsCancellationRequested)
                {
                    return ret;
                }
                
                Task.Delay(5000).Wait();
                
                if (cancelToken.IsCancellationRequested)
                {
                    return ret;
                }

                // One fixed IP literal is treated as a failure: progress is marked Failed and null
                // is returned.
                if (vCenterCreds.Ip == "1.1.1.3")
                {
                    progress?.Failed("Installation failed");
                    return null;
                }

                operation?.Completed();
                operation = progress?.StartOperation("Finalizing", "Finalizing installation", 5)
                    ?.Report(50);
                
                Task.Delay(3000).Wait();
                
                operation?.Completed();
                
                progress?.Completed("Installation finished");
                
                // PluginUrl is built from fixed version text, not from a queried vCenter version.
                return new DtoPluginDeployResult
                {
                    PluginUrl = VCenterUtils.BuildPluginUrlWithinVCenter("6.7.0.12", vCenterCreds.Ip, pluginInfo.Id),
                    ApplianceDocumentationUrl = ProductExternalLinks.DocumentationUrl,
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
            }
            catch (Exception e)
            {
                // The message and stack trace are logged separately. StackTrace may be null, and
                // then an empty line is logged.
                Log?.Error("[Install] Failed to install plugin. Error ('" + e.Message + "') \n");
                Log?.Error(e.StackTrace ?? "");
                progress?.Failed("Installation failed");
                return null;
            }
        }

        /// <summary>
        /// Installs the plugin. It validates the credentials through the session cache, picks the
        /// script folder from the vCenter version, and runs the deploy script. On exit code 0 it
        /// saves a registration record and returns the plugin, documentation and console URLs.
        /// Failures, including a nonzero exit code, mark progress Failed and return null. A cancel
        /// before or right after the script returns the partial result.
        /// </summary>
        public static DtoPluginDeployResult InstallPlugin(VCenterCredentials vCenterCreds, PluginInfo pluginInfo, 
            string applianceEndpoint, CancellationToken cancelToken, IOperationProgress? progress, 
            IPersistStorage? storage = null)
        {
            try
            {
                if (string.IsNullOrEmpty(applianceEndpoint))
                {
                    throw new Exception("No appliance endpoint information provided");
                }

                // Partial result for the cancellation paths; only VsaConsoleUrl is set.
                var ret = new DtoPluginDeployResult
                {
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
                
                Log?.Info("[Install] Getting session ID for credentials");
                // The cache lookup validates the credentials and privileges. The thumbprint
                // fetched next is stored on vCenterCreds, formatted into the saved record, and
                // made available to the command builder through the same object.
                var restSessionId = CacheRestSessions.GetValue(vCenterCreds);
                vCenterCreds.Thumbprint = VCenterUtils.GetCertificateThumbprint(restSessionId, vCenterCreds.Ip);
                
                Log?.Info("[Install] Preparing for plugin installing");

                string vCenterVersionText = null;
                // If this fails, vCenterVersionText stays null. The 6.7 folder is used,
                // VCENTER_DEFAULT_VER goes into the record, and null is passed to
                // BuildPluginUrlWithinVCenter.
                try
                {
                    (vCenterVersionText) = VCenterUtils.GetVCenterApplianceInfo(vCenterCreds.Login, vCenterCreds.Password, vCenterCreds.Ip)?.Version;
                }
                catch (Exception e)
                {
                    Log?.Error("Failed getting vCenter info. Error ('" + e.Message + "'). Default version is used");
                }
                
                var operation = progress?.StartOperation("Preparing", "Preparing for plugin installation", 15)
                    ?.Report(50);
                
                var pathScript = GetScriptPath(vCenterVersionText);
                // Built before any waiting, so an exception from the builder fails the operation
                // at once.
                var commandString = VCenterCommandStringBuilder.BuildScriptDeployExecutionString(
                    GetScriptFullPath(pathScript), vCenterCreds, applianceEndpoint, pluginInfo);

                operation?.Completed();
                operation = progress?.StartOperation("Started", "Installing plugin ...", 80)
                    ?.Report(20);
                
                // Two fixed five-second waits run before the script starts, and cancellation is
                // checked only between them.
                Task.Delay(5000).Wait();
                
                operation?.Report(20);
                
                if (cancelToken.IsCancellationRequested)
                {
                    return ret;
                }

                Task.Delay(5000).Wait();

                // Starts at 0 and is overwritten with the script's real exit code after
                // WaitForExit.
                var exitCode = 0;
                Process process = null;

                // The command line holds the vCenter password, so it is masked before logging.
                Log?.Info("[Install][Prepare] Script execution string: " + RegexHelper.MaskCommandLineField(commandString, "password", "***"));
                Log?.Info("[Install][Prepare] Script working directory : " + pathScript);
                // On Linux the command is wrapped for bash -c with embedded double quotes doubled.
                // On Windows it follows cmd.exe /c unchanged.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("/bin/bash", "-c \"" + commandString.Replace("\"", "\"\"") + "\"")
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("cmd.exe", "/c " + commandString)
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }

                // Only stderr has a handler. stdout is still read asynchronously so its pipe
                // drains, but its lines are discarded.
                process.ErrorDataReceived += (sender, e) => { ProcessErrorLogger(e, "[Install][Process] output: ", "Success"); };

                process.Start();

                // Asynchronously read the standard output of the spawned process. 
                // This raises OutputDataReceived events for each line of output.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Blocks until the script exits and both redirected streams have been read to the
                // end.
                process.WaitForExit();

                Log.Info("[Install][Completing] ExitCode: {0}", process.ExitCode);
                exitCode = process.ExitCode;
                
                // Releases the process resources once ExitCode has been copied; reading ExitCode
                // after Close would throw.
                process.Close();

                // This check runs after the script has finished. When a cancel is seen here, the
                // script has already run, and no registration record is saved.
                if (cancelToken.IsCancellationRequested)
                {
                    Log?.Error("[Install] Installation canceled.");
                    return ret;
                }
                
                // Any nonzero exit code counts as failure. The script's stderr has already been
                // logged line by line.
                if (exitCode != 0)
                {
                    Log?.Error("[Install] Failed to install plugin.");
                    progress?.Failed("Installation failed");
                    return null;
                }

                operation?.Completed();
                operation = progress?.StartOperation("Finalizing", "Finalizing installation", 5)
                    ?.Report(50);
                
                // Fixed three-second pause in the finalizing stage before the registration is
                // saved.
                Task.Delay(3000).Wait();
                
                operation?.Completed();
                
                // Blocks on the UUID task. A null UUID from a failed lookup is saved as is and
                // does not abort the install.
                var id = GetVCenterGUIDAsync(vCenterCreds).Result;
                // The record holds the vCenter credentials, both thumbprints in FormatThumbprint
                // form, the appliance management interface, and the plugin, vCenter and appliance
                // versions.
                var result = VCenterRegistrationRepository.Save(new DtoPluginRegistrationInfo
                {
                    VCenterLogin = vCenterCreds.Login,
                    VCenterPassword = vCenterCreds.Password,
                    VCenterThumbprint = VCenterUtils.FormatThumbprint(vCenterCreds.Thumbprint),
                    VCenterIP = vCenterCreds.Ip,
                    VCenterGUID = id,
                    PluginEndpoint = applianceEndpoint,
                    PluginIP = ApplianceService.GetManagementInterface(),
                    PluginThumbprint = VCenterUtils.FormatThumbprint(pluginInfo.Thumbprint),
                    PluginVersion = pluginInfo.Version,
                    VCenterVersion = vCenterVersionText != null ? vCenterVersionText : VCENTER_DEFAULT_VER,
                    VsaVersion = ApplianceService.GetApplianceServiceVersion()
                }, storage);
                // A failed save is only a warning; the install still reports success below.
                if (!result)
                {
                    Log?.Warn("[Install] Failed to save plugin setup data to DB.");
                }
                Log?.Info("[Install][Finished] Plugin installation finished");
                 progress?.Completed("Installation finished");
                // PluginUrl gets the raw version text, which is null if the version query failed.
                return new DtoPluginDeployResult
                {
                    PluginUrl = VCenterUtils.BuildPluginUrlWithinVCenter(vCenterVersionText, vCenterCreds.Ip, pluginInfo.Id),
                    ApplianceDocumentationUrl = ProductExternalLinks.DocumentationUrl,
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
            }
            catch (Exception e)
            {
                Log?.Error("[Install] Failed to install plugin. Error ('" + e.Message + "') \n");
                Log?.Error(e.StackTrace ?? "");
                progress?.Failed("Installation failed");
                return null;
            }
        }

        /// <summary>
        /// Runs the timed progress stages (10, 5 and 3 seconds) under the same stage labels as the
        /// install. It contacts no vCenter and runs no script, and returns a result with a null
        /// PluginUrl.
        /// </summary>
        public static DtoPluginDeployResult StubUnInstallPlugin(VCenterCredentials vCenterCreds, PluginInfo pluginInfo, 
            string applianceEndpoint, CancellationToken cancelToken, IOperationProgress? progress, IPersistStorage? storage = null)
        {
            try
            {
                if (string.IsNullOrEmpty(applianceEndpoint))
                {
                    throw new Exception("No appliance endpoint information provided");
                }

                var ret = new DtoPluginDeployResult
                {
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
                
                // The first stage is started and completed at once, so the first real wait belongs
                // to the second stage.
                var operation = progress?.StartOperation("Preparing", "Preparing for plugin installation", 15)
                    ?.Report(50);
                operation?.Completed();
                operation = progress?.StartOperation("Started", "Installing plugin ...", 80)
                    ?.Report(20);
                
                Task.Delay(10000).Wait();
                
                operation?.Report(20);
                
                if (cancelToken.IsCancellationRequested)
                {
                    return ret;
                }

                Task.Delay(5000).Wait();
                
                // A cancel after the second wait logs an error and returns the partial result.
                if (cancelToken.IsCancellationRequested)
                {
                    Log?.Error("[Install] Installation canceled.");
                    return ret;
                }
                
                operation?.Completed();
                operation = progress?.StartOperation("Finalizing", "Finalizing installation", 5)
                    ?.Report(50);
                
                Task.Delay(3000).Wait();
                
                operation?.Completed();

                Log?.Info("[Install][Finished] Plugin installation finished");
                progress?.Completed("Installation finished");
                return new DtoPluginDeployResult
                {
                    PluginUrl = null,
                    ApplianceDocumentationUrl = ProductExternalLinks.DocumentationUrl,
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
            }
            catch (Exception e)
            {
                Log?.Error("[Install] Failed to uninstall plugin. Error ('" + e.Message + "') \n");
                Log?.Error(e.StackTrace ?? "");
                progress?.Failed("Uninstall failed");
                return null;
            }
        }

        /// <summary>
        /// Uninstalls the plugin. It performs the same credential check, version lookup and folder
        /// choice as InstallPlugin, then runs the uninstall script. On exit code 0 it removes the
        /// stored registration. Cancellation is checked only before the script starts. The success
        /// logging and result sit after the try block and are reached only when the try finishes
        /// without returning.
        /// </summary>
        public static DtoPluginDeployResult UnInstallPlugin(VCenterCredentials vCenterCreds, PluginInfo pluginInfo, 
            string applianceEndpoint, CancellationToken cancelToken, IOperationProgress? progress, IPersistStorage? storage = null)
        {
            try
            {
                if (string.IsNullOrEmpty(applianceEndpoint))
                {
                    throw new Exception("No appliance endpoint information provided");
                }

                var ret = new DtoPluginDeployResult
                {
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
                
                Log?.Info("[UnInstall] Getting session ID for credentials");
                // The cache lookup validates the credentials, and the thumbprint is stored on
                // vCenterCreds before the uninstall command is built from it.
                var restSessionId = CacheRestSessions.GetValue(vCenterCreds);
                vCenterCreds.Thumbprint = VCenterUtils.GetCertificateThumbprint(restSessionId, vCenterCreds.Ip);
                
                Log?.Info("[UnInstall] Preparing to uninstall plugin");

                // A failed version query falls back to the 6.7 script folder, the same as during
                // install.
                string vCenterVersionText = null;
                try
                {
                    (vCenterVersionText) = VCenterUtils.GetVCenterApplianceInfo(vCenterCreds.Login, vCenterCreds.Password, vCenterCreds.Ip)?.Version;
                }
                catch (Exception e)
                {
                    Log?.Error("Failed getting vCenter info. Error ('" + e.Message + "'). Default version is used");
                }
                
                var operation = progress?.StartOperation("Preparing", "Preparing to uninstall plugin", 15)
                    ?.Report(50);
                
                var pathScript = GetScriptPath(vCenterVersionText);
                // Unlike the deploy builder, this one also receives the version text.
                var commandString = VCenterCommandStringBuilder.BuildScriptUnInstallExecutionString(
                    GetScriptFullPath(pathScript),  vCenterCreds, applianceEndpoint, pluginInfo, vCenterVersionText);

                operation?.Completed();
                operation = progress?.StartOperation("Started", "Uninstalling plugin ...", 80)
                    ?.Report(20);
                
                // Two fixed five-second waits come before the script, with a single cancellation
                // check between them.
                Task.Delay(5000).Wait();
                
                operation?.Report(20);
                
                if (cancelToken.IsCancellationRequested)
                {
                    return ret;
                }

                Task.Delay(5000).Wait();

                Process process = null;

                Log?.Info("[Uninstall][Prepare] Script execution string: " + RegexHelper.MaskCommandLineField(commandString, "password", "***"));
                Log?.Info("[Uninstall][Prepare] Script working directory : " + pathScript);
                // The process setup is the same as in InstallPlugin: bash -c with doubled quotes
                // on Linux, and cmd.exe /c on Windows.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("/bin/bash", "-c \"" + commandString.Replace("\"", "\"\"") + "\"")
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("cmd.exe", "/c " + commandString)
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }

                // stderr is logged through ProcessErrorLogger; stdout is drained and discarded.
                process.ErrorDataReceived += (sender, e) => { ProcessErrorLogger(e, "[Install][Process] output: ", "Success"); };

                process.Start();

                // Asynchronously read the standard output of the spawned process. 
                // This raises OutputDataReceived events for each line of output.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waits for the script to exit and for both redirected streams to reach end of
                // stream.
                process.WaitForExit();

                Log.Info("[UnInstall][Completing] ExitCode: {0}", process.ExitCode);
                var exitCode = process.ExitCode;
                // ExitCode has already been copied, so closing here is safe for the check below.
                process.Close();
                
                // A nonzero exit stops before the stored registration is touched.
                if (exitCode != 0)
                {
                    Log?.Error("[UnInstall] Failed to uninstall plugin.");
                    progress?.Failed("Uninstall failed");
                    return null;
                }

                operation?.Completed();
                operation = progress?.StartOperation("Finalizing", "Finalizing uninstallation", 5)
                    ?.Report(50);
                
                Task.Delay(3000).Wait();
                
                // Remove is given only the storage. A false result is logged as a warning and does
                // not fail the uninstall.
                if (!VCenterRegistrationRepository.Remove(storage))
                {
                    Log?.Warn("[UnInstall] Failed to remove plugin setup data from DB.");
                }
                
                operation?.Completed();
            }
            catch (Exception e)
            {
                // Any exception, including one from the cache loader, marks progress Failed and
                // returns null.
                Log?.Error("[UnInstall] Failed to uninstall plugin. Error ('" + e.Message + "') \n");
                Log?.Error(e.StackTrace ?? "");
                progress?.Failed("Uninstall failed");
                return null;
            }

            // Reached only when the try block finishes normally; every early return and every
            // exception leaves before this point.
            Log?.Info("[UnInstall][Finished] Plugin uninstall finished");
            progress?.Completed("Uninstall finished");
            
            // PluginUrl is null because the plugin is no longer registered.
            return new DtoPluginDeployResult
            {
                PluginUrl = null,
                ApplianceDocumentationUrl = ProductExternalLinks.DocumentationUrl,
                VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
            };
        }

        /// <summary>
        /// Runs two timed progress stages and a finalize stage (10, 5 and 3 seconds) with no
        /// process or vCenter call. It returns a PluginUrl built from fixed version text.
        /// </summary>
        public static DtoPluginDeployResult StubUpgradePlugin(VCenterCredentials vCenterCreds, PluginInfo pluginInfo, 
            string applianceEndpoint, CancellationToken cancelToken, IOperationProgress? progress, IPersistStorage? storage = null)
        {
            try
            {
                if (string.IsNullOrEmpty(applianceEndpoint))
                {
                    throw new Exception("No appliance endpoint information provided");
                }

                Log?.Info("[Install] Preparing for plugin uninstalling");
                var ret = new DtoPluginDeployResult
                {
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
                
                var operation = progress?.StartOperation("Uninstalling", "Preparing for plugin uninstallation", 15)
                    ?.Report(50);
                operation?.Completed();
                operation = progress?.StartOperation("Installing", "Uninstalling plugin ...", 80)
                    ?.Report(20);
                
                Task.Delay(10000).Wait();
                
                operation?.Report(20);
                
                // A cancel at either check returns the partial result that holds only
                // VsaConsoleUrl.
                if (cancelToken.IsCancellationRequested)
                {
                    return ret;
                }

                Task.Delay(5000).Wait();
                
                if (cancelToken.IsCancellationRequested)
                {
                    Log?.Error("[Install] Installation canceled.");
                    return ret;
                }
                
                operation?.Completed();
                operation = progress?.StartOperation("Finalizing", "Finalizing uninstallation", 5)
                    ?.Report(50);
                
                Task.Delay(3000).Wait();
                
                operation?.Completed();

                Log?.Info("[Install][Finished] Plugin installation finished");
                progress?.Completed("Installation finished");
                return new DtoPluginDeployResult
                {
                    PluginUrl = VCenterUtils.BuildPluginUrlWithinVCenter("7.0.1.111", vCenterCreds.Ip, 
                        pluginInfo.Id),
                    ApplianceDocumentationUrl = ProductExternalLinks.DocumentationUrl,
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
            }
            catch (Exception e)
            {
                Log?.Error("[Install] Failed to upgrade plugin. Error ('" + e.Message + "') \n");
                Log?.Error(e.StackTrace.ToString() ?? "");
                progress?.Failed("Upgrade failed");
                return null;
            }
        }

        /// <summary>
        /// Upgrades the plugin by running the uninstall script and then the deploy script from the
        /// same version folder, each in its own child process, and then saving a new registration
        /// record. Either script exiting nonzero marks progress Failed and returns null. If the
        /// uninstall succeeds and the deploy fails, the plugin stays removed.
        /// </summary>
        public static DtoPluginDeployResult UpgradePlugin(VCenterCredentials vCenterCreds, PluginInfo pluginInfo, 
            string applianceEndpoint, CancellationToken cancelToken, IOperationProgress? progress, IPersistStorage? storage = null)
        {
            try
            {
                if (string.IsNullOrEmpty(applianceEndpoint))
                {
                    throw new Exception("No appliance endpoint information provided");
                }

                var ret = new DtoPluginDeployResult
                {
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
                
                Log?.Info("[Install] Getting session ID for credentials");
                // One cache lookup covers both script runs, and the thumbprint stored here is
                // reused for both command strings.
                var restSessionId = CacheRestSessions.GetValue(vCenterCreds);
                vCenterCreds.Thumbprint = VCenterUtils.GetCertificateThumbprint(restSessionId, vCenterCreds.Ip);
                
                Log?.Info("[Install] Preparing for plugin installing");

                string vCenterVersionText = null;
                try
                {
                    (vCenterVersionText) = VCenterUtils.GetVCenterApplianceInfo(vCenterCreds.Login, vCenterCreds.Password, vCenterCreds.Ip)?.Version;
                }
                catch (Exception e)
                {
                    Log?.Error("Failed getting vCenter info. Error ('" + e.Message + "'). Default version is used");
                }
                
                // Progress has two stages, uninstall and install, each started with a third
                // argument of 50.
                var operation = progress?.StartOperation("Uninstalling", "Uninstalling plugin", 50)
                    ?.Report(20);

                // The version folder is chosen once and used as the working directory for both
                // scripts.
                var pathScript = GetScriptPath(vCenterVersionText);
                var commandString = VCenterCommandStringBuilder.BuildScriptUnInstallExecutionString(
                    GetScriptFullPath(pathScript), vCenterCreds, applianceEndpoint, pluginInfo, vCenterVersionText);

                // A single five-second wait and one cancellation check follow. After this point
                // both scripts run with no further cancellation checks.
                Task.Delay(5000).Wait();
                
                operation?.Report(40);
                
                if (cancelToken.IsCancellationRequested)
                {
                    return ret;
                }
                
                // This variable is reused for the deploy run after the uninstall process has been
                // closed.
                Process process = null;

                Log?.Info("[Uninstall][Prepare] Script execution string: " + RegexHelper.MaskCommandLineField(commandString, "password", "***"));
                Log?.Info("[Uninstall][Prepare] Script working directory : " + pathScript);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("/bin/bash", "-c \"" + commandString.Replace("\"", "\"\"") + "\"")
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("cmd.exe", "/c " + commandString)
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }

                process.ErrorDataReceived += (sender, e) => { ProcessErrorLogger(e, "[UnInstall][Process] output: ", "Success"); };

                process.Start();

                // Asynchronously read the standard output of the spawned process. 
                // This raises OutputDataReceived events for each line of output.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                Log.Info("[UnInstall][Completing] ExitCode: {0}", process.ExitCode);
                var exitCode = process.ExitCode;
                process.Close();
                
                // A failed uninstall stops the upgrade before the deploy script runs.
                if (exitCode != 0)
                {
                    Log?.Error("[UnInstall] Failed to install plugin.");
                    progress?.Failed("Upgrade failed");
                    return null;
                }
                
                operation?.Completed();
                operation = progress?.StartOperation("Installing", "Installation plugin", 50)
                    ?.Report(20);
                
                // The deploy command is built from the same folder and the same credentials as the
                // uninstall command.
                commandString = VCenterCommandStringBuilder.BuildScriptDeployExecutionString(
                    GetScriptFullPath(pathScript), vCenterCreds, applianceEndpoint, pluginInfo);

                operation?.Report(40);
                
                Log?.Info("[Install][Prepare] Script execution string: " + RegexHelper.MaskCommandLineField(commandString, "password", "***"));
                Log?.Info("[Install][Prepare] Script working directory : " + pathScript);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("/bin/bash", "-c \"" + commandString.Replace("\"", "\"\"") + "\"")
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo("cmd.exe", "/c " + commandString)
                        {
                            WorkingDirectory = pathScript,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true
                        }
                    };
                }

                // stderr of the deploy run is logged with the install prefix.
                process.ErrorDataReceived += (sender, e) => { ProcessErrorLogger(e, "[Install][Process] output: ", "Success"); };

                process.Start();

                // Asynchronously read the standard output of the spawned process. 
                // This raises OutputDataReceived events for each line of output.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                Log.Info("[Install][Completing] ExitCode: {0}", process.ExitCode);
                exitCode = process.ExitCode;
                process.Close();
                
                // Deploy failure after a successful uninstall also returns null with "Upgrade
                // failed".
                if (exitCode != 0)
                {
                    Log?.Error("[Install] Failed to install plugin.");
                    progress?.Failed("Upgrade failed");
                    return null;
                }
                
                // The UUID is read and the record saved with the same fields as in InstallPlugin.
                // A failed save is only a warning.
                var id = GetVCenterGUIDAsync(vCenterCreds).Result;
                var result = VCenterRegistrationRepository.Save(new DtoPluginRegistrationInfo
                {
                    VCenterLogin = vCenterCreds.Login,
                    VCenterPassword = vCenterCreds.Password,
                    VCenterThumbprint = VCenterUtils.FormatThumbprint(vCenterCreds.Thumbprint),
                    VCenterIP = vCenterCreds.Ip,
                    VCenterGUID = id,
                    PluginEndpoint = applianceEndpoint,
                    PluginIP = ApplianceService.GetManagementInterface(),
                    PluginThumbprint = VCenterUtils.FormatThumbprint(pluginInfo.Thumbprint),
                    PluginVersion = pluginInfo.Version,
                    VCenterVersion = vCenterVersionText != null ? vCenterVersionText : VCENTER_DEFAULT_VER,
                    VsaVersion = ApplianceService.GetApplianceServiceVersion()
                }, storage);
                if (!result)
                {
                    Log?.Warn("[Install] Failed to save plugin setup data to DB.");
                }
                
                operation?.Completed();
                
                Log?.Info("[Install][Finished] Plugin installation finished");
                progress?.Completed("Upgrade finished");
                // PluginUrl uses the queried version text, which may be null.
                return new DtoPluginDeployResult
                {
                    PluginUrl = VCenterUtils.BuildPluginUrlWithinVCenter(vCenterVersionText, vCenterCreds.Ip, 
                        pluginInfo.Id),
                    ApplianceDocumentationUrl = ProductExternalLinks.DocumentationUrl,
                    VsaConsoleUrl = GetVsaWebConsoleUrl(applianceEndpoint),
                };
            }
            catch (Exception e)
            {
                Log?.Error("[Install] Failed to upgrade plugin. Error ('" + e.Message + "') \n");
                // StackTrace.ToString() is evaluated before the ?? fallback.
                Log?.Error(e.StackTrace.ToString() ?? "");
                progress?.Failed("Upgrade failed");
                return null;
            }
        }

        /// <summary>
        /// Appends "/index.html" after trimming trailing separator characters. On Windows both '/'
        /// and '\' are trimmed; on Linux both constants are '/'. For example, "host:8643//" becomes
        /// "host:8643/index.html". A null endpoint would throw, which is why every caller rejects
        /// null or empty first.
        /// </summary>
        private static string GetVsaWebConsoleUrl(string pluginEndpoint)
        {
            return pluginEndpoint.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) + "/index.html";
        }

        /// <summary>
        /// Joins the folder with the OS-specific file name. A null folder falls back to the default
        /// 6.7 folder. For example, on Linux ".../6.7/prebuilt" becomes
        /// ".../6.7/prebuilt/extension-registration.sh".
        /// </summary>
        private static string GetScriptFullPath(string customPath)
        {
            return Path.Combine(customPath != null ? customPath : GetScriptPath(null), GetScriptName());
        }        
        
        /// <summary>
        /// Any OS other than Linux, not only Windows, gets the .bat script.
        /// </summary>
        private static string GetScriptName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return ScriptRegisterLinux;
            }
            else
            {
                return ScriptRegisterWin;
            }
        }

        /// <summary>
        /// Maps vCenter version text to a script folder under the application base directory. For
        /// example, "7.0.3" gives base/scripts/setup/7.0/prebuilt, "8.0.1" also gives the 7.0
        /// folder, and "5.5" gives the 6.7 folder.
        /// </summary>
        private static string GetScriptPath(string versionText)
        {
            // Text that cannot be parsed, including null, becomes the 6.7 default, so its major
            // version is 6.
            var version = VCenterUtils.ParseVersionOrDefault(versionText, VCENTER_DEFAULT_VER);
            var pathSegments = new List<string>();
            
            // Rooted at the application base directory, so the result does not depend on the
            // process's current directory.
            pathSegments.Add(AppContext.BaseDirectory);
            pathSegments.Add(ScriptsRootPath);
            
            switch (version.Major)
            {
                case 6:
                    pathSegments.Add(ScriptsPathV67);
                    break;
                case 7:
                    pathSegments.Add(ScriptsPathV70);
                    break;
                default:
                    // Majors other than 6 and 7 are split at 7: newer versions reuse the 7.0
                    // scripts and older ones use the 6.7 scripts.
                    if (version.Major > 7)
                    {
                        pathSegments.Add(ScriptsPathV70);
                    }
                    else
                    {
                        pathSegments.Add(ScriptsPathV67);
                    }
                
                    break;
            }
            // Every version folder ends in the same prebuilt subfolder that holds the registration
            // scripts.
            pathSegments.Add(ScriptsPrebuilt);
            return Path.Combine(pathSegments.ToArray());
        }
    }
}

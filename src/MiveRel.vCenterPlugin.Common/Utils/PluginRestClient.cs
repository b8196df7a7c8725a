/*
 * Sends GET and POST requests over HTTPS with a client certificate. Each public call loads the
 * certificate from disk, chosen by usage type, and refuses to go on without one. It then builds a
 * fresh RestSharp client that presents the certificate and accepts the server only on a clean TLS
 * validation. GET responses go through TryGetResultFromRequest to produce the typed result, and
 * POST responses through CheckRequestResult. A separate routine maps a failed response onto an
 * exception type.
 */
using RestSharp;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Utils.Communication;
using LanroLia.Utils.Extensions;
using MiveRel.vCenter.Utils;
using System;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using RestSharp.Serializers.NewtonsoftJson;
using MiveRel.vCenterPlugin.Common.Security;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace MiveRel.vCenterPlugin.Common.Utils
{
    internal class PluginRestClient : LanroLia.Utils.Communication.RestClient
    {
        
        #region Exceptions

        /// <summary>
        /// Starts at the error's inner exception, or at the error itself when it has none, and
        /// walks to the innermost one. For a chain WebException, IOException,
        /// AuthenticationException it returns the AuthenticationException. It returns null when the
        /// response carried no error.
        /// </summary>
        private static Exception RetrieveInnerException(RestResponse response)
        {
            if (response == null) return null;

            var ex = response.ErrorException?.InnerException ?? response.ErrorException;
            while (ex?.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }

        /// <summary>
        /// Any exception while reading the body as an error model becomes null, so an unreadable
        /// body falls through to the generic exception.
        /// </summary>
        private static ErrorModel TryGetError(in RestResponse response)
        {
            try
            {
                return response.GetResult<ErrorModel>();
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order: a null response, then a low-level cause rethrown as is,
        /// then an error model in the body, and last a generic REST exception, which ends every
        /// path.
        /// </summary>
        private static void ThrowResultException(RestResponse response)
        {
            if (response == null)
            {
                throw new VCenterException(ErrorModel.ErrorCodeEnum.ServiceNotAvailable, "Unknown error ('Response is null')");
            }

            var innerException = RetrieveInnerException(response);

            // An inner exception of any other kind skips the body check and ends in the generic
            // exception below.
            if (innerException != null)
            {
                #region Common inner exception

                // Security exception
                if (innerException is AuthenticationException)
                    throw innerException;

                // General windows network exceptions
                if (innerException is System.ComponentModel.Win32Exception)
                    throw innerException;

                // Timeout
                if ((innerException as WebException)?.Status == WebExceptionStatus.Timeout)
                    throw innerException;
                #endregion
            }
            else
            {
                #region Custom vCenter exceptions

                // The body is inspected only when the response carries no error exception.
                var error = TryGetError(in response);
                if (error != null)
                {
                    throw new VCenterException(error.ErrorCode, error.Message);
                }

                #endregion
            }

            // Line breaks are stripped so the body fits a one-line message.
            var description = response.Content?.Replace("\n", "")
                                                .Replace("\r", "");
            var statusCode = response.StatusCode;
            // The transport's own error message wins; the status-and-body text is built only when
            // it is null.
            string message = response.ErrorMessage ?? $"REST error: HTTP StatusCode:{response.StatusCode}', Description:'{description ?? "undefine"}'";

            throw new RestApiException(statusCode, message);
        }

        #endregion

        #region public methods
        /// <summary>
        /// Performs a requets REST endpoint to provided resource with SERVER certificate
        /// </summary>
        /// <typeparam name="TResult">Type to deserialize the result to.</typeparam>
        /// <param name="endpoint">A 'https://[host:port]' to connect using REST.</param>
        /// <param name="resource">Manageable server endpoint resource (for example: 'api/vm/hardwares')</param>
        public static TResult Get<TResult>(string endpoint, string resource, PluginCertificateUsageType certType = PluginCertificateUsageType.UseConsoleWebCertificate) where TResult : class
        {
            // The certificate is resolved on every call, so replaced files take effect on the next
            // request.
            var pemCert = GetCertificateInstance(certType);

            // Fails before any network traffic when the chosen pair is missing or invalid.
            if (pemCert == null)
                throw new Exception($"No valid certificate found. SSL connection can not be established using '{certType}' certificate");

            // Only the thumbprint is logged.
            Logger.Debug($"SSL connection [cert_tbp:'{pemCert.Thumbprint}']");

            return DoSecureGet<TResult>(endpoint, resource, in pemCert);
        }

        /// <summary>
        /// Same flow as Get, but awaits a POST with no body and passes the cancellation token on.
        /// </summary>
        public static async Task PostAsync(string endpoint, string resource, PluginCertificateUsageType certType = PluginCertificateUsageType.UseConsoleWebCertificate, CancellationToken cancellationToken = default)
        {
            var pemCert = GetCertificateInstance(certType);

            if (pemCert == null)
                throw new Exception($"No valid certificate found. SSL connection can not be established using '{certType}' certificate");

            Logger.Debug($"SSL connection [cert_tbp:'{pemCert.Thumbprint}']");

            await DoSecurePostAsync(endpoint, resource, pemCert, cancellationToken);
        }

        /// <summary>
        /// Blocking counterpart of PostAsync.
        /// </summary>
        public static void Post(string endpoint, string resource, PluginCertificateUsageType certType = PluginCertificateUsageType.UseConsoleWebCertificate)
        {
            var pemCert = GetCertificateInstance(certType);

            if (pemCert == null)
                throw new Exception($"No valid certificate found. SSL connection can not be established using '{certType}' certificate");

            Logger.Debug($"SSL connection [cert_tbp:'{pemCert.Thumbprint}']");

            DoSecurePost(endpoint, resource, pemCert);
        }
        #endregion

        /// <summary>
        /// A store with default paths is built per call, so the files are read each time, and each
        /// call returns a new certificate object with its private key. Null covers missing or bad
        /// files and any unknown usage type.
        /// </summary>
        private static X509Certificate2 GetCertificateInstance(PluginCertificateUsageType certType)
        {
            var certStore = new PluginCertificateStore();
            switch (certType)
            {
                case PluginCertificateUsageType.UseConsoleWebCertificate:
                    {
                        // https cert and key
                        return certStore.GetHttpsCertificate()?.Certificate;
                    }
                case PluginCertificateUsageType.UsePluginClusterCertificate:
                    {
                        // cluster cert and key
                        return certStore.GetClusterCertificate()?.Certificate;
                    }
                default:
                    return null;
            }
        }

        private static async Task DoSecurePostAsync(string endpoint, string resource, X509Certificate2 useCert, CancellationToken cancellationToken = default)
        {
            if (useCert is null)
            {
                throw new Exception("No valid SSL certificate found.");
            }

            // A new client per request carries this call's certificate. The callback accepts the
            // server only when TLS validation reported no policy errors, so an untrusted or
            // mismatched server certificate fails the call.
            RestSharp.RestClient client = new RestSharp.RestClient(new RestClientOptions(new Uri(endpoint))
            {
                RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                },
                ClientCertificates = new X509CertificateCollection { useCert },
            }, null, serializerConfig => serializerConfig.UseNewtonsoftJson(), true);
            // Asks for JSON, which the Newtonsoft serializer configured above reads.
            client.AddDefaultHeader("Accept", "application/json");

            var request = new RestRequest(resource, Method.Post);
            // Failures come back inside the response rather than as exceptions, which is why the
            // result is checked afterwards.
            var content = await client.ExecuteAsync(request, cancellationToken);

            CheckRequestResult(content);
        }

        private static void DoSecurePost(string endpoint, string resource, X509Certificate2 useCert)
        {
            if (useCert is null)
            {
                throw new Exception("No valid SSL certificate found.");
            }

            RestSharp.RestClient client = new RestSharp.RestClient(new RestClientOptions(new Uri(endpoint))
            {
                RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                },
                ClientCertificates = new X509CertificateCollection { useCert }
            }, null, serializerConfig => serializerConfig.UseNewtonsoftJson(), true);
            client.AddDefaultHeader("Accept", "application/json");

            var request = new RestRequest(resource, Method.Post);
            // Synchronous execute; otherwise the same as the async post.
            var content = client.Execute(request);

            CheckRequestResult(content);
        }

        private static TResult DoSecureGet<TResult>(string endpoint, string resource, in X509Certificate2 useCert) where TResult : class
        {
            if (useCert is null)
            {
                throw new Exception("No valid SSL certificate found.");
            }

            // Configured the same way as the post clients.
            RestSharp.RestClient client = new RestSharp.RestClient(new RestClientOptions(new Uri(endpoint))
            {
                RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                },
                ClientCertificates = new X509CertificateCollection { useCert }
            }, null, serializerConfig => serializerConfig.UseNewtonsoftJson(), true);
            client.AddDefaultHeader("Accept", "application/json");

            var request = new RestRequest(resource, Method.Get);
            var content = client.Execute(request);

            return TryGetResultFromRequest<TResult>(content);
        }

        #region Certificate usage types
        /// <summary>
        /// Selects which stored pair GetCertificateInstance loads: the HTTPS pair or the cluster
        /// pair.
        /// </summary>
        public enum PluginCertificateUsageType
        {
            UseConsoleWebCertificate,
            UsePluginClusterCertificate
        }

        #endregion
    }
}

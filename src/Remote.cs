/*
 * Handles the agent's HTTP traffic with the print server and its connection checks. Backend host
 * URLs come from a negotiate call keyed by Settings.Company and are cached in _backendHosts.
 * HostUrls triggers negotiation on demand, and CreateHttpClientWithCredentials builds the shared
 * HttpClient against the print-server URL with the agent headers. Job, printer and config calls
 * all go through ApiHttpClient, and Get_Config swaps in a client that carries the returned auth
 * token. The connection tests build their own clients, so the shared one is left as it is.
 */
using PELDERIX.PrintAgent3.Common;
using PELDERIX.PrintAgent3.Logging;
using PELDERIX.PrintAgent3.Models;
using PELDERIX.ServerConnection.Helpers;
using log4net;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using PrintServerSharedModels;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace PELDERIX.ServerConnection
{
    public class Remote
    {

        /// <summary>
        /// Uses its own client because the shared one needs the print-server URL that this call
        /// supplies. On failure the status and body are logged and the default hosts below are
        /// used. The defaults apply only when nothing was cached before; an earlier successful
        /// result is kept.
        /// </summary>
        internal static async Task<BackendServicePaths> NegotiateConnection()
        {
            var client = GenericHttpClient();
            client.BaseAddress = new Uri("http://ps3.example/api/");

            HttpResponseMessage response = await client.GetAsync($"negotiate?c={Settings.Company}");
            if (response.IsSuccessStatusCode)
            {
                _backendHosts = await response.Content.ReadAsAsync<BackendServicePaths>();
            }
            else
            {
                EventLogging.Write("Failed to negotiate server paths");
                var statusCode = response.StatusCode.ToString();
                string content = await response.Content.ReadAsStringAsync();
                EventLogging.Write(statusCode + ": " + content);
            }
            _backendHosts =  _backendHosts ??   new BackendServicePaths() { LoggingServer = "http://logging.example", PrintServer = "http://ps3.example", ShipServer = "https://ship.example" } ;

            EventLogging.Write("Logging: " + _backendHosts.LoggingServer);
            EventLogging.Write("Home: " + _backendHosts.ShipServer);
            EventLogging.Write("Print Server: " + _backendHosts.PrintServer);

            return _backendHosts;

        }

        /// <summary>
        /// Cached host paths, null until the first negotiation, which HostUrls starts when needed.
        /// </summary>
        private static BackendServicePaths _backendHosts;


        private static HttpClient _httpClient;
        /// <summary>
        /// Created lazily without an auth header; Get_Config later replaces it with a client that
        /// has the token. If creation fails this still returns null.
        /// </summary>
        public static HttpClient ApiHttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    CreateHttpClientWithCredentials(string.Empty);
                }

                return _httpClient;
            }
        }

        public static BackendServicePaths HostUrls
        {
            get
            {
                // An empty PrintServer also counts as not negotiated. Negotiation blocks the
                // calling thread through .Result.
                if (_backendHosts == null || string.IsNullOrEmpty(_backendHosts.PrintServer))
                {
                    var _ = NegotiateConnection().Result;
                }

                return _backendHosts;
            }
        }

        /// <summary>
        /// Each call replaces the shared client, and later requests carry its headers. X-SS-Auth is
        /// added only for a non-empty token. Errors are logged and swallowed, so callers see no
        /// exception.
        /// </summary>
        public static void CreateHttpClientWithCredentials(string auth)
        {
            try
            {
                // Resolved first: if negotiation fails, no client without an address is kept.
                var printServer = new Uri(Remote.HostUrls.PrintServer);
                var cookieContainer = new System.Net.CookieContainer();
                _httpClient = new HttpClient(new HttpClientHandler
                {
                    Proxy = NetworkHelper.Proxy,
                    CookieContainer = cookieContainer,
                    UseCookies = true,
                    UseProxy = true,
                });

                _httpClient.BaseAddress = printServer;

                _httpClient.DefaultRequestHeaders.Add("X-SS-Version", Settings.Version);
                _httpClient.DefaultRequestHeaders.Add("X-SS-Id", Settings.LocalSetting.UId.ToString());

                if (!string.IsNullOrEmpty(auth))
                {
                    _httpClient.DefaultRequestHeaders.Add("X-SS-Auth", auth);
                }

            }
            catch (Exception ex)
            {
                EventLogging.Write("CreateHttpClientWithCredentials: " + ex.Message);
            }
        }

        internal static async Task<bool> Send_Printers(Guid uId, List<string> printers, string host = "", string username = "")
        {
            // host and username are URL-encoded, so values with spaces or ampersands stay single
            // query values; the printer list goes as the JSON body.
            HttpResponseMessage response = await ApiHttpClient.PostAsJsonAsync<List<string>>($"api/printers?id={uId}&host={System.Net.WebUtility.UrlEncode(host)}&username={System.Net.WebUtility.UrlEncode(username)}", printers);
            if (!response.IsSuccessStatusCode)
            {
                var statusCode = response.StatusCode.ToString();
                string content = await response.Content.ReadAsStringAsync();
                EventLogging.Write(statusCode + ": " + content);
            }
            // Returns only whether the status was a success; on failure the body is logged, not
            // parsed.
            return response.IsSuccessStatusCode;
        }

        public void Send_Events()
        {
        }

        /// <summary>
        /// Never throws: non-success responses and exceptions both end in null, which PrintQueued
        /// treats like an empty queue.
        /// </summary>
        internal static async Task<List<PrintJob>> Get_PendingPrintJobs()
        {
            try
            {
                using (new PELDERIX.ServerConnection.Helpers.ProcessTimer("Get_PendingPrintJobs"))
                {
                    HttpResponseMessage response = await ApiHttpClient.GetAsync($"api/printjobs");
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsAsync<List<PrintJob>>();
                    }
                    else
                    {
                        var statusCode = response.StatusCode.ToString();
                        string content = await response.Content.ReadAsStringAsync();
                        EventLogging.Write(statusCode + ": " + content);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Get_PendingPrintJobs");
                EventLogging.Write(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Unlike the pending-jobs call, this lets exceptions from the request propagate; a
        /// non-success response gives null.
        /// </summary>
        public static async Task<List<PrintItem>> Get_JobDetails(int jobId)
        {
            using (new PELDERIX.ServerConnection.Helpers.ProcessTimer("Get_JobDetails"))
            {
                //Retreive only labels type 4 - which is PNG
                HttpResponseMessage response = await ApiHttpClient.GetAsync($"api/printjobs?id={jobId}&labelTypeId=4");

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsAsync<List<PrintItem>>();
                }
                else
                {
                    var statusCode = response.StatusCode.ToString();
                    string content = await response.Content.ReadAsStringAsync();
                    EventLogging.Write(statusCode + ": " + content);
                }

                return null;
            }
        }

        /// <summary>
        /// Tries the completion post at most 11 times, with retry going from 0 to 10 and a 2-second
        /// pause after each failure. A server that never accepts it holds the caller for about 20
        /// seconds before -1 is returned. A success returns the integer the server puts in the
        /// body.
        /// </summary>
        internal static async Task<long> Post_PrintCompleted(int id)
        {

            int retry = 0;
            long elapsed = 0;
            do
            {

                try
                {
                    var postParam = new { Id = id };
                    HttpResponseMessage response = await ApiHttpClient.PostAsJsonAsync<dynamic>($"api/printjobs?id=" + id, postParam);
                    if (!response.IsSuccessStatusCode)
                    {
                        var statusCode = response.StatusCode.ToString();
                        string content = await response.Content.ReadAsStringAsync();
                        EventLogging.Write(statusCode + ": " + content);

                    }
                    // Turns a non-success status into an exception so that it takes the same retry
                    // path as network errors.
                    response.EnsureSuccessStatusCode();
                    // The body is read as an int and widened to long.
                    elapsed = await response.Content.ReadAsAsync<int>();
                    break;
                }
                catch (Exception e)
                {
                    if (retry >= 10)
                    {
                        Logger.Error(e);
                        elapsed = -1;
                        break;
                    }

                    retry++;
                    // Thread.Sleep blocks the thread inside an async method; PrintQueued is
                    // already waiting on this call synchronously.
                    Thread.Sleep(2000);
                }

            } while (retry <= 10);

            return elapsed;
        }


        /// <summary>
        /// Logs and then throws on a non-success status. A non-empty AuthToken in the reply
        /// rebuilds the shared client so that later API calls carry it.
        /// </summary>
        public static async Task<PrintAgentV3> Get_Config()
        {
            // The token query value is the local UId, and the agent name is URL-encoded.
            HttpResponseMessage response = await ApiHttpClient.GetAsync($"api/agent3?token={Settings.LocalSetting.UId}&agentname={System.Net.WebUtility.UrlEncode(Settings.LocalSetting.AgentName)}");
            if (!response.IsSuccessStatusCode)
            {
                var statusCode = response.StatusCode.ToString();
                string content = await response.Content.ReadAsStringAsync();
                EventLogging.Write(statusCode + ": " + content);
            }
            response.EnsureSuccessStatusCode();
            var configresponse = await response.Content.ReadAsAsync<CurrentConfigResponse>();
            if (!string.IsNullOrEmpty(configresponse.AuthToken))
            {
                Remote.CreateHttpClientWithCredentials(configresponse.AuthToken);
            }

            return configresponse.Agent;
        }

        /// <summary>
        /// If building the proxied handler fails, a default HttpClient is returned instead of
        /// throwing.
        /// </summary>
        private static HttpClient GenericHttpClient()
        {
            try
            {
                var cookieContainer = new System.Net.CookieContainer();
                return new HttpClient(new HttpClientHandler
                {
                    Proxy = NetworkHelper.Proxy,
                    CookieContainer = cookieContainer,
                    UseCookies = true,
                    UseProxy = true,
                });
            }
            catch (Exception ex)
            {
                EventLogging.Write("GenericHttpClient: " + ex.Message);
                return new HttpClient();
            }
        }

        /// <summary>
        /// Tries three ways to reach the print server in turn: direct, the system proxy, then the
        /// saved proxy settings, and returns the first result that succeeds. When all three fail,
        /// the returned result has IsSuccess false and its Details joins the three attempts'
        /// details with newlines.
        /// </summary>
        internal static ConnectionTest VerifyProxyConnection()
        {
            ConnectionTest result = new ConnectionTest();

            //Check direct connection (no proxy)
            ConnectionTest directResult = CheckDirectConnection().Result;
            if (directResult.IsSuccess)
            {
                return directResult;
            }
            else
            {
                result.Details += directResult.Details;
            }

            //Check default proxy connection
            ConnectionTest defaultConnectionResult = CheckConnectionWithDefaultProxy().Result;
            if (defaultConnectionResult.IsSuccess)
            {
                return defaultConnectionResult;
            }
            else
            {
                result.Details += "\n" + defaultConnectionResult.Details;
            }

            if (defaultConnectionResult.IsSuccess)
            {
                return defaultConnectionResult;
            }

            //Check the saved proxy settings
            var settings = Settings.LocalSetting;
            // The saved proxy values come from LocalSetting; a null server throws inside the
            // check's try block and comes back as a failed attempt.
            ConnectionTest customCredentialResult = CheckConnectionWithSpecifiedProxyCredentials(settings.ProxyServer, settings.ProxyPort, settings.ProxyUsername, settings.ProxyPassword, settings.ProxyDomain).Result;
            if (customCredentialResult.IsSuccess)
            {
                return customCredentialResult;
            }
            else
            {
                result.Details += "\n" + customCredentialResult.Details;
            }

            //Display failure, 
            return result;

        }

        /// <summary>
        /// Each check returns a ConnectionTest rather than throwing: exceptions and non-success
        /// statuses become a failure Message, and Details holds the step-by-step log text.
        /// </summary>
        private static async Task<ConnectionTest> CheckDirectConnection()
        {
            ConnectionTest result = new ConnectionTest();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Checking for direct connection, no proxy detection logic used...");
            try
            {

                HttpClient client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("http://ps3.example");
                if (response.IsSuccessStatusCode)
                {

                    sb.AppendLine($"Connected successfully.");
                    sb.AppendLine($"Your connection will auto-detect the proxy. No special configuration required.");
                    result.IsSuccess = true;
                    result.Message = $"Direct Connection successful.";
                }
                else
                {
                    sb.AppendLine($"Failed to connect. :{response.StatusCode.ToString()} {response.ReasonPhrase} --> {await response.Content.ReadAsStringAsync()}");
                    result.Message = $"Failed to connect. :{response.StatusCode.ToString()} {response.ReasonPhrase}";
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Failed to connect.{ex.Message}");
                result.Message = $"Failed to connect. :{ex.Message}";
            }

            result.Details = sb.ToString();
            return result;
        }
        private static async Task<ConnectionTest> CheckConnectionWithDefaultProxy()
        {
            ConnectionTest result = new ConnectionTest();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Checking for connection using default OS proxy settings...");
            try
            {
                // GetSystemWebProxy supplies the proxy configured for the current user in the
                // operating system.
                HttpClient client = new HttpClient(new HttpClientHandler()
                {
                    Proxy = System.Net.WebRequest.GetSystemWebProxy()
                });
                HttpResponseMessage response = await client.GetAsync("http://ps3.example");
                if (response.IsSuccessStatusCode)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    sb.AppendLine($"Connected successfully.");
                    sb.AppendLine($"Your connection will auto-detect the proxy. No special configuration required.");
                    result.IsSuccess = true;
                    result.Message = $"Auto-detect proxy connection successful.";
                }
                else
                {
                    sb.AppendLine($"Failed to connect. :{response.StatusCode.ToString()} {response.ReasonPhrase} --> {await response.Content.ReadAsStringAsync()}");
                    result.Message = $"Failed to connect. :{response.StatusCode.ToString()} {response.ReasonPhrase}";
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Failed to connect.{ex.Message}");
                result.Message = $"Failed to connect. :{ex.Message}";
            }

            result.Details = sb.ToString();
            return result;
        }
        private static async Task<ConnectionTest> CheckConnectionWithSpecifiedProxyCredentials(string server, string port, string user, string pass, string domain)
        {
            ConnectionTest result = new ConnectionTest();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Checking for connection manual proxy credentials...");
            try
            {
                string svr = server;
                if (!server.StartsWith("http"))
                {
                    svr = "http://" + server;
                }
                svr = svr + ":" + port;

                // bypassOnLocal is true, so local addresses skip the proxy; the credentials are
                // presented to the proxy.
                System.Net.WebProxy proxy = new System.Net.WebProxy(svr, true, null, new System.Net.NetworkCredential(user, pass, domain));
                HttpClient client = new HttpClient(new HttpClientHandler()
                {
                    Proxy = proxy
                });
                HttpResponseMessage response = await client.GetAsync("http://ps.example");
                if (response.IsSuccessStatusCode)
                {

                    sb.AppendLine($"Connected successfully.");
                    sb.AppendLine($"Your seteup requires the proxy settings to be declared explicitly.");
                    result.IsSuccess = true;
                    result.Message = $"Auto-detect proxy connection successful.";
                }
                else
                {
                    sb.AppendLine($"Failed to connect. :{response.StatusCode.ToString()} {response.ReasonPhrase} --> {await response.Content.ReadAsStringAsync()}");
                    result.Message = $"Failed to connect. :{response.StatusCode.ToString()} {response.ReasonPhrase}";
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Failed to connect.{ex.Message}");
                result.Message = $"Failed to connect. :{ex.Message}";
            }

            result.Details = sb.ToString();
            return result;
        }


        /// <summary>
        /// Checks proxy values entered by the user before they are saved. With useProxy false it is
        /// just the direct check. Otherwise it builds the proxy as
        /// CheckConnectionWithSpecifiedProxyCredentials does, but fills in defaults for a blank
        /// port and for credentials.
        /// </summary>
        internal static async Task<ConnectionTest> TestProxyCredentials(bool useProxy, string server, string port, bool useAuthentication, string username, string password, string domain)
        {
            if (!useProxy) {
                return await CheckDirectConnection();
            }
            ConnectionTest result = new ConnectionTest();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Checking for connection manual proxy credentials...");
            try
            {
                string svr = server;
                if (!server.StartsWith("http"))
                {
                    svr = "http://" + server;
                }
                svr = svr + ":" + (string.IsNullOrEmpty(port) ? "80" : port);

                // The process's default network credentials are used unless authentication is on
                // and a username is given.
                System.Net.NetworkCredential credential = System.Net.CredentialCache.DefaultNetworkCredentials;
                if (useAuthentication && !string.IsNullOrEmpty(username))
                {
                    credential = new System.Net.NetworkCredential(username, password, domain);
                }

                System.Net.WebProxy proxy = new System.Net.WebProxy(svr, true, null, credential);
                HttpClient client = new HttpClient(new HttpClientHandler()
                {
                    Proxy = proxy
                });
                HttpResponseMessage response = await client.GetAsync("http://ps.example");
                if (response.IsSuccessStatusCode)
                {

                    sb.AppendLine($"Connected successfully.");
                    sb.AppendLine($"Your seteup requires the proxy settings to be declared explicitly.");
                    result.IsSuccess = true;
                    result.Message = $"Auto-detect proxy connection successful.";
                }
                else
                {
                    sb.AppendLine($"Failed to connect. :{response.StatusCode.ToString()} {response.ReasonPhrase} --> {await response.Content.ReadAsStringAsync()}");
                    result.Message = $"Failed to connect. :{response.StatusCode.ToString()} {response.ReasonPhrase}";
                }
            }
            catch (Exception ex)
            {
                // Reports the innermost exception's message rather than the outer one.
                sb.AppendLine($"Failed to connect.{PELDERIX.PrintAgent3.Logging.ExceptionUtils.GetInnerMostMessage(ex)}");
                result.Message = $"Failed to connect. :{PELDERIX.PrintAgent3.Logging.ExceptionUtils.GetInnerMostMessage(ex)}";
            }

            result.Details = sb.ToString();
            return result;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuasaRo.Tests.Plugins;
using QuasaRo.Tests.Services;
using Xunit;

namespace QuasaRo.Tests.Web
{
    /// <summary>
    /// Runs the web app (021) the way `./build.sh web` does, by running that script in the background with free
    /// ports of 127.0.0.1 (http, https, FastCGI) and a run folder of its own (under $QUASARO_ARTIFACTS when set,
    /// else the temp folder); the script starts a fresh SQL Server stand-in, nginx and mono-fastcgi-server4. Asset
    /// search goes to the search index stand-in (connection string "Search"), mail to the mail stand-in (MailService
    /// settings from the environment), the captcha to the reCAPTCHA stand-in (appSetting iv:recaptchaUrl). Once the app answers, the fixture
    /// completes the setup wizard on the empty database by posting the wizard's own forms: database schema, object
    /// cache, forms sign-in, first administrator, SDK client identity, default DiskStorage.
    /// </summary>
    public sealed class WebAppFixture : IDisposable
    {
        public const string AdminUsername = "admin";
        public const string AdminPassword = "Admin-pass-1";
        public const string AdminEmail = "admin@example.com";
        /// <summary>The SDK client identity the wizard creates (SetupSdkIdentityStep.SdkKeyId), a global administrator.</summary>
        public const string ClientId = "iv4sdk";
        public const string ClientSecret = "sdk-secret-1";
        const string DiskStorageType = "QuasaRo.Core.Storage.DiskStorage.DiskStorage,QuasaRo.Core.Storage";
        static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(12);

        readonly Process _script;
        readonly StringBuilder _log = new StringBuilder();
        readonly SearchServiceStandIn _search;
        readonly StandIn _captcha;

        /// <summary>The mail stand-in the app sends its mails to (GET /v3/received lists them).</summary>
        public StandIn Mail { get; }
        /// <summary>The reCAPTCHA stand-in the app's pages and captcha check use.</summary>
        public string CaptchaUrl => _captcha.BaseUrl + "/recaptcha/";

        /// <summary>https://127.0.0.1:port/ (self-signed certificate, accepted by this process).</summary>
        public Uri BaseUrl { get; }
        /// <summary>http://127.0.0.1:port/ of the same app.</summary>
        public Uri HttpUrl { get; }
        /// <summary>The run folder: bin, web.config, App_Data (logs/QuasaRo.UI.Mvc.log, Storage), nginx.</summary>
        public string RunDir { get; }
        /// <summary>The app's "Database" connection string (the SQL Server stand-in the script started).</summary>
        public string DatabaseConnectionString { get; private set; }

        static WebAppFixture()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        public WebAppFixture()
        {
            var repo = FindRepository();
            var ports = FreePorts(3);
            var artifacts = Environment.GetEnvironmentVariable("QUASARO_ARTIFACTS");
            RunDir = Path.Combine(string.IsNullOrEmpty(artifacts) ? Path.GetTempPath() : artifacts, "web-tests", Guid.NewGuid().ToString("N"));
            HttpUrl = new Uri($"http://127.0.0.1:{ports[0]}/");
            BaseUrl = new Uri($"https://127.0.0.1:{ports[1]}/");
            _search = new SearchServiceStandIn();
            Mail = new MailServerStandIn();
            _captcha = new RecaptchaStandIn();

            var start = new ProcessStartInfo("bash", "build.sh web")
            {
                WorkingDirectory = repo, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["QUASARO_WEB_PORT"] = ports[0].ToString();
            start.EnvironmentVariables["QUASARO_WEB_HTTPS_PORT"] = ports[1].ToString();
            start.EnvironmentVariables["QUASARO_FCGI_PORT"] = ports[2].ToString();
            start.EnvironmentVariables["QUASARO_WEB_DIR"] = RunDir;
            start.EnvironmentVariables["QUASARO_WEB_CONN_Search"] = "service=" + _search.BaseUrl + ";index=assets;apikey=key";
            // the app's configuration reads the environment too (appsettings.json's MailService section)
            start.EnvironmentVariables["MailService__SendGridApiKey"] = "SG.test";
            start.EnvironmentVariables["MailService__SenderEmailAddress"] = "noreply@quasaro.test";
            start.EnvironmentVariables["MailService__SenderName"] = "QuasaRo";
            start.EnvironmentVariables["MailService__SendGridConsentTemplateId"] = "d-consent";
            start.EnvironmentVariables["MailService__SendGridHost"] = Mail.BaseUrl;
            // the script's build leaves no MSBuild or compiler server behind
            start.EnvironmentVariables["MSBUILDDISABLENODEREUSE"] = "1";
            start.EnvironmentVariables["UseSharedCompilation"] = "false";
            var started = new ManualResetEventSlim();
            _script = new Process { StartInfo = start };
            _script.OutputDataReceived += (s, e) => { Log(e.Data); if (e.Data?.StartsWith("QuasaRo web app (https") == true) started.Set(); };
            _script.ErrorDataReceived += (s, e) => Log(e.Data);
            _script.Start();
            _script.BeginOutputReadLine();
            _script.BeginErrorReadLine();
            try
            {
                var deadline = DateTime.UtcNow + StartTimeout;
                while (!started.Wait(1000) || !Listening(ports[2]) || !Listening(ports[1]))
                {
                    if (_script.HasExited || DateTime.UtcNow > deadline) throw Failure("./build.sh web did not start");
                }
                var config = File.ReadAllText(Path.Combine(RunDir, "web.config"));
                DatabaseConnectionString = Regex.Match(config, "<add name=\"Database\" connectionString=\"([^\"]*)\"").Groups[1].Value.Replace("&amp;", "&");
                var appSettings = Path.Combine(RunDir, "appSettings.config");
                File.WriteAllText(appSettings, File.ReadAllText(appSettings).Replace("</appSettings>", "  <add key=\"iv:recaptchaUrl\" value=\"" + CaptchaUrl + "\" />\n</appSettings>"));
                CompleteSetup(deadline);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>A browser-like session: its own cookies, no automatic redirects, base address <see cref="BaseUrl"/>.</summary>
        public WebSession NewSession() => new WebSession(BaseUrl);

        /// <summary>A session signed in through the sign-in form (Account/Login).</summary>
        public WebSession SignIn(string username = AdminUsername, string password = AdminPassword)
        {
            var session = NewSession();
            var response = session.PostForm("account/login", new Dictionary<string, string> { ["Username"] = username, ["Password"] = password });
            if (response.StatusCode != HttpStatusCode.Found) throw Failure("sign-in as " + username + " answered " + (int)response.StatusCode);
            return session;
        }

        /// <summary>An access token from the OAuth token endpoint (client credentials grant, /apiv2/oauth/token).</summary>
        public string GetToken(string clientId = ClientId, string clientSecret = ClientSecret)
        {
            using (var session = NewSession())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "apiv2/oauth/token")
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials" })
                };
                // the client's id and secret go in a Basic authorization header (IvOAuthAuthorizationServerProvider)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)));
                var response = session.Client.SendAsync(request).Result;
                var body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode) throw Failure("token endpoint answered " + (int)response.StatusCode + ": " + body);
                return (string)JObject.Parse(body)["access_token"];
            }
        }

        /// <summary>A client that sends a bearer token of the SDK client identity (an administrator) with every request.</summary>
        public HttpClient ApiClient(string token = null)
        {
            var session = NewSession();
            session.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token ?? GetToken());
            return session.Client;
        }

        /// <summary>
        /// Runs one of the app's scheduled jobs now (e.g. "StoreMediaJob", which stores uploads; otherwise it runs every
        /// 10 minutes): triggers its recurring job in the app's Hangfire storage, which the app's job server runs.
        /// </summary>
        public void TriggerJob(string jobName)
        {
            var storage = new Hangfire.SqlServer.SqlServerStorage(DatabaseConnectionString, new Hangfire.SqlServer.SqlServerStorageOptions { PrepareSchemaIfNecessary = false });
            new Hangfire.RecurringJobManager(storage).Trigger(jobName);
        }

        /// <summary>
        /// Restarts the app (Utility > Settings > restart; its answer may be cut off by the unload) and waits until the new
        /// app domain answers and has started Hangfire again.
        /// </summary>
        public void Restart()
        {
            var log = Path.Combine(RunDir, "App_Data", "logs", "QuasaRo.UI.Mvc.log");
            Func<int> starts = () => Regex.Matches(File.ReadAllText(log), "Starting Hangfire Server").Count;
            var before = starts();
            using (var admin = SignIn())
                admin.Get("utility/settings/restart");
            using (var session = NewSession())
            {
                for (var i = 0; i < 60 && (Retry(() => session.Get("account/login"), DateTime.UtcNow.AddMinutes(5)).StatusCode != HttpStatusCode.OK || starts() == before); i++)
                    Thread.Sleep(5000);
            }
            if (starts() == before) throw Failure("the app did not restart");
        }

        /// <summary>Drives the setup wizard from its first needed step to the end (the redirect to the site root).</summary>
        void CompleteSetup(DateTime deadline)
        {
            using (var session = NewSession())
            {
                var path = "setup";
                while (true)
                {
                    var page = GetPage(session, path, deadline);
                    if (page == null) break;
                    var step = Regex.Match(page, "name=\"CurrentStep\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value;
                    var values = new Dictionary<string, string>();
                    switch (step)
                    {
                        case "PerformDatabaseUpgradeStep": break;
                        case "ConfigureObjectCacheStep": values["DefaultObjectCacheProvider"] = "HttpRuntimeObjectCache"; break;
                        case "ConfigureFormsAuthenticationStep": break;
                        case "ConfigureFormsAdminUserStep":
                            values["Username"] = AdminUsername; values["Password"] = AdminPassword;
                            values["RepeatPassword"] = AdminPassword; values["Email"] = AdminEmail;
                            break;
                        case "SetupSdkIdentityStep": values["SdkUserPassword"] = ClientSecret; break;
                        case "ConfigureStorageStep":
                            var row = Regex.Match(page, "name=\"(MediaStorages\\[\\d+\\])\\.Type\" type=\"hidden\" value=\"" + Regex.Escape(DiskStorageType) + "\"").Groups[1].Value;
                            values[row + ".Enabled"] = "true";
                            break;
                        default: throw Failure("setup shows an unknown step '" + step + "' at " + path);
                    }
                    var response = Retry(() => session.Send(HttpMethod.Post, "setup/install/index", WebSession.FormOf(page, values)), deadline);
                    if (response.StatusCode != HttpStatusCode.Found) throw Failure("setup step " + step + " answered " + (int)response.StatusCode + ": " + WebSession.Text(response));
                    if (step == "PerformDatabaseUpgradeStep") WaitForDatabaseUpgrade(session, deadline);
                    path = response.Headers.Location.OriginalString.TrimStart('/');
                    if (path.Length == 0) break;
                }
                // the site opens: the root no longer leads to setup
                var root = Retry(() => session.Get(""), deadline);
                if (root.Headers.Location?.OriginalString.StartsWith("/setup", StringComparison.OrdinalIgnoreCase) != false)
                    throw Failure("after setup the root answers " + (int)root.StatusCode + " " + root.Headers.Location);
            }
        }

        /// <summary>The step page at path (following redirects), or null when setup ends at the site root.</summary>
        string GetPage(WebSession session, string path, DateTime deadline)
        {
            for (var hops = 0; hops < 10; hops++)
            {
                var response = Retry(() => session.Get(path), deadline);
                if (response.StatusCode == HttpStatusCode.OK) return WebSession.Text(response);
                if (response.StatusCode != HttpStatusCode.Found) throw Failure("setup page " + path + " answered " + (int)response.StatusCode + ": " + WebSession.Text(response));
                path = response.Headers.Location.OriginalString.TrimStart('/');
                if (path.Length == 0) return null;
            }
            throw Failure("setup redirects in circles at " + path);
        }

        /// <summary>Follows the upgrade batch job as the step's page does (UpgradeDb/UpgradeDatabaseBatchJobStatus).</summary>
        void WaitForDatabaseUpgrade(WebSession session, DateTime deadline)
        {
            while (DateTime.UtcNow < deadline)
            {
                var response = session.Send(HttpMethod.Post, "setup/upgradedb/upgradedatabasebatchjobstatus", null);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var status = (string)JObject.Parse(WebSession.Text(response))["Status"];
                    if (Regex.IsMatch(status, "Succeeded|Completed|Finished|Done")) return;
                    if (Regex.IsMatch(status, "Failed|Error|Aborted")) throw Failure("database upgrade " + status);
                }
                else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    // the upgrade is done and the app restarts (RestartApplicationIfDatabaseIsUpgraded)
                    Thread.Sleep(5000);
                    return;
                }
                Thread.Sleep(1000);
            }
            throw Failure("database upgrade did not finish");
        }

        /// <summary>Repeats a request while the app restarts (503, 504, or a redirect to the same URL).</summary>
        internal HttpResponseMessage Retry(Func<HttpResponseMessage> send, DateTime deadline)
        {
            while (true)
            {
                HttpResponseMessage response = null;
                Exception error = null;
                try { response = send(); }
                catch (Exception e) when (e is HttpRequestException || e is AggregateException) { error = e; }
                var restarting = response == null || (int)response.StatusCode == 503 || (int)response.StatusCode == 504
                    || (response.StatusCode == HttpStatusCode.Found && response.RequestMessage.RequestUri.PathAndQuery == response.Headers.Location?.OriginalString);
                if (!restarting) return response;
                if (DateTime.UtcNow > deadline) throw Failure("the app did not answer " + (response?.RequestMessage.RequestUri.ToString() ?? error?.ToString()));
                // a request that comes while the old app domain unloads may hang (nginx answers 504 after a minute)
                Thread.Sleep(5000);
            }
        }

        Exception Failure(string message)
        {
            string appLog = "";
            try { appLog = string.Join("\n", File.ReadLines(Path.Combine(RunDir, "App_Data", "logs", "QuasaRo.UI.Mvc.log")).Where(l => l.Contains(" ERROR ")).Reverse().Take(5)); } catch (IOException) { }
            string log;
            lock (_log) log = _log.ToString();
            return new InvalidOperationException(message + "\n--- ./build.sh web (tail):\n" + (log.Length > 3000 ? log.Substring(log.Length - 3000) : log) + "\n--- app log errors (newest first):\n" + appLog);
        }

        void Log(string line)
        {
            if (line != null) lock (_log) _log.AppendLine(line);
        }

        internal static string FindRepository()
        {
            var repo = Environment.GetEnvironmentVariable("QUASARO_REPO");
            if (!string.IsNullOrEmpty(repo)) return repo;
            var stubs = Environment.GetEnvironmentVariable("QUASARO_STUBS");
            foreach (var from in new[] { AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory, string.IsNullOrEmpty(stubs) ? null : Path.GetDirectoryName(Path.GetFullPath(stubs).TrimEnd('/')) }.Where(d => d != null))
            {
                for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "build.sh")) && Directory.Exists(Path.Combine(dir.FullName, "021_QuasaRoUIMvc"))) return dir.FullName;
                }
            }
            throw new InvalidOperationException("build.sh not found above " + AppDomain.CurrentDomain.BaseDirectory + " or " + Environment.CurrentDirectory + " (set QUASARO_REPO to the repository)");
        }

        /// <summary>
        /// Free ports below Linux's ephemeral range (32768-60999), so that the servers the script starts on port 0
        /// (the SQL Server stand-in) cannot be given one of them before nginx and FastCGI take them.
        /// </summary>
        static int[] FreePorts(int count)
        {
            var random = new Random();
            var ports = new List<int>();
            while (ports.Count < count)
            {
                var port = random.Next(20000, 32000);
                if (ports.Contains(port)) continue;
                var listener = new TcpListener(IPAddress.Loopback, port);
                try { listener.Start(); listener.Stop(); ports.Add(port); }
                catch (SocketException) { }
            }
            return ports.ToArray();
        }

        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            try
            {
                if (!_script.HasExited)
                {
                    // the script's EXIT trap stops the SQL Server stand-in, mono-fastcgi-server4 and nginx
                    using (var kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + _script.Id) { UseShellExecute = false })) kill.WaitForExit();
                    if (!_script.WaitForExit(30000)) _script.Kill();
                }
            }
            catch (InvalidOperationException) { }
            _search.Dispose();
            Mail.Dispose();
            _captcha.Dispose();
            try { Directory.Delete(RunDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>One browser-like session against the app: cookies, no automatic redirects, forms with their anti-forgery token.</summary>
    public sealed class WebSession : IDisposable
    {
        public CookieContainer Cookies { get; } = new CookieContainer();
        public HttpClient Client { get; }

        public WebSession(Uri baseUrl)
        {
            Client = new HttpClient(new HttpClientHandler
            {
                CookieContainer = Cookies, AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true
            })
            {
                BaseAddress = baseUrl, Timeout = TimeSpan.FromMinutes(10)
            };
        }

        public HttpResponseMessage Get(string path) => Client.GetAsync(path).Result;

        public HttpResponseMessage Send(HttpMethod method, string path, HttpContent content) =>
            Client.SendAsync(new HttpRequestMessage(method, path) { Content = content }).Result;

        /// <summary>
        /// Gets the page at formPage, takes its form's fields (with the anti-forgery token) as a browser would send
        /// them, puts in the given values and posts them to action (default: the same path).
        /// </summary>
        public HttpResponseMessage PostForm(string formPage, IDictionary<string, string> values, string action = null)
        {
            var page = Get(formPage);
            return Send(HttpMethod.Post, action ?? formPage, FormOf(Text(page), values, action ?? formPage));
        }

        /// <summary>The anti-forgery pair "cookie:form" that the UI's scripts send in the __ApiRequestVerificationToken header.</summary>
        public static string FormToken(string html) =>
            WebUtility.HtmlDecode(Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value);

        /// <summary>
        /// The fields a browser posts for a form of the page (inputs, checked boxes, selected options), with values put
        /// in: the form whose action ends with the given path, else the first form.
        /// </summary>
        public static FormUrlEncodedContent FormOf(string html, IDictionary<string, string> values, string action = null)
        {
            var fields = new List<KeyValuePair<string, string>>();
            var forms = Regex.Matches(html, "<form.*?</form>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Value).ToList();
            var form = forms.FirstOrDefault(f => action != null && (Attribute(Regex.Match(f, "<form[^>]*>").Value, "action") ?? "")
                           .Split('?')[0].TrimEnd('/').EndsWith("/" + action.Split('?')[0].Trim('/'), StringComparison.OrdinalIgnoreCase))
                       ?? forms.FirstOrDefault() ?? "";
            foreach (Match input in Regex.Matches(form, "<input[^>]*>"))
            {
                var name = Attribute(input.Value, "name");
                var type = Attribute(input.Value, "type") ?? "text";
                if (name == null || ((type == "checkbox" || type == "radio") && !input.Value.Contains("checked"))) continue;
                fields.Add(new KeyValuePair<string, string>(name, Attribute(input.Value, "value") ?? ""));
            }
            foreach (Match select in Regex.Matches(form, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(select.Groups[2].Value, "(<option[^>]*>)([^<]*)", RegexOptions.Singleline).Cast<Match>().ToList();
                var chosen = options.FirstOrDefault(o => o.Groups[1].Value.Contains("selected")) ?? options.FirstOrDefault();
                if (chosen != null) fields.Add(new KeyValuePair<string, string>(select.Groups[1].Value, Attribute(chosen.Groups[1].Value, "value") ?? WebUtility.HtmlDecode(chosen.Groups[2].Value.Trim())));
            }
            foreach (var value in values ?? new Dictionary<string, string>())
            {
                fields.RemoveAll(f => f.Key == value.Key);
                fields.Add(value);
            }
            return new FormUrlEncodedContent(fields);
        }

        static string Attribute(string tag, string name)
        {
            var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        public static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        public void Dispose() => Client.Dispose();
    }

    [CollectionDefinition("WebApp")]
    public class WebAppCollection : ICollectionFixture<WebAppFixture> { }

    /// <summary>The page requests and form values the browser-way tests share (<c>using static</c>).</summary>
    public static class WebPages
    {
        public static Dictionary<string, string> Values(params string[] pairs)
        {
            var values = new Dictionary<string, string>();
            for (var i = 0; i < pairs.Length; i += 2) values[pairs[i]] = pairs[i + 1];
            return values;
        }

        /// <summary>A JSON request body, as the pages' scripts and the REST clients send it.</summary>
        public static StringContent JsonBody(object value) => new StringContent(JToken.FromObject(value).ToString(), Encoding.UTF8, "application/json");

        /// <summary>The page at path, which must answer 200.</summary>
        public static string Page(WebSession session, string path)
        {
            var response = session.Get(path);
            var text = WebSession.Text(response);
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + " answered " + (int)response.StatusCode + ": " + text);
            return text;
        }

        /// <summary>The redirect a saved form answers with (its target path).</summary>
        public static string Found(HttpResponseMessage response)
        {
            Assert.True(response.StatusCode == HttpStatusCode.Found, response.RequestMessage.RequestUri + " answered " + (int)response.StatusCode + ": " + Regex.Match(WebSession.Text(response), "id=\"error-message\">([^<]*)|field-validation-error[^>]*>([^<]*)").Value);
            return response.Headers.Location.OriginalString.TrimStart('/');
        }
    }
}

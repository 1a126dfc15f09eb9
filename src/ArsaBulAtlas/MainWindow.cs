/*
 * Hosts the app's web interface in a WebView2 control and answers the page's requests, with a
 * fallback that starts a local server process and opens the interface in the system browser
 * instead. Start sets up the WebView2 control, serves the UI folder under a virtual host, blocks
 * navigation to other origins and routes every page message to Message. Message runs each
 * requested action and answers through Reply with the request's id. Network work is grouped by a
 * string the page sends, so one "cancel" message can abort every pending request in that group. If
 * WebView2 cannot start, or a command-line switch asks for it, BrowserMode replaces the control
 * with a small status panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ArsaBulAtlas
{
    /// <summary>
    /// The form is both the host window and the dispatcher for the page's messages, so all of its
    /// state is touched only from the UI thread.
    /// </summary>
    internal class MainWindow : Form
    {
        private readonly WebView2 web = new WebView2();
        /// <summary>
        /// Incoming messages are parsed with this serializer too, so the 32,000,000-character limit
        /// must hold an export's base64: 22,000,000 bytes encode to 29,333,336 characters, which
        /// still fits.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 32000000 };
        /// <summary>
        /// One cancellation source per page-chosen group name, created lazily by Token and dropped
        /// by Cancel.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> groups = new Dictionary<string, CancellationTokenSource>();
        private readonly string[] args;
        private string Base { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>
        /// Set when the form starts closing so that late async replies are not posted to a WebView
        /// that is going away.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Only assigned in BrowserMode and killed when the form closes.
        /// </summary>
        private Process localServer;

        public MainWindow(string[] arguments)
        {
            args = arguments;
            Text = "ArsaBul Atlas — Parsel, İmar ve Uydu";
            Width = 1440; Height = 960; MinimumSize = new Size(840, 650);
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(241, 245, 247);
            web.Dock = DockStyle.Fill; Controls.Add(web);
            try { Icon = new Icon(Path.Combine(Base, "ArsaBul.ico")); } catch { }
            Shown += async (s, e) =>
            {
                // Both switches skip WebView2 entirely and go straight to the server-and-browser
                // path.
                if (Array.IndexOf(args, "--browser") >= 0 || Array.IndexOf(args, "--server-test") >= 0)
                    await BrowserMode();
                else await Start();
            };
            // Cancels every outstanding group so pending network tasks stop, then kills the server
            // process if it is still running.
            FormClosing += (s, e) =>
            {
                closing = true;
                foreach (var source in groups.Values) source.Cancel();
                try { if (localServer != null && !localServer.HasExited) localServer.Kill(); } catch { }
            };
        }

        private async Task Start()
        {
            try
            {
                bool selfTest = Array.IndexOf(args, "--self-test") >= 0;
                // The self-test uses its own profile next to the executable, so test runs do not
                // share state with the user's profile.
                string userDataFolder = selfTest ? Path.Combine(Base, "TestSonuclari", "Profile") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ArsaBulAtlas", "WebView");
                if (selfTest)
                {
                    Directory.CreateDirectory(Path.Combine(Base, "TestSonuclari"));
                    File.WriteAllText(Path.Combine(Base, "TestSonuclari", "startup.txt"), "WebView başlatılıyor");
                }
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                Task initialization = web.EnsureCoreWebView2Async(environment);
                // Initialization is raced against a 20-second delay; if the delay wins, the throw
                // sends control to the catch below and so to BrowserMode.
                if (await Task.WhenAny(initialization, Task.Delay(20000)) != initialization)
                    throw new Exception("Görünüm başlatılamadı.");
                await initialization;
                CoreWebView2 core = web.CoreWebView2;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = Array.IndexOf(args, "--diagnostic") >= 0;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.SetVirtualHostNameToFolderMapping("app.arsabul.local", Path.Combine(Base, "UI"), CoreWebView2HostResourceAccessKind.DenyCors);
                // Any navigation that is not https on the virtual host is cancelled, including
                // relative or malformed URIs that fail to parse.
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    Uri uri;
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "app.arsabul.local")
                        e.Cancel = true;
                };
                // Marking the request handled without supplying a window means popups are simply
                // dropped.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                core.WebMessageReceived += Message;
                core.Navigate("https://app.arsabul.local/index.html");
                if (selfTest) await SelfTest();
            }
            catch (Exception ex)
            {
                if (Array.IndexOf(args, "--self-test") >= 0)
                {
                    Directory.CreateDirectory(Path.Combine(Base, "TestSonuclari"));
                    File.WriteAllText(Path.Combine(Base, "TestSonuclari", "error.txt"), ex.ToString());
                    Close();
                    return;
                }
                // Outside the self-test, any failure while starting WebView2 falls back to the
                // browser path.
                await BrowserMode();
            }
        }

        private async Task BrowserMode()
        {
            try
            {
                // The WebView control is disposed and removed before the status panel replaces it,
                // so the form from here on only keeps the connection open.
                web.Dispose();
                Controls.Clear();
                MinimumSize = new Size(500, 260); Width = 570; Height = 275;
                var shell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28), BackColor = Color.FromArgb(16, 47, 62) };
                Controls.Add(shell);
                var label = new Label { Dock = DockStyle.Top, Height = 95, ForeColor = Color.White, Font = new Font("Segoe UI", 11), Text = "ArsaBul Atlas tarayıcıda çalışıyor.\n\nBu pencere uygulamanın bağlantısını açık tutar. İşiniz bittiğinde kapatabilirsiniz." };
                shell.Controls.Add(label);
                var button = new Button { Dock = DockStyle.Bottom, Height = 44, Text = "ArsaBul ekranını aç", BackColor = Color.FromArgb(15, 179, 149), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                shell.Controls.Add(button);
                localServer = new Process();
                // The bundled runtime runs server.py isolated (-I) on fixed port 49171 with
                // --parent; output is redirected so its first line can be read below.
                localServer.StartInfo = new ProcessStartInfo(Path.Combine(Base, "Runtime", "python.exe"), "-I \"" + Path.Combine(Base, "Runtime", "server.py") + "\" 49171 --parent")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                    WorkingDirectory = Base
                };
                localServer.Start();
                // Only the first stdout line is used, as the server's URL; if the process exits
                // without output the result is null, TryCreate fails and the error is shown.
                string url = await localServer.StandardOutput.ReadLineAsync();
                Uri endpoint;
                if (!Uri.TryCreate(url, UriKind.Absolute, out endpoint) || endpoint.Host != "127.0.0.1")
                    throw new Exception("Yerel bağlantı başlatılamadı. Başka bir ArsaBul penceresi açıksa onu kullanın veya kapatıp tekrar deneyin.");
                // The button reopens the same URL, so the browser tab can be restored after it is
                // closed.
                button.Click += delegate { OpenBrowser(url); };
                // The server test records the URL and leaves the panel open without launching a
                // browser.
                if (Array.IndexOf(args, "--server-test") >= 0)
                {
                    Directory.CreateDirectory(Path.Combine(Base, "TestSonuclari"));
                    File.WriteAllText(Path.Combine(Base, "TestSonuclari", "browser-url.txt"), url);
                    return;
                }
                OpenBrowser(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ArsaBul Atlas", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        private static void OpenBrowser(string url)
        {
            // Mono's shell execute never falls through to xdg-open, so on Linux it is started itself.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns the group's existing token or creates one, so all requests sent with the same
        /// group share one cancellation.
        /// </summary>
        private CancellationToken Token(string group)
        {
            CancellationTokenSource source;
            if (!groups.TryGetValue(group, out source)) { source = new CancellationTokenSource(); groups[group] = source; }
            return source.Token;
        }
        /// <summary>
        /// Cancelling also removes the source, so the next request in that group gets a fresh,
        /// uncancelled token; an unknown group is ignored.
        /// </summary>
        private void Cancel(string group)
        {
            CancellationTokenSource source; if (groups.TryGetValue(group, out source)) { source.Cancel(); groups.Remove(group); }
        }
        /// <summary>
        /// Each page message is a JSON object with id, action, group and args, and it always
        /// produces exactly one reply carrying the same id, except when the source check returns
        /// early.
        /// </summary>
        private async void Message(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The id is held outside the try so error replies can still name the request; if
            // parsing fails before it is read, the reply carries an empty id.
            string id = "";
            try
            {
                // Messages from any document other than the app's index page are ignored without a
                // reply.
                if (e.Source != "https://app.arsabul.local/index.html") return;
                var message = serializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                id = Convert.ToString(message["id"]);
                string action = Convert.ToString(message["action"]);
                string group = Convert.ToString(message["group"]);
                // This local shadows the command-line args field; a missing key throws, and the
                // reply is then ok=false with status 0.
                var args = (Dictionary<string, object>)message["args"];
                object resultValue = null;
                if (action == "cancel") Cancel(group);
                else if (action == "municipal")
                {
                    var token = Token(group);
                    byte[] data = await Task.Run(() => ArsaBul.Network.Municipal(Convert.ToString(args["baseUrl"]), args["parcel"], token));
                    // Checked again after the task returns, so a request cancelled while the
                    // network call was finishing still answers as cancelled rather than with data.
                    token.ThrowIfCancellationRequested();
                    // Response bytes go back as base64 with a fixed status of 200; failures arrive
                    // instead as exceptions handled below.
                    resultValue = new { status = 200, data = Convert.ToBase64String(data) };
                }
                else if (action == "http")
                {
                    string url = Convert.ToString(args["url"]);
                    string method = args.ContainsKey("method") ? Convert.ToString(args["method"]) : "GET";
                    string body = args.ContainsKey("body") ? Convert.ToString(args["body"]) : null;
                    var token = Token(group);
                    byte[] data = await Task.Run(() => ArsaBul.Network.Request(url, method, body, token));
                    token.ThrowIfCancellationRequested();
                    resultValue = new { status = 200, data = Convert.ToBase64String(data) };
                }
                else if (action == "open")
                {
                    string url = Convert.ToString(args["url"]);
                    Uri checkedUri;
                    // Rejects the URL if it is not absolute, if it carries user info, if its host
                    // is neither in the fixed list nor ends in ".bel.tr", or if it is not https
                    // unless it equals the single listed http URL exactly.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out checkedUri) || ((checkedUri.Scheme != "https" && url != "http://gulnarkoruevleri.com/a-tipi-villalar.php" ||
                        (checkedUri.Host != "gulnarkoruevleri.com" && checkedUri.Host != "www.grupaura.com.tr" && checkedUri.Host != "atlantismimarlik.com" && checkedUri.Host != "tr.pinterest.com" && checkedUri.Host != "www.google.com" && checkedUri.Host != "www.archdaily.com" && checkedUri.Host != "sono.si" && checkedUri.Host != "www.toki.gov.tr" && checkedUri.Host != "emlakkonut.com.tr" && checkedUri.Host != "atelier-st.de" && checkedUri.Host != "webtapu.tkgm.gov.tr" && checkedUri.Host != "parselsorgu.tkgm.gov.tr" && checkedUri.Host != "eplan.csb.gov.tr" && checkedUri.Host != "webgis.kadikoy.bel.tr" && checkedUri.Host != "ekent.altinordu.bel.tr" && checkedUri.Host != "keos.besiktas.bel.tr" && checkedUri.Host != "webgis.izmit.bel.tr" && checkedUri.Host != "cbs.beylikduzu.istanbul" && checkedUri.Host != "sehirplanlama.ibb.istanbul" && checkedUri.Host != "www.bahcelievler.istanbul" && checkedUri.Host != "www.kagithane.istanbul" && checkedUri.Host != "zeytinburnu.istanbul" && checkedUri.Host != "www.turkiye.gov.tr" && !checkedUri.Host.EndsWith(".bel.tr", StringComparison.Ordinal))) || !String.IsNullOrEmpty(checkedUri.UserInfo)))
                        throw new Exception("Desteklenmeyen bağlantı.");
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (action == "export")
                {
                    // GetFileName strips any directory the page sent, so only a bare name reaches
                    // the dialog.
                    string name = Path.GetFileName(Convert.ToString(args["filename"]));
                    byte[] content = Convert.FromBase64String(Convert.ToString(args["base64"]));
                    if (content.Length > 22000000) throw new Exception("Dosya çok büyük.");
                    // The filter is built from the name's extension; for "plan.dxf" it becomes
                    // "Dosya (*.dxf)|*.dxf".
                    using (var dialog = new SaveFileDialog { FileName = name, Filter = "Dosya (*" + Path.GetExtension(name) + ")|*" + Path.GetExtension(name), AddExtension = true, OverwritePrompt = true })
                    {
                        // A dismissed dialog is not an error: the page gets ok=true with
                        // canceled=true.
                        if (dialog.ShowDialog(this) == DialogResult.OK) { File.WriteAllBytes(dialog.FileName, content); resultValue = new { canceled = false }; }
                        else resultValue = new { canceled = true };
                    }
                }
                else if (action == "legacy")
                {
                    // Reads the workspace.json from the older ArsaBul folder; if it is missing or
                    // larger than 4,000,000 bytes, the reply value stays null.
                    string oldPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ArsaBul", "workspace.json");
                    if (File.Exists(oldPath) && new FileInfo(oldPath).Length <= 4000000) resultValue = serializer.DeserializeObject(File.ReadAllText(oldPath));
                }
                else throw new Exception("Bilinmeyen işlem.");
                Reply(new { id = id, ok = true, value = resultValue });
            }
            catch (OperationCanceledException)
            {
                // Status 0 plus this message lets the page tell a cancellation apart from a
                // service error, which carries its own status.
                Reply(new { id = id, ok = false, message = "İşlem iptal edildi.", status = 0 });
            }
            catch (ArsaBul.ServiceException ex)
            {
                Reply(new { id = id, ok = false, message = ex.Message, status = ex.Status });
            }
            catch (Exception ex)
            {
                Reply(new { id = id, ok = false, message = ex.Message, status = 0 });
            }
        }
        private void Reply(object obj)
        {
            // Replies are dropped while closing or when no WebView2 core exists, as after
            // BrowserMode has disposed the control.
            if (!closing && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(obj));
        }
        /// <summary>
        /// Drives the UI through one coordinate search and the drawing view, writing results to
        /// TestSonuclari and closing the form when done.
        /// </summary>
        private async Task SelfTest()
        {
            string folder = Path.Combine(Base, "TestSonuclari"); Directory.CreateDirectory(folder);
            // A fixed 5-second wait gives the page time to load before its form elements are used.
            await Task.Delay(5000);
            await web.CoreWebView2.ExecuteScriptAsync("document.getElementById('latitude').value='40.983885';document.getElementById('longitude').value='37.876375';document.getElementById('coordinate-form').dispatchEvent(new Event('submit',{cancelable:true}));");
            string diagnostics = "";
            for (int i = 0; i < 60; i++)
            {
                await Task.Delay(1000);
                // ExecuteScriptAsync returns JSON text, so the result is the string "null" until
                // the page defines window.__diagnostics.
                diagnostics = await web.CoreWebView2.ExecuteScriptAsync("window.__diagnostics?window.__diagnostics():null");
                // Polls once a second for up to 60 seconds until the diagnostics report a nonzero
                // tile count and no loading text; diagnostics.json is written only if that
                // happens, but the screenshots below are taken either way.
                if (diagnostics.Contains("\"tiles\":") && !diagnostics.Contains("\"tiles\":0") && !diagnostics.Contains("alınıyor"))
                {
                    File.WriteAllText(Path.Combine(folder, "diagnostics.json"), diagnostics, System.Text.Encoding.UTF8);
                    break;
                }
            }
            using (var stream = File.Create(Path.Combine(folder, "Windows_Uydu.png"))) await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            await web.CoreWebView2.ExecuteScriptAsync("document.getElementById('open-drawing').click()");
            // One second lets the drawing view render before the second capture.
            await Task.Delay(1000);
            using (var stream = File.Create(Path.Combine(folder, "Windows_Cizim.png"))) await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            File.WriteAllText(Path.Combine(folder, "complete.txt"), "Tamamlandı");
            Close();
        }
    }
}

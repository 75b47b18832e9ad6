/*
 * Hosts the configured server's web client in a WebView2 control and limits navigation to that
 * server's host and the allowed hosts. On load it creates a WebView2 environment with its own
 * profile folder and wires the handlers. It then either opens the server URL and schedules a
 * silent update check, or shows a local setup page. _isSetupMode is the shared switch: while the
 * setup page is shown it lifts the navigation filter and the connection-error prompt, and only
 * then is a saveConfig message applied. Pages talk to the form through JSON web messages, and
 * keyboard shortcuts give reload, setup, update check and full screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ProxTS.Workstation {
    public class MainForm : Form {
        private WebView2 _webView;
        private AppConfig _config;
        /// <summary>
        /// The three _prev fields are captured on entering full screen and restored on leaving it.
        /// </summary>
        private bool _isFullScreen = false;
        private FormWindowState _prevWindowState;
        private FormBorderStyle _prevBorderStyle;
        private Rectangle _prevBounds;
        /// <summary>
        /// Set by LoadSetupPage; cleared when start-up opens an http server URL or when a
        /// saveConfig message carrying a serverUrl is handled.
        /// </summary>
        private bool _isSetupMode = false;

        public MainForm() {
            // Loaded in the constructor so the title is set before the window shows; Load never
            // throws, so a missing file just gives defaults.
            _config = AppConfig.Load();
            this.Text = string.IsNullOrEmpty(_config.CustomTitle) ? "ProxTS Workstation" : _config.CustomTitle;
            this.Size = new Size(1366, 850);
            this.MinimumSize = new Size(900, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            
            InitializeComponents();
        }

        private void InitializeComponents() {
            _webView = new WebView2 {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(15, 23, 42)
            };
            this.Controls.Add(_webView);
        }

        /// <summary>
        /// Initialization starts here, after the form's handle exists. Exceptions inside
        /// InitializeWebViewAsync are caught there, which matters because an async void method has
        /// no caller to receive them.
        /// </summary>
        protected override async void OnLoad(EventArgs e) {
            base.OnLoad(e);
            await InitializeWebViewAsync();
        }

        private async Task InitializeWebViewAsync() {
            try {
                string userDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ProxTS-Workstation",
                    "WebView2Profile"
                );

                // The profile folder under local application data keeps cookies and cache between
                // runs, apart from the executable's folder.
                var options = new CoreWebView2EnvironmentOptions("--enable-gpu-rasterization --disable-features=CalculateNativeWinOcclusion");
                // A null browser folder means the installed WebView2 runtime is used.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataDir, options);
                await _webView.EnsureCoreWebView2Async(env);

                // Handlers are attached before the first navigation, so the filter already sees
                // it.
                ConfigureWebView();

                if (!string.IsNullOrEmpty(_config.ServerUrl) && _config.ServerUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                    _isSetupMode = false;
                    _webView.CoreWebView2.Navigate(_config.ServerUrl);
                    
                    // The continuation runs on a thread-pool thread, so Invoke marshals back to
                    // the UI thread, because the check shows dialogs owned by this form. If the
                    // form is already gone, Invoke throws and the error is swallowed.
                    Task.Delay(2500).ContinueWith(_ => {
                        try {
                            this.Invoke(new Action(() => {
                                _ = AutoUpdater.CheckForUpdatesAsync(this, _config.ServerUrl, true);
                            }));
                        } catch {}
                    });
                } else {
                    LoadSetupPage();
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "No se pudo inicializar Microsoft WebView2:\n\n" + ex.Message + "\n\nAsegúrate de tener instalado el WebView2 Runtime.", "Error de Inicialización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ConfigureWebView() {
            var core = _webView.CoreWebView2;
            _webView.DefaultBackgroundColor = Color.FromArgb(15, 23, 42);

            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;

            core.Settings.UserAgent += " ProxTS-Workstation";

            // Certificate errors are answered with Cancel, so a page with a bad certificate does
            // not load.
            core.ServerCertificateErrorDetected += (s, e) => {
                e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            };

            core.NavigationStarting += Core_NavigationStarting;
            core.NewWindowRequested += Core_NewWindowRequested;
            core.NavigationCompleted += Core_NavigationCompleted;
            core.WebMessageReceived += Core_WebMessageReceived;

            // KeyPreview lets the form see keys first. The same handler is also attached to the
            // WebView2 control so that shortcuts work while the page has focus.
            this.KeyPreview = true;
            this.KeyDown += HandleGlobalKeyDown;
            _webView.KeyDown += HandleGlobalKeyDown;
        }

        /// <summary>
        /// Each shortcut sets Handled and SuppressKeyPress so the key goes no further: F11 toggles
        /// full screen, F5 or Ctrl+R reloads, F2 or Ctrl+Shift+S opens setup, and F9 or
        /// Ctrl+Shift+U runs a non-silent update check.
        /// </summary>
        private void HandleGlobalKeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.F11) {
                ToggleFullScreen();
                e.Handled = true;
                e.SuppressKeyPress = true;
            } else if (e.KeyCode == Keys.F5 || (e.KeyCode == Keys.R && e.Control)) {
                // Guards against a press that arrives before WebView2 initialization has finished.
                if (_webView.CoreWebView2 != null) {
                    _webView.CoreWebView2.Reload();
                }
                e.Handled = true;
                e.SuppressKeyPress = true;
            } else if (e.KeyCode == Keys.F2 || (e.KeyCode == Keys.S && e.Control && e.Shift)) {
                LoadSetupPage();
                e.Handled = true;
                e.SuppressKeyPress = true;
            } else if (e.KeyCode == Keys.F9 || (e.KeyCode == Keys.U && e.Control && e.Shift)) {
                _ = AutoUpdater.CheckForUpdatesAsync(this, _config.ServerUrl, false);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// In setup mode every navigation passes, including the setup page itself, which
        /// NavigateToString loads. Empty URIs also pass.
        /// </summary>
        private void Core_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            if (_isSetupMode) return; // Permitir entrar a la configuración
            
            if (string.IsNullOrEmpty(e.Uri)) return;

            if (!IsUrlAllowed(e.Uri)) {
                e.Cancel = true;
                MessageBox.Show(this, "Enlace externo bloqueado por política corporativa.\n\nDestino: " + e.Uri, "Acceso Restringido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// No new window ever opens: an allowed target loads in this view, and anything else only
        /// raises a warning. Unlike NavigationStarting, this handler ignores setup mode.
        /// </summary>
        private void Core_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = true;
            if (IsUrlAllowed(e.Uri)) {
                _webView.CoreWebView2.Navigate(e.Uri);
            } else {
                MessageBox.Show(this, "Enlace externo bloqueado por política corporativa.\n\nDestino: " + e.Uri, "Acceso Restringido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Core_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            // Cancelled navigations and failures during setup produce no prompt.
            if (!e.IsSuccess && !_isSetupMode && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) {
                var result = MessageBox.Show(
                    this,
                    "No se pudo conectar al servidor ProxTS (" + e.WebErrorStatus.ToString() + ").\n\n¿Deseas abrir la pantalla de configuración?",
                    "Fallo de Conexión",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );
                if (result == DialogResult.Yes) {
                    LoadSetupPage();
                }
            }
        }

        /// <summary>
        /// Messages are told apart by substring tests on the raw JSON, in this order, so a message
        /// containing "getConfig" is treated as getConfig whatever else it holds. The configResult
        /// reply embeds ToJson output as a nested object.
        /// </summary>
        private void Core_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            try {
                string json = e.WebMessageAsJson;
                if (string.IsNullOrEmpty(json)) return;

                if (json.Contains("\"getConfig\"")) {
                    string resp = $"{{\"type\":\"configResult\",\"data\":{_config.ToJson()}}}";
                    _webView.CoreWebView2.PostWebMessageAsJson(resp);
                } 
                else if (json.Contains("\"saveConfig\"") && _isSetupMode) {
                    var m = Regex.Match(json, "\"serverUrl\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    // Without a serverUrl field nothing is saved and no saveResult is sent.
                    if (m.Success) {
                        string rawUrl = Regex.Unescape(m.Groups[1].Value).Trim();
                        _config.ServerUrl = rawUrl;
                        
                        var allowedSet = new HashSet<string>(_config.AllowedHosts, StringComparer.OrdinalIgnoreCase);
                        try {
                            allowedSet.Add(new Uri(rawUrl).Host);
                        } catch {}

                        var hostsMatch = Regex.Match(json, "\"allowedHosts\"\\s*:\\s*\\[([^\\]]*)\\]");
                        if (hostsMatch.Success) {
                            var matches = Regex.Matches(hostsMatch.Groups[1].Value, "\"((?:[^\"\\\\]|\\\\.)*)\"");
                            foreach (Match match in matches) {
                                string host = Regex.Unescape(match.Groups[1].Value).Trim();
                                if (!string.IsNullOrEmpty(host)) {
                                    allowedSet.Add(host);
                                }
                            }
                        }
                        _config.AllowedHosts = new List<string>(allowedSet);
                        
                        // Setup mode is cleared even if saving failed, and the in-memory config
                        // already holds the new values, so the filter governs the next page.
                        bool saved = _config.Save();
                        _isSetupMode = false;

                        _webView.CoreWebView2.PostWebMessageAsJson("{\"type\":\"saveResult\",\"data\":{\"success\":" + (saved ? "true" : "false") + "}}");
                        
                        // The 300 ms delay gives the page time to receive saveResult before it is
                        // replaced by the server page.
                        Task.Delay(300).ContinueWith(_ => {
                            this.Invoke(new Action(() => {
                                _webView.CoreWebView2.Navigate(_config.ServerUrl);
                            }));
                        });
                    }
                }
                else if (json.Contains("\"openSetup\"")) {
                    LoadSetupPage();
                }
                else if (json.Contains("\"checkUpdate\"")) {
                    _ = AutoUpdater.CheckForUpdatesAsync(this, _config.ServerUrl, false);
                }
            } catch (Exception ex) {
                Console.WriteLine("Error en WebMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// The data:, about: and file: schemes pass with no host check. Hosts compare in lower
        /// case: the server host must match exactly, while each allowed entry matches itself or any
        /// subdomain. With an entry of "example.com", "app.example.com" passes but "badexample.com"
        /// does not, because of the leading dot. Any parse failure denies the URL.
        /// </summary>
        private bool IsUrlAllowed(string rawUrl) {
            try {
                if (string.IsNullOrEmpty(rawUrl)) return false;
                if (rawUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("about:", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }

                Uri uri = new Uri(rawUrl);
                string host = uri.Host.ToLowerInvariant();

                if (!string.IsNullOrEmpty(_config.ServerUrl)) {
                    try {
                        Uri srv = new Uri(_config.ServerUrl);
                        if (host == srv.Host.ToLowerInvariant()) return true;
                    } catch {}
                }

                foreach (var allowed in _config.AllowedHosts) {
                    string al = allowed.Trim().ToLowerInvariant();
                    if (host == al || host.EndsWith("." + al)) {
                        return true;
                    }
                }

                return false;
            } catch {
                return false;
            }
        }

        public void LoadSetupPage() {
            // Set before navigating so the navigation filter lets the page load.
            _isSetupMode = true;
            try {
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                // Search order: Resources\setup.html beside the executable, then setup.html beside
                // it, then the embedded resource, then a minimal inline page.
                string resPath = Path.Combine(exeDir, "Resources", "setup.html");
                
                if (!File.Exists(resPath)) {
                    resPath = Path.Combine(exeDir, "setup.html");
                }

                if (File.Exists(resPath)) {
                    string html = File.ReadAllText(resPath, Encoding.UTF8);
                    _webView.CoreWebView2.NavigateToString(html);
                } else {
                    var assembly = Assembly.GetExecutingAssembly();
                    string resourceName = "ProxTS.Workstation.Resources.setup.html";
                    
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName)) {
                        if (stream != null) {
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                                string html = reader.ReadToEnd();
                                _webView.CoreWebView2.NavigateToString(html);
                            }
                        } else {
                            _webView.CoreWebView2.NavigateToString("<html><body style='background:#0f172a;color:#fff;'><h2>ProxTS Workstation</h2><p>No se encontro setup.html</p></body></html>");
                        }
                    }
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "Error al cargar configuración: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// To enter full screen, the form goes borderless and is set to Normal before taking the
        /// bounds of its current screen, since a maximized window would not take the new bounds. To
        /// leave, it restores border and bounds first and then the saved window state.
        /// </summary>
        private void ToggleFullScreen() {
            if (!_isFullScreen) {
                _prevWindowState = this.WindowState;
                _prevBorderStyle = this.FormBorderStyle;
                _prevBounds = this.Bounds;

                this.FormBorderStyle = FormBorderStyle.None;
                this.WindowState = FormWindowState.Normal;
                this.Bounds = Screen.FromControl(this).Bounds;
                _isFullScreen = true;
            } else {
                this.FormBorderStyle = _prevBorderStyle;
                this.Bounds = _prevBounds;
                this.WindowState = _prevWindowState;
                _isFullScreen = false;
            }
        }
    }
}

// Stand-in for Microsoft Edge WebView2 (its runtime and its .NET wrapper), whose runtime exists only on Windows.
// It has no renderer: it loads addresses over HTTP(S) for real and raises WebView2's events on the UI thread.
// Its page side is text: it prints on standard output each address it loads with the result, the <title> of
// each document given as a string and each message the program posts to the page; it reads standard input as
// what the page does: a JSON line is a message the page posts, "go URL" follows a link, "open URL" asks for a
// new window. The page-side calls are public, so tests use them too.
using System;
using System.Drawing;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }

    public enum CoreWebView2WebErrorStatus {
        Unknown = 0, CertificateIsInvalid = 5, Timeout = 7, ConnectionAborted = 9, ConnectionReset = 10,
        CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14
    }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) {
            AdditionalBrowserArguments = additionalBrowserArguments ?? "";
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment {
        internal bool IgnoreCertificateErrors;

        /// <summary>
        /// Both folders are ignored, and of the options only the --ignore-certificate-errors
        /// argument is read. WebView2 starts its browser runtime here with them.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            return Task.FromResult(new CoreWebView2Environment { IgnoreCertificateErrors = options != null && options.AdditionalBrowserArguments.Contains("--ignore-certificate-errors") });
        }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        /// <summary>
        /// A fixed user agent string. In WebView2 the default comes from the browser runtime.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in";
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2 {
        private static CoreWebView2 _current;
        private readonly Control _host;
        private readonly bool _ignoreCertificateErrors;
        private string _address = "about:blank";
        private string _document;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(Control host, CoreWebView2Environment environment) {
            _host = host;
            _ignoreCertificateErrors = environment != null && environment.IgnoreCertificateErrors;
            if (Interlocked.Exchange(ref _current, this) == null) {
                new Thread(ReadPageSide) { IsBackground = true }.Start();
            }
        }

        public void Navigate(string uri) {
            if (!Start(uri)) return;
            _address = uri;
            _document = null;
            Task.Run(() => Fetch(uri));
        }

        public void NavigateToString(string htmlContent) {
            // There is no size check here. WebView2 rejects content larger than 2 MB.
            if (!Start("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)))) return;
            _document = htmlContent;
            var title = Regex.Match(htmlContent, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Console.WriteLine("titulo: " + title.Groups[1].Value.Trim());
            _host.BeginInvoke(new Action(() => Complete(true, CoreWebView2WebErrorStatus.Unknown)));
        }

        public void Reload() {
            if (_document != null) NavigateToString(_document);
            else Navigate(_address);
        }

        public void PostWebMessageAsJson(string webMessageAsJson) {
            Console.WriteLine("mensaje: " + webMessageAsJson);
        }

        // Page side: what the page does.
        public void PostWebMessageFromPage(string json) {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });
        }

        public void FollowLink(string uri) {
            Navigate(uri);
        }

        public void OpenWindow(string uri) {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }

        private bool Start(string uri) {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) {
                Console.WriteLine("carga: " + uri + " -> " + CoreWebView2WebErrorStatus.OperationCanceled);
                _host.BeginInvoke(new Action(() => Complete(false, CoreWebView2WebErrorStatus.OperationCanceled)));
            }
            return !e.Cancel;
        }

        private void Fetch(string uri) {
            string result;
            bool ok = false;
            var status = CoreWebView2WebErrorStatus.Unknown;
            try {
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.UserAgent = Settings.UserAgent;
                req.Timeout = 10000;
                req.ServerCertificateValidationCallback = (s, cert, chain, errors) => errors == SslPolicyErrors.None || _ignoreCertificateErrors || (bool)_host.Invoke(new Func<bool>(() => {
                    var e = new CoreWebView2ServerCertificateErrorDetectedEventArgs();
                    ServerCertificateErrorDetected?.Invoke(this, e);
                    return e.Action == CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                }));
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    result = (int)resp.StatusCode + " " + resp.StatusDescription;
                }
                ok = true;
            } catch (WebException ex) when (ex.Response is HttpWebResponse resp) {
                result = (int)resp.StatusCode + " " + resp.StatusDescription;
                ok = true;
            } catch (WebException ex) {
                switch (ex.Status) {
                    case WebExceptionStatus.ConnectFailure: status = CoreWebView2WebErrorStatus.CannotConnect; break;
                    case WebExceptionStatus.NameResolutionFailure: status = CoreWebView2WebErrorStatus.HostNameNotResolved; break;
                    case WebExceptionStatus.Timeout: status = CoreWebView2WebErrorStatus.Timeout; break;
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure: status = CoreWebView2WebErrorStatus.CertificateIsInvalid; break;
                    case WebExceptionStatus.ConnectionClosed: status = CoreWebView2WebErrorStatus.ConnectionReset; break;
                    case WebExceptionStatus.RequestCanceled: status = CoreWebView2WebErrorStatus.ConnectionAborted; break;
                }
                result = status.ToString();
            } catch (Exception ex) {
                result = ex.Message;
            }
            Console.WriteLine("carga: " + uri + " -> " + result);
            _host.BeginInvoke(new Action(() => Complete(ok, status)));
        }

        private void Complete(bool isSuccess, CoreWebView2WebErrorStatus status) {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = isSuccess, WebErrorStatus = status });
        }

        private static void ReadPageSide() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                string text = line.Trim();
                var view = _current;
                Action act = text.StartsWith("go ") ? () => view.FollowLink(text.Substring(3).Trim())
                    : text.StartsWith("open ") ? () => view.OpenWindow(text.Substring(5).Trim())
                    : text.StartsWith("{") ? () => view.PostWebMessageFromPage(text)
                    : (Action)null;
                try {
                    if (act != null) view._host.BeginInvoke(act);
                } catch (InvalidOperationException) {}
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; }
        }

        // The browser keeps the keyboard focus; under Mono a message box leaves the view without it.
        protected override void OnEnabledChanged(EventArgs e) {
            base.OnEnabledChanged(e);
            if (Enabled) Focus();
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            // The view is created at once and the task returned is already finished. In WebView2
            // this task completes later, after the runtime starts, and CoreWebView2 stays null
            // until then.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }
    }
}

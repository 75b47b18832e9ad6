using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace ProxTS.Workstation.Tests {
    public class MainFormTests {
        private const string SetupTitle = "titulo: Configuración de ProxTS Workstation";

        [Fact]
        public void StartTakesCustomTitleAndLoadsServer() {
            using (var app = new App("{\"serverUrl\": \"SERVER\", \"customTitle\": \"Caja 3\"}")) {
                Assert.Equal("Caja 3", app.Form.Text);
                // The server records each request path, so one request for "/" means the
                // configured server was loaded once.
                App.Until(() => app.Count("/") == 1);
            }
        }

        [Fact]
        public void FirstStartShowsSetupPageAndAnswersGetConfig() {
            // With no configuration file there is no server address, so the program opens on the
            // setup page.
            using (var app = new App(null)) {
                App.Until(() => app.Output.Contains(SetupTitle));
                app.Page(v => v.PostWebMessageFromPage("{\"type\":\"getConfig\"}"));
                App.Until(() => app.Output.Contains("mensaje: {\"type\":\"configResult\",\"data\":{"));
                Assert.Contains("\"serverUrl\": \"\"", app.Output);
            }
        }

        [Fact]
        public void SaveFromSetupPageWritesConfigAndLoadsServer() {
            using (var app = new App(null)) {
                App.Until(() => app.Output.Contains(SetupTitle));
                app.Page(v => v.PostWebMessageFromPage("{\"type\":\"saveConfig\",\"serverUrl\":\"" + app.ServerUrl + "\",\"allowedHosts\":[\"intranet.example\"]}"));
                App.Until(() => app.Count("/") == 1);
                Assert.Contains("mensaje: {\"type\":\"saveResult\",\"data\":{\"success\":true}}", app.Output);
                var saved = AppConfig.ParseJson(File.ReadAllText(AppConfig.GetConfigFilePath()));
                Assert.Equal(app.ServerUrl, saved.ServerUrl);
                // The server's own host is added next to the one given. The list is sorted so the
                // order the program saves in does not matter.
                Assert.Equal(new[] { "127.0.0.1", "intranet.example" }, saved.AllowedHosts.OrderBy(h => h));
                // The server's page is not the setup page: it can't change the configuration.
                app.Page(v => v.PostWebMessageFromPage("{\"type\":\"saveConfig\",\"serverUrl\":\"http://otro.example/\"}"));
                // Page queues on the UI thread in order, so once this getConfig is answered the
                // saveConfig before it has been handled.
                app.Page(v => v.PostWebMessageFromPage("{\"type\":\"getConfig\"}"));
                App.Until(() => app.Output.Contains("configResult"));
                Assert.Equal(app.ServerUrl, AppConfig.ParseJson(File.ReadAllText(AppConfig.GetConfigFilePath())).ServerUrl);
            }
        }

        [Fact]
        public void LinkPolicyBlocksOtherHostsAndLoadsAllowedOnes() {
            var proxy = WebRequest.DefaultWebProxy;
            using (var app = new App("{\"serverUrl\": \"SERVER\", \"allowedHosts\": [\"allowed.example\"]}")) {
                App.Until(() => app.Count("/") == 1);
                WebRequest.DefaultWebProxy = new WebProxy(app.ServerUrl); // the test's server stands for every host
                try {
                    app.Page(v => v.FollowLink("http://other.example/"));
                    Assert.Contains("Enlace externo bloqueado", app.Answer(DialogResult.OK));
                    // A subdomain of an allowed host is loaded too.
                    app.Page(v => v.FollowLink("http://app.allowed.example/"));
                    App.Until(() => app.Count("http://app.allowed.example/") == 1);
                    app.Page(v => v.OpenWindow("http://allowed.example/nueva"));
                    App.Until(() => app.Count("http://allowed.example/nueva") == 1);
                    app.Page(v => v.OpenWindow("http://other.example/nueva"));
                    Assert.Contains("Enlace externo bloqueado", app.Answer(DialogResult.OK));
                    Assert.DoesNotContain(app.Requests, r => r.Contains("other.example"));
                } finally {
                    // The default proxy is shared by the whole process, so it is put back for the
                    // tests that follow.
                    WebRequest.DefaultWebProxy = proxy;
                }
            }
        }

        [Fact]
        public void UnreachableServerOffersSetupPage() {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            // The port is released at once, so nothing listens on it and the connection is
            // refused.
            free.Stop();
            using (var app = new App("{\"serverUrl\": \"http://127.0.0.1:" + port + "/\"}")) {
                Assert.Contains("No se pudo conectar al servidor ProxTS (CannotConnect)", app.Answer(DialogResult.Yes));
                App.Until(() => app.Output.Contains(SetupTitle));
            }
        }

        [Fact]
        public void ServerWithInvalidCertificateIsRefused() {
            using (var app = new App("{\"serverUrl\": \"SERVER\"}", tls: true)) {
                // A self-signed certificate fails the check. No declines the setup page the box
                // offers.
                Assert.Contains("No se pudo conectar al servidor ProxTS (CertificateIsInvalid)", app.Answer(DialogResult.No));
                app.UpdateJson = "{\"version\": \"2.0\", \"download_url\": \"/update.zip\"}";
                app.Key("F9");
                Assert.Contains("No se pudo conectar con el servidor de actualizaciones", app.Answer(DialogResult.OK));
                // The TLS handshake fails before the request line is read, so Serve records
                // nothing, not even the update check.
                Assert.Empty(app.Requests);
            }
        }

        [Fact]
        public void KeysToggleFullScreenReloadAndOpenSetup() {
            using (var app = new App("{\"serverUrl\": \"SERVER\"}")) {
                App.Until(() => app.Count("/") == 1);
                Rectangle bounds = app.Form.Bounds;
                app.Key("F11");
                App.Until(() => app.Form.FormBorderStyle == FormBorderStyle.None && app.Form.Bounds == Screen.PrimaryScreen.Bounds);
                app.Key("F11");
                App.Until(() => app.Form.FormBorderStyle == FormBorderStyle.Sizable && app.Form.Bounds == bounds);
                app.Key("F5");
                App.Until(() => app.Count("/") == 2);
                app.Key("ctrl+r");
                App.Until(() => app.Count("/") == 3);
                app.Key("F2");
                // The output accumulates, so the number of matches counts the times the setup page
                // was shown.
                App.Until(() => Regex.Matches(app.Output, SetupTitle).Count == 1);
                app.Key("ctrl+shift+s");
                App.Until(() => Regex.Matches(app.Output, SetupTitle).Count == 2);
            }
        }

        [Fact]
        public void OpenSetupMessageShowsSetupPage() {
            using (var app = new App("{\"serverUrl\": \"SERVER\"}")) {
                App.Until(() => app.Count("/") == 1);
                // Unlike saveConfig, openSetup is accepted from the server's page.
                app.Page(v => v.PostWebMessageFromPage("{\"type\":\"openSetup\"}"));
                App.Until(() => app.Output.Contains(SetupTitle));
            }
        }
    }
}

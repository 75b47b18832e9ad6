using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProxTS.Workstation.Tests {
    // Runs a real MainForm in a message loop of its own, with a configuration file written
    // where AppConfig looks, a web server of the test's own on 127.0.0.1 and the WebView2 stand-in's page side.
    public sealed class App : IDisposable {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _syncOut;
        private readonly TextWriter _prevOut = Console.Out;
        // One UI thread and one message loop for all the tests: WinForms under Mono hands every await continuation
        // to the thread of its first control, and a message loop that ends there does not always end cleanly.
        private static readonly Control Loop = StartLoop();
        // A certificate that no one vouches for, made with openssl, for a server on https.
        private static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(() => {
            string pfx = Path.Combine(Path.GetTempPath(), "proxts-test.pfx");
            Process.Start("sh", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout " + pfx + ".key -out " + pfx + ".crt 2>/dev/null"
                + " && openssl pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey " + pfx + ".key -in " + pfx + ".crt -out " + pfx + "\"").WaitForExit();
            return new X509Certificate2(pfx, "");
        });
        private readonly bool _tls;
        private volatile MainForm _form;
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly string ServerUrl;
        public volatile string UpdateJson;
        public volatile byte[] Zip;

        private static Control StartLoop() {
            Control loop = null;
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() => {
                loop = new Control();
                loop.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            return loop;
        }

        // Without `show`, only the configuration and the server: the test starts the program itself.
        public App(string configJson, bool show = true, bool tls = false) {
            _tls = tls;
            _listener.Start();
            ServerUrl = (tls ? "https" : "http") + "://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
            new Thread(Serve) { IsBackground = true }.Start();
            File.Delete(AppConfig.GetConfigFilePath());
            if (configJson != null) File.WriteAllText(AppConfig.GetConfigFilePath(), configJson.Replace("SERVER", ServerUrl));
            _syncOut = TextWriter.Synchronized(_out);
            Console.SetOut(_syncOut);
            if (!show) return;
            Loop.Invoke(new Action(() => {
                _form = new MainForm();
                _form.Show();
            }));
            Until(() => _form != null && _form.IsHandleCreated && View != null);
        }

        public MainForm Form => _form;
        public CoreWebView2 View => ((WebView2)_form.Controls[0]).CoreWebView2;

        public string Output {
            get { lock (_syncOut) return _out.ToString(); }
        }

        public void Ui(Action action) {
            _form.Invoke(action);
        }

        // What the page does, queued on the UI thread as the stand-in's page side does.
        public void Page(Action<CoreWebView2> action) {
            _form.BeginInvoke(new Action(() => action(View)));
        }

        // Presses keys at the window through the X server, named as xdotool names them: "F11", "ctrl+shift+s".
        public void Key(string keys) {
            IntPtr handle = IntPtr.Zero;
            Ui(() => handle = _form.Handle);
            Process.Start("xdotool", "windowfocus --sync " + handle + " key " + keys).WaitForExit();
        }

        public int Count(string path) {
            return Requests.Count(r => r == path);
        }

        public static void Until(Func<bool> condition, [CallerLineNumber] int line = 0) {
            for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50)) {
                try {
                    if (condition()) return;
                } catch (InvalidOperationException) {}
            }
            throw new TimeoutException("condición no cumplida en la línea " + line);
        }

        public Form Dialog() {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _form);
        }

        // Waits for a message box, presses the button that gives `answer` and returns its caption and text.
        public string Answer(DialogResult answer) {
            Form box = null;
            Until(() => (box = Dialog()) != null);
            string text = box.Text + "\n" + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
            Button button = box.Controls.OfType<Button>().Single(b => b.Text == answer.ToString());
            box.Invoke(new Action(button.PerformClick));
            Until(() => Dialog() != box);
            return text;
        }

        private void Serve() {
            while (true) {
                TcpClient client;
                try {
                    client = _listener.AcceptTcpClient();
                } catch (SocketException) {
                    return;
                }
                try {
                    Stream stream = client.GetStream();
                    if (_tls) {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(Certificate.Value);
                        stream = ssl;
                    }
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string path = reader.ReadLine().Split(' ')[1];
                    while (!string.IsNullOrEmpty(reader.ReadLine())) {}
                    byte[] body = path.EndsWith("/api/updates/workstation") ? (UpdateJson == null ? null : Encoding.UTF8.GetBytes(UpdateJson))
                        : path.EndsWith(".zip") ? Zip
                        : Encoding.UTF8.GetBytes("<html><head><title>ProxTS</title></head></html>");
                    byte[] head = Encoding.ASCII.GetBytes((body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Length: " + (body?.Length ?? 0) + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    if (body != null) stream.Write(body, 0, body.Length);
                    Requests.Enqueue(path);
                } catch (Exception) {
                } finally {
                    client.Close();
                }
            }
        }

        public void Dispose() {
            if (_form != null) {
                Ui(() => Application.OpenForms.Cast<Form>().Reverse().ToList().ForEach(f => f.Close()));
                Until(() => _form.IsDisposed);
            }
            _listener.Stop();
            File.Delete(AppConfig.GetConfigFilePath());
            Console.SetOut(_prevOut);
        }
    }
}

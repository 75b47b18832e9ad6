/*
 * Tests the update check. The first test starts the built program as a process of its own, with a
 * fake cmd.exe that records the script it receives. It asks for a check through standard input,
 * presses Return on the offer, then inspects the script, the extracted files and the download. The
 * second test runs the window in process and walks through the answers a server can give: no
 * address, the same version, a mandatory update that cannot be downloaded, no package, and no
 * reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ProxTS.Workstation.Tests {
    public class UpdaterTests {
        // The program exits to let apply.bat replace it, so it runs here as its own process, as a user starts it.
        [Fact]
        public void AcceptedUpdateIsDownloadedExtractedAndHandedToCmd() {
            string bin = Path.Combine(Path.GetTempPath(), "proxts-test-cmd");
            string record = Path.Combine(bin, "apply.bat");
            string update = Path.Combine(Path.GetTempPath(), "ProxTS-Workstation-Update");
            Directory.CreateDirectory(bin);
            // A cmd.exe that only keeps the script it was given.
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\ncp \"$2\" " + record + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "cmd.exe")).WaitForExit();
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is closed. Closing the
            // archive is what writes the zip, so ToArray comes after both using blocks.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("ProxTS-Workstation/nuevo.txt").Open())) {
                writer.Write("nuevo");
            }
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(appDir, "ProxTS-Workstation.exe") + "\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // Putting bin first on PATH makes the program find the fake cmd.exe.
            start.EnvironmentVariables["PATH"] = bin + Path.PathSeparator + start.EnvironmentVariables["PATH"];
            try {
                // With show set to false, App only writes the configuration and serves; the
                // separate process reads the same file.
                using (var app = new App("{\"serverUrl\": \"SERVER\"}", false))
                using (var program = Process.Start(start)) {
                    app.Zip = zip.ToArray();
                    // UpdateJson is still null, so the silent check gets a 404. The new version is
                    // only offered by the check asked for below.
                    App.Until(() => app.Count("/api/updates/workstation") == 1); // the silent check after the start
                    app.UpdateJson = "{\"version\": \"2.1.0\", \"download_url\": \"files/update.zip\", \"release_notes\": \"Mejoras\", \"mandatory\": false}";
                    program.StandardInput.WriteLine("{\"type\":\"checkUpdate\"}");
                    // A dialog just mapped may not take the key yet: press Return on it until the program exits.
                    for (var end = DateTime.Now.AddSeconds(15); !program.HasExited && DateTime.Now < end; program.WaitForExit(1000)) {
                        // timeout caps each xdotool run at 5 seconds in case it finds no window
                        // named Disponible.
                        Process.Start("timeout", "5 xdotool search --name Disponible windowfocus --sync key Return").WaitForExit();
                    }
                    Assert.True(program.WaitForExit(15000));
                    string source = Path.Combine(update, "extracted", "ProxTS-Workstation");
                    string script = File.ReadAllText(record);
                    Assert.Contains("xcopy /y /e /q \"" + source + "\\*\" \"" + appDir, script);
                    Assert.Contains("start \"\" \"" + appDir, script);
                    Assert.Contains("ProxTS-Workstation.exe\"", script);
                    Assert.Equal("nuevo", File.ReadAllText(Path.Combine(source, "nuevo.txt")));
                    // The relative download_url is resolved against the server address, which
                    // gives "/files/update.zip".
                    Assert.Equal(1, app.Count("/files/update.zip"));
                }
            } finally {
                Directory.Delete(bin, true);
                if (Directory.Exists(update)) Directory.Delete(update, true);
            }
        }

        [Fact]
        public void UpdateRules() {
            // With no configuration there is no server address, so F9 refuses before any request
            // is made.
            using (var app = new App(null)) {
                App.Until(() => app.Output.Contains("titulo:"));
                app.Key("F9");
                Assert.Contains("No hay una URL de servidor configurada", app.Answer(DialogResult.OK));
            }
            using (var app = new App("{\"serverUrl\": \"SERVER\"}")) {
                // A leading "v" is accepted in the version.
                app.UpdateJson = "{\"version\": \"v2.0\", \"download_url\": \"/update.zip\"}";
                App.Until(() => app.Count("/api/updates/workstation") == 1);
                // The pause gives a dialog time to appear before the test asserts there is none.
                Thread.Sleep(500);
                Assert.Null(app.Dialog()); // the silent check after the start says nothing of the same version
                app.Key("ctrl+shift+u");
                Assert.Contains("Tienes instalada la versión más reciente", app.Answer(DialogResult.OK));
                app.UpdateJson = "{\"version\": \"3.0\", \"download_url\": \"/update.zip\", \"mandatory\": true}";
                app.Page(v => v.PostWebMessageFromPage("{\"type\":\"checkUpdate\"}"));
                Assert.Contains("Actualización Requerida", app.Answer(DialogResult.OK)); // OK alone: no choice
                // Zip is null, so the download gets a 404 and a second box reports the failure.
                Assert.Contains("No se pudo completar la actualización automática", app.Answer(DialogResult.OK));
                app.UpdateJson = "{\"release_notes\": \"sin paquete\"}";
                app.Key("F9");
                Assert.Contains("El servidor no tiene un paquete de actualización configurado", app.Answer(DialogResult.OK));
                // The update path now answers 404, which is reported as a failed connection.
                app.UpdateJson = null;
                app.Key("F9");
                Assert.Contains("No se pudo conectar con el servidor de actualizaciones", app.Answer(DialogResult.OK));
            }
        }
    }
}

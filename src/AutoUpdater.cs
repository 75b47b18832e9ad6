/*
 * Asks an update endpoint on the configured server for the latest version. When that version is
 * higher, it downloads a zip, extracts it to a temp folder and hands the copy to a batch script
 * run by cmd, so the running executable can be replaced after this process exits.
 * CheckForUpdatesAsync fetches the response, reads it with regular expressions, compares versions
 * through NormalizeVersion, asks the user unless the update is flagged mandatory, and then calls
 * ApplyUpdateAsync. ApplyUpdateAsync exits the application once the script is launched. The silent
 * flag only governs the informational and error dialogs; the update offer is shown either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ProxTS.Workstation {
    public static class AutoUpdater {
        /// <summary>
        /// Sent in the User-Agent headers and compared with the server's version; if a release
        /// ships without raising it, the check keeps reporting the same remote version as newer.
        /// </summary>
        public const string CurrentVersion = "2.0.0";

        /// <summary>
        /// Any value that does not start with "http" counts as unconfigured.
        /// </summary>
        public static async Task CheckForUpdatesAsync(IWin32Window owner, string serverUrl, bool silent = true) {
            if (string.IsNullOrWhiteSpace(serverUrl) || !serverUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                if (!silent) {
                    MessageBox.Show(owner, "No hay una URL de servidor configurada para buscar actualizaciones.", "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            try {
                string endpoint = serverUrl.TrimEnd('/') + "/api/updates/workstation";
                // The blocking request runs on a worker thread so the UI thread stays responsive,
                // with 4-second timeouts. Any network or HTTP error there yields null, which is
                // reported below as a connection failure instead of being thrown.
                string json = await Task.Run(() => {
                    try {
                        // ServicePointManager settings are process-wide, so they also cover the
                        // WebClient download in ApplyUpdateAsync. TLS 1.2 is OR-ed in so protocols
                        // already enabled stay enabled, and the callback accepts a certificate
                        // only when there are no policy errors.
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                        ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                        
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(endpoint);
                        req.Timeout = 4000;
                        req.ReadWriteTimeout = 4000;
                        req.UserAgent = "ProxTS-Workstation/" + CurrentVersion;
                        
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        using (Stream stream = resp.GetResponseStream())
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                            return reader.ReadToEnd();
                        }
                    } catch {
                        return null;
                    }
                });

                if (string.IsNullOrEmpty(json)) {
                    if (!silent) {
                        MessageBox.Show(owner, "No se pudo conectar con el servidor de actualizaciones en:\n" + serverUrl, "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }

                string remoteVersion = "";
                // These values are taken literally up to the next quote, with no unescaping.
                var matchVer = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]*)\"");
                if (matchVer.Success) remoteVersion = matchVer.Groups[1].Value.Trim();

                string downloadUrl = "";
                var matchUrl = Regex.Match(json, "\"download_url\"\\s*:\\s*\"([^\"]*)\"");
                if (matchUrl.Success) downloadUrl = matchUrl.Groups[1].Value.Trim();

                string releaseNotes = "";
                var matchNotes = Regex.Match(json, "\"release_notes\"\\s*:\\s*\"([^\"]*)\"");
                if (matchNotes.Success) releaseNotes = matchNotes.Groups[1].Value.Trim();

                // Only these two exact spellings set the flag; any other spacing or a false value
                // leaves the update optional.
                bool mandatory = json.Contains("\"mandatory\":true") || json.Contains("\"mandatory\": true");

                // Both a version and a download URL are needed; if either is missing there is
                // nothing to offer.
                if (string.IsNullOrEmpty(remoteVersion) || string.IsNullOrEmpty(downloadUrl)) {
                    if (!silent) {
                        MessageBox.Show(owner, "El servidor no tiene un paquete de actualización configurado.", "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                if (IsNewerVersion(remoteVersion, CurrentVersion)) {
                    string msg = "¡Nueva versión disponible de ProxTS Workstation!\n\n" +
                                 "Versión actual: v" + CurrentVersion + "\n" +
                                 "Nueva versión: v" + remoteVersion + "\n";
                    if (!string.IsNullOrEmpty(releaseNotes)) {
                        msg += "\nNovedades: " + releaseNotes + "\n";
                    }

                    DialogResult result;
                    // A mandatory update shows only an OK button and forces the result to Yes, so
                    // the download always starts.
                    if (mandatory) {
                        msg += "\nEsta actualización es OBLIGATORIA para continuar.";
                        MessageBox.Show(owner, msg, "Actualización Requerida", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        result = DialogResult.Yes;
                    } else {
                        msg += "\n¿Deseas descargar e instalar la actualización ahora?";
                        result = MessageBox.Show(owner, msg, "Actualización Disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    }

                    if (result == DialogResult.Yes) {
                        await ApplyUpdateAsync(owner, serverUrl, downloadUrl);
                    }
                } else {
                    if (!silent) {
                        MessageBox.Show(owner, "Tienes instalada la versión más reciente (v" + CurrentVersion + ").", "ProxTS Workstation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            } catch (Exception ex) {
                if (!silent) {
                    MessageBox.Show(owner, "Error al comprobar actualizaciones: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Example: "v2.1" normalizes to 2.1.0, which is greater than 2.0.0, so the result is true.
        /// If either string fails to parse, for example "2.0.0-beta", the method falls back to an
        /// ordinal case-insensitive comparison, where "2.0.0-beta" sorts after "2.0.0" and counts
        /// as newer.
        /// </summary>
        private static bool IsNewerVersion(string remote, string local) {
            try {
                return NormalizeVersion(remote) > NormalizeVersion(local);
            } catch {
                return string.Compare(remote, local, StringComparison.OrdinalIgnoreCase) > 0;
            }
        }

        /// <summary>
        /// Strips a leading v or V and pads to at least three components: "3" becomes "3.0.0" and
        /// "3.1" becomes "3.1.0"; three or four parts pass unchanged.
        /// </summary>
        private static Version NormalizeVersion(string v) {
            v = v.Trim().TrimStart('v', 'V');
            var parts = v.Split('.');
            if (parts.Length == 1) v += ".0.0";
            else if (parts.Length == 2) v += ".0";
            return new Version(v);
        }

        private static async Task ApplyUpdateAsync(IWin32Window owner, string serverUrl, string downloadUrl) {
            try {
                string fullUrl = downloadUrl;
                if (!fullUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                    fullUrl = serverUrl.TrimEnd('/') + "/" + downloadUrl.TrimStart('/');
                }

                // The fixed temp folder is removed first, because leftover files would make
                // ExtractToDirectory throw. If removal fails, CreateDirectory does nothing and
                // extraction may throw into the catch below.
                string tempDir = Path.Combine(Path.GetTempPath(), "ProxTS-Workstation-Update");
                if (Directory.Exists(tempDir)) {
                    try { Directory.Delete(tempDir, true); } catch {}
                }
                Directory.CreateDirectory(tempDir);

                string zipFile = Path.Combine(tempDir, "update.zip");
                string extractDir = Path.Combine(tempDir, "extracted");

                // Download and extraction run off the UI thread; their exceptions come back
                // through the await into the catch.
                await Task.Run(() => {
                    using (WebClient wc = new WebClient()) {
                        wc.Headers.Add("User-Agent", "ProxTS-Workstation-Updater/" + CurrentVersion);
                        wc.DownloadFile(fullUrl, zipFile);
                    }
                    ZipFile.ExtractToDirectory(zipFile, extractDir);
                });

                // The trailing backslash is trimmed so the script can append "\" to the path
                // without doubling it.
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                string sourceDir = extractDir;
                // An archive that wraps everything in a top-level folder with this name is copied
                // from inside that folder, so its files land directly in the app directory.
                string possibleSubDir = Path.Combine(extractDir, "ProxTS-Workstation");
                if (Directory.Exists(possibleSubDir)) {
                    sourceDir = possibleSubDir;
                }

                // The script waits one second so this process can exit and release its files. It
                // then copies everything recursively with overwrite, restarts the executable and
                // deletes the temp folder, script included.
                string batFile = Path.Combine(tempDir, "apply.bat");
                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("timeout /t 1 /nobreak >nul");
                sb.AppendLine("xcopy /y /e /q \"" + sourceDir + "\\*\" \"" + appDir + "\\\" >nul");
                sb.AppendLine("start \"\" \"" + appDir + "\\ProxTS-Workstation.exe\"");
                sb.AppendLine("rd /s /q \"" + tempDir + "\" >nul 2>&1");
                sb.AppendLine("exit");
                // Written in the console's OEM code page so that cmd reads non-ASCII characters in
                // paths correctly.
                File.WriteAllText(batFile, sb.ToString(), Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

                // Carpeta protegida (ej. Program Files): la copia necesita permisos de administrador
                string verb = "";
                // Same write probe as AppConfig: if the app folder rejects a write, the "runas"
                // verb requests elevation for the script. UseShellExecute is true because Verb
                // only takes effect through the shell.
                string testFile = Path.Combine(appDir, ".write_test");
                try { File.WriteAllText(testFile, "test"); File.Delete(testFile); } catch { verb = "runas"; }

                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + batFile + "\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    Verb = verb
                };
                Process.Start(psi);
                
                // The one-second pause in the script is the only thing ordering this exit before
                // the copy.
                Application.Exit();
            } catch (Exception ex) {
                // A failed download, extraction, script write or declined elevation all end here,
                // and the current version keeps running.
                MessageBox.Show(owner, "No se pudo completar la actualización automática:\n\n" + ex.Message, "Error de Actualización", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

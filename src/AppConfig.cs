/*
 * Holds the client settings and moves them to and from a small JSON file. GetConfigFilePath
 * chooses the file beside the executable when it exists or that folder accepts a write, and
 * otherwise a folder under the roaming application data directory. Load and Save both call it, so
 * each uses whichever location that check gives at the time. ToJson writes a fixed layout by hand
 * and ParseJson reads it back with regular expressions instead of a JSON library, so each key is
 * looked up on its own and a missing key keeps its default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ProxTS.Workstation {
    public class AppConfig {
        /// <summary>
        /// Empty by default; MainForm treats an empty or non-http value as unconfigured and shows
        /// the setup page.
        /// </summary>
        public string ServerUrl { get; set; } = "";
        /// <summary>
        /// Hosts allowed besides the server's own host; MainForm.IsUrlAllowed also lets subdomains
        /// of each entry through.
        /// </summary>
        public List<string> AllowedHosts { get; set; } = new List<string>();
        public string CustomTitle { get; set; } = "ProxTS Workstation";
        public string ThemeColor { get; set; } = "#0f172a";

        /// <summary>
        /// An existing local file wins first. Otherwise the method tests the base directory by
        /// creating and deleting a throwaway file, and on success returns the local path even
        /// though the file does not exist yet. Any failure falls through to the application data
        /// folder.
        /// </summary>
        public static string GetConfigFilePath() {
            try {
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string localPath = Path.Combine(appDir, "proxts-client-config.json");
                if (File.Exists(localPath)) {
                    return localPath;
                }
                // Probar si el directorio de instalación es escribible
                string testFile = Path.Combine(appDir, ".write_test");
                try {
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);
                    return localPath; // Sí es escribible
                } catch {
                    // No es escribible (ej. Program Files), usar AppData
                }
            } catch {}

            // Reached when the write probe threw or the outer block failed; a failure to create
            // the folder is swallowed and the path is still returned, so Save's own
            // CreateDirectory gets a second try.
            string appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                "proxts-workstation"
            );
            if (!Directory.Exists(appData)) {
                try { Directory.CreateDirectory(appData); } catch {}
            }
            return Path.Combine(appData, "proxts-client-config.json");
        }

        /// <summary>
        /// Never throws: a missing file, a read error or a parse error all leave a defaults object,
        /// with errors only written to the console.
        /// </summary>
        public static AppConfig Load() {
            AppConfig config = new AppConfig();
            try {
                string path = GetConfigFilePath();
                if (File.Exists(path)) {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    config = ParseJson(json);
                }
            } catch (Exception ex) {
                Console.WriteLine("Error al cargar config: " + ex.Message);
            }
            return config;
        }

        /// <summary>
        /// Returns false instead of throwing, so the caller can pass the outcome on; MainForm sends
        /// it to the page as saveResult.
        /// </summary>
        public bool Save() {
            try {
                string path = GetConfigFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                string json = ToJson();
                File.WriteAllText(path, json, Encoding.UTF8);
                return true;
            } catch (Exception ex) {
                Console.WriteLine("Error al guardar config: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Example output for two hosts: allowedHosts on one line as ["a.com", "b.com"], each other
        /// key on its own line. Null strings come out as "" through Escape.
        /// </summary>
        public string ToJson() {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  \"serverUrl\": \"{Escape(ServerUrl)}\",");
            sb.Append("  \"allowedHosts\": [");
            for (int i = 0; i < AllowedHosts.Count; i++) {
                sb.Append($"\"{Escape(AllowedHosts[i])}\"");
                if (i < AllowedHosts.Count - 1) sb.Append(", ");
            }
            sb.AppendLine("],");
            sb.AppendLine($"  \"customTitle\": \"{Escape(CustomTitle)}\",");
            sb.AppendLine($"  \"themeColor\": \"{Escape(ThemeColor)}\"");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes must be doubled first, because doing it after the quote step would double
        /// the backslash just added. Carriage returns are dropped and line feeds become \n, so a
        /// value stays on one line.
        /// </summary>
        private static string Escape(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
        }

        /// <summary>
        /// Each string pattern accepts any character that is not a quote or backslash, or any
        /// backslash pair, so an escaped quote stays inside the value; Regex.Unescape then restores
        /// \" and \\. Values are trimmed, and only the first occurrence of each key counts.
        /// </summary>
        public static AppConfig ParseJson(string json) {
            AppConfig c = new AppConfig();
            if (string.IsNullOrWhiteSpace(json)) return c;

            Match m = Regex.Match(json, "\"serverUrl\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (m.Success) c.ServerUrl = Regex.Unescape(m.Groups[1].Value).Trim();

            m = Regex.Match(json, "\"customTitle\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (m.Success) c.CustomTitle = Regex.Unescape(m.Groups[1].Value).Trim();

            m = Regex.Match(json, "\"themeColor\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (m.Success) c.ThemeColor = Regex.Unescape(m.Groups[1].Value).Trim();

            // The array body runs to the first closing bracket, and every quoted string inside it
            // is read. Empty entries are dropped, and an array that is present but empty yields an
            // empty list.
            m = Regex.Match(json, "\"allowedHosts\"\\s*:\\s*\\[([^\\]]*)\\]");
            if (m.Success) {
                var matches = Regex.Matches(m.Groups[1].Value, "\"((?:[^\"\\\\]|\\\\.)*)\"");
                List<string> hosts = new List<string>();
                foreach (Match match in matches) {
                    string host = Regex.Unescape(match.Groups[1].Value).Trim();
                    if (!string.IsNullOrEmpty(host)) {
                        hosts.Add(host);
                    }
                }
                c.AllowedHosts = hosts;
            }

            return c;
        }
    }
}

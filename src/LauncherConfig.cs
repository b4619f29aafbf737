/*
 * Builds launcher settings from a key=value text file in the given directory, starting from
 * built-in defaults and replacing each one only when its key is present and passes a check. Load
 * first gathers every key into a case-insensitive dictionary, then reads known keys one by one,
 * using IsWebAddress for the two link settings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LorviLix.Launcher
{
    // Lee launcher.ini del directorio indicado. Cada valor que falta o no es valido
    // conserva el que ya llevaba por defecto.
    internal sealed class LauncherConfig
    {
        public string UpdateUrl { get; private set; } = "http://127.0.0.1:8090/";
        public string ServerHost { get; private set; } = "127.127.127.127";
        public int ServerPort { get; private set; } = 44406;
        public string ClientExe { get; private set; } = "Main.exe";
        public string ClientDirectory { get; private set; }
        public string Tagline { get; private set; } = "Season 6  ·  Fast  ·  PvP";
        public string DiscordUrl { get; private set; } = string.Empty;
        public string WebUrl { get; private set; } = string.Empty;

        public static LauncherConfig Load(string directory)
        {
            // ClientDirectory is set before the file check, so it holds the given directory even
            // when no file exists.
            LauncherConfig config = new LauncherConfig { ClientDirectory = directory };
            string path = Path.Combine(directory, "launcher.ini");
            if (!File.Exists(path))
            {
                return config;
            }

            // Keys match regardless of case, and a key repeated later in the file overwrites the
            // earlier value.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Section headers are skipped like comments, so sections never separate keys.
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[')
                {
                    continue;
                }

                int separator = line.IndexOf('=');
                // Requiring separator > 0 drops lines with no '=' or an empty key; splitting at
                // the first '=' means "Web=a=b" yields "a=b".
                if (separator > 0)
                {
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }

            string url;
            if (values.TryGetValue("UpdateUrl", out url) && url.Length > 0)
            {
                config.UpdateUrl = url.EndsWith("/") ? url : url + "/";
            }

            string server;
            if (values.TryGetValue("ServerHost", out server) && server.Length > 0)
            {
                config.ServerHost = server;
            }

            string port;
            int portValue;
            // The port must parse and lie in 1..65535; "0" or "70000" keep the default.
            if (values.TryGetValue("ServerPort", out port) && int.TryParse(port, out portValue) && portValue > 0 && portValue < 65536)
            {
                config.ServerPort = portValue;
            }

            string exe;
            // A colon or either slash rejects the value, so only a bare file name is accepted.
            if (values.TryGetValue("ClientExe", out exe) && exe.Length > 0 && exe.IndexOfAny(new[] { '\\', '/', ':' }) < 0)
            {
                config.ClientExe = exe;
            }

            string tagline;
            // The tagline is read from the key "Lema".
            if (values.TryGetValue("Lema", out tagline) && tagline.Length > 0)
            {
                config.Tagline = tagline;
            }

            string discord;
            if (values.TryGetValue("Discord", out discord) && IsWebAddress(discord))
            {
                config.DiscordUrl = discord;
            }

            string web;
            if (values.TryGetValue("Web", out web) && IsWebAddress(web))
            {
                config.WebUrl = web;
            }

            return config;
        }

        // Solo acepta direcciones absolutas con esquema http o https.
        private static bool IsWebAddress(string value)
        {
            Uri address;
            // Relative text or another scheme such as ftp returns false, leaving the default.
            return Uri.TryCreate(value, UriKind.Absolute, out address)
                && (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp);
        }
    }
}

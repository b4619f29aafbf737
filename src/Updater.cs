using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LorviLix.Launcher
{
    // Brings the client folder in line with the update server's archivos.txt: its first line is
    // the client version, then one "path<TAB>size<TAB>md5" line per file.
    internal sealed class Updater
    {
        private static readonly HttpClient Http = new HttpClient();

        private readonly LauncherConfig _config;

        public Updater(LauncherConfig config)
        {
            _config = config;
        }

        public string RemoteVersion { get; private set; } = string.Empty;

        // Where a new launcher was downloaded beside the running one; null when none came.
        public string PendingLauncherPath { get; private set; }

        public async Task<string> DownloadTextAsync(string name, CancellationToken token)
        {
            using (HttpResponseMessage response = await Http.GetAsync(_config.UpdateUrl + name, token))
            {
                response.EnsureSuccessStatusCode();
                return Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync());
            }
        }

        public async Task<int> UpdateAsync(bool fullCheck, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            string[] lines = (await DownloadTextAsync("archivos.txt", token))
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            RemoteVersion = lines.Length > 0 ? lines[0].Trim() : string.Empty;
            string[][] files = lines.Skip(1).Select(l => l.Split('\t')).Where(f => f.Length == 3).ToArray();

            List<string[]> needed = new List<string[]>();
            for (int i = 0; i < files.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                progress.Report(new UpdateProgress("Comprobando archivos...", i, files.Length, 0, 0));
                // The launcher is always compared by content: builds of two versions are often of
                // the same size.
                if (NeedsDownload(LocalPath(files[i][0]), long.Parse(files[i][1], CultureInfo.InvariantCulture), files[i][2], fullCheck || IsLauncher(files[i][0])))
                {
                    needed.Add(files[i]);
                }
            }

            long total = needed.Sum(f => long.Parse(f[1], CultureInfo.InvariantCulture));
            long done = 0;
            for (int i = 0; i < needed.Count; i++)
            {
                string path = needed[i][0];
                // The running launcher cannot be written over: a new one goes beside it, and the
                // form swaps it in and restarts.
                bool isLauncher = IsLauncher(path);
                string target = LocalPath(path) + (isLauncher ? ".new" : string.Empty);
                string status = "Descargando " + path;
                int doneFiles = i;
                progress.Report(new UpdateProgress(status, i, needed.Count, done, total));
                done = await DownloadFileAsync(path, target, done,
                    d => progress.Report(new UpdateProgress(status, doneFiles, needed.Count, d, total)), token);
                if (isLauncher)
                {
                    PendingLauncherPath = target;
                }
            }
            return needed.Count;
        }

        // Whether the listed path is the running launcher's own file.
        private static bool IsLauncher(string path)
        {
            return string.Equals(path, Path.GetFileName(Assembly.GetExecutingAssembly().Location), StringComparison.OrdinalIgnoreCase);
        }

        private string LocalPath(string path)
        {
            return Path.Combine(_config.ClientDirectory, path.Replace('/', Path.DirectorySeparatorChar));
        }

        private static bool NeedsDownload(string file, long size, string md5, bool fullCheck)
        {
            FileInfo info = new FileInfo(file);
            if (!info.Exists || info.Length != size)
            {
                return true;
            }
            if (!fullCheck)
            {
                return false;
            }
            using (MD5 hash = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                string actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty);
                return !string.Equals(actual, md5.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        // Writes under a temporary name and replaces the old file only once the download is
        // complete, so a failed or cancelled download leaves the old file as it was.
        private async Task<long> DownloadFileAsync(string path, string target, long done, Action<long> report, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string part = target + ".part";
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(_config.UpdateUrl + path, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream source = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = File.Create(part))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, token);
                            done += read;
                            report(done);
                        }
                    }
                }
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(part, target);
                return done;
            }
            finally
            {
                if (File.Exists(part))
                {
                    File.Delete(part);
                }
            }
        }
    }
}

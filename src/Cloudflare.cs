/*
 * Publishes a packaged game channel to a Cloudflare Pages project by running the Wrangler CLI
 * through Node.js. Upload holds a per-channel lock and reads the live feed, or, for a first
 * upload, checks that the project has no deployments. It then calls Prepare to build a staging
 * folder, deploys that folder with Run, and polls the public feed until it shows the new launcher
 * hash and release. Prepare places the chosen local release ahead of the previously published ones
 * and splits each archive into hash-named part files. It also writes the feed, the headers and the
 * pages. Project and Argument check the values that get spliced into Wrangler command lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MinecraftLauncher
{
    public static class Cloudflare
    {
        /// <summary>
        /// Default and upper bound for the archive part size in Prepare: 20 * 1024 * 1024 =
        /// 20,971,520 bytes.
        /// </summary>
        public const int ChunkSize = 20 * 1024 * 1024;

        /// <summary>
        /// Trims and validates a Pages project name: 2 to 58 characters of lowercase letters,
        /// digits and hyphens, with no hyphen at either end. Null becomes empty and fails the
        /// check. The checked value is what FeedUrl puts into the pages.dev host name.
        /// </summary>
        public static string Project(string value)
        {
            value = (value ?? "").Trim();
            if (!Regex.IsMatch(value, "^[a-z0-9][a-z0-9-]{0,56}[a-z0-9]$"))
            {
                throw new IOException("Укажите имя проекта Cloudflare Pages (латинские буквы, цифры и дефисы).");
            }
            return value;
        }

        public static string FeedUrl(string project)
        {
            return "https://" + Project(project) + ".pages.dev/feed.json";
        }

        /// <summary>
        /// Wraps a value in double quotes for a command line and refuses null, embedded quotes and
        /// line breaks, which would end or split the argument. Trailing backslashes are stripped
        /// because a backslash right before the closing quote would escape it under the usual
        /// Windows argument parsing. For example, C:\dir\ becomes "C:\dir".
        /// </summary>
        private static string Argument(string value)
        {
            if (value == null || value.Contains("\"") || value.Contains("\r") || value.Contains("\n"))
            {
                throw new IOException("Недопустимый аргумент публикации.");
            }
            return "\"" + value.TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// Runs node.exe with the Wrangler script and the given arguments in Wrangler's own folder,
        /// and returns the captured standard output. In login mode nothing is captured and an empty
        /// string comes back. The arguments are passed verbatim, so callers quote values through
        /// Argument. Throws IOException for a missing script, an account id that is not 32
        /// lowercase hex characters, a missing Node.js, a nonzero exit code, or a run that outlasts
        /// 1800 one-second waits.
        /// </summary>
        public static string Run(string wrangler, string account, string arguments, bool login, Action<ProgressInfo> progress)
        {
            wrangler = Path.GetFullPath(wrangler ?? "");
            if (!File.Exists(wrangler))
            {
                throw new IOException("Wrangler не найден. Запустите scripts/setup-cloudflare.ps1 из проекта.");
            }
            if (!Regex.IsMatch(account ?? "", "^[a-f0-9]{32}$"))
            {
                throw new IOException("Укажите Cloudflare Account ID (32 символа).");
            }
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("node.exe", Argument(wrangler) + " " + arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = Path.GetDirectoryName(wrangler);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["CLOUDFLARE_ACCOUNT_ID"] = account;
            info.EnvironmentVariables["WRANGLER_SEND_METRICS"] = "false";
            // Outside login, CI=true is set so that Wrangler treats the run as non-interactive.
            // The login run leaves it unset so the browser confirmation can happen.
            if (!login)
            {
                info.EnvironmentVariables["CI"] = "true";
            }
            using (System.Diagnostics.Process process = new System.Diagnostics.Process { StartInfo = info })
            {
                StringBuilder output = new StringBuilder();
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!login && e.Data != null)
                    {
                        // Output events arrive on pool threads, so the builder is locked. Once it
                        // holds 2,097,152 characters, further lines are dropped.
                        lock (output) { if (output.Length < 2097152) output.AppendLine(e.Data); }
                    }
                };
                // Standard error is redirected and read but discarded; reading it keeps the child
                // process from stalling on a full pipe.
                process.ErrorDataReceived += (sender, e) => { };
                try { process.Start(); } catch (System.ComponentModel.Win32Exception) { throw new IOException("Для Publisher нужен Node.js. Запустите scripts/setup-cloudflare.ps1."); }
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                int waited = 0;
                // Waits in one-second steps so that progress can be reported at 0.65 every fifth
                // second (waited 5, 10, 15…). When waited passes 1800, about 30 minutes, the
                // process is killed.
                while (!process.WaitForExit(1000))
                {
                    if (++waited % 5 == 0)
                    {
                        progress(new ProgressInfo(login ? "Подтвердите Allow в открытом браузере…" : "Загрузка в Cloudflare Pages… " + waited + " с", .65));
                    }
                    if (waited > 1800)
                    {
                        process.Kill();
                        throw new IOException("Cloudflare не завершил операцию за 30 минут. Можно повторить публикацию.");
                    }
                }
                // The parameterless wait also lets the asynchronous output readers finish, so the
                // output is complete before it is returned.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException("Cloudflare не завершил операцию. Проверьте вход, Account ID и существование Pages проекта; подробности в локальных логах Wrangler.");
                }
                return output.ToString();
            }
        }

        public static void Login(string wrangler, string account, Action<ProgressInfo> progress)
        {
            // Runs in login mode: CI is not set and the output is not kept, so only the exit code
            // matters.
            Run(wrangler, account, "login --scopes account:read user:read pages:write --use-keyring", true, progress);
        }

        /// <summary>
        /// Builds the staging folder channel/cloudflare-upload and returns its path; chunkSize must
        /// lie in 1..ChunkSize. The id must match the local feed exactly, while matching against
        /// the remote feed ignores case. An id already published with a different sha256 is
        /// rejected, and one published with the same hash keeps its published entry. The new feed
        /// lists that release first, followed by every other remote release in remote order.
        /// </summary>
        public static string Prepare(string channel, string id, string template, string project, Feed remote, Action<ProgressInfo> progress, int chunkSize = ChunkSize)
        {
            if (chunkSize <= 0 || chunkSize > ChunkSize) throw new IOException("Некорректный размер части архива.");
            channel = Core.FullRoot(channel);
            string feed = Core.Inside(channel, "feed.json");
            Feed local = Core.Read<Feed>(feed);
            Core.Validate(local);
            Release selected = local.versions.FirstOrDefault(x => x.id == id);
            if (selected == null)
            {
                throw new IOException("Сначала упакуйте эту версию.");
            }
            if (remote != null)
            {
                Core.Validate(remote);
            }
            Feed page = new Feed { schema = 1, game_name = "Minecraft Engine", versions = new List<Release>() };
            List<Release> previous = remote == null ? new List<Release>() : remote.versions;
            Release already = previous.FirstOrDefault(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
            if (already != null && already.sha256 != selected.sha256)
            {
                throw new IOException("Этот номер уже опубликован с другой сборкой. Используйте новый номер.");
            }
            // Each entry is cloned through a JSON round trip, so filling parts and url below
            // leaves the local and remote Feed objects untouched.
            page.versions.Add(Core.Json().Deserialize<Release>(Core.Json().Serialize(already ?? selected)));
            page.versions.AddRange(previous.Where(x => !string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase)).Select(x => Core.Json().Deserialize<Release>(Core.Json().Serialize(x))));

            string upload = Core.Inside(channel, "cloudflare-upload");
            if (Directory.Exists(upload))
            {
                // Every file left from an earlier run must fit the whitelist, or publishing stops.
                // The feed, pages, headers and fixed-name exe are deleted and rewritten below.
                // Package parts and launcher copies are kept, because their paths are built from
                // content hashes.
                foreach (string old in Directory.GetFiles(upload, "*", SearchOption.AllDirectories))
                {
                    string relative = old.Substring(upload.Length + 1).Replace('\\', '/');
                    Core.Inside(upload, relative);
                    if (!Regex.IsMatch(relative, "^(feed\\.json|index\\.html|404\\.html|_headers|Minecraft\\.Engine\\.Launcher\\.exe|launcher/[a-f0-9]{64}\\.exe|packages/[a-f0-9]{64}/[0-9]{4}\\.bin)$"))
                    {
                        throw new IOException("В папке загрузки найден посторонний файл: " + relative);
                    }
                    if (!relative.StartsWith("packages/") && !relative.StartsWith("launcher/")) File.Delete(old);
                }
            }
            Directory.CreateDirectory(upload);
            foreach (Release release in page.versions)
            {
                // Uses the local archive when the local feed has the same id and hash. Otherwise,
                // for example for an older remote-only release or a missing file, the archive is
                // downloaded through the public feed into cloudflare-cache. Either way, its size
                // and sha256 must match the entry.
                Release current = local.versions.FirstOrDefault(x => x.id == release.id && x.sha256 == release.sha256);
                string archive = current == null ? null : Core.PackageUri(feed, current).LocalPath;
                if (archive == null || !File.Exists(archive))
                {
                    archive = Core.Download(Core.Inside(channel, "cloudflare-cache"), FeedUrl(project), release, CancellationToken.None, progress);
                }
                if (new FileInfo(archive).Length != release.size || Core.Hash(archive) != release.sha256)
                {
                    throw new IOException("Архив версии " + release.id + " изменён. Публикация отменена.");
                }
                progress(new ProgressInfo("Подготовка к загрузке · " + release.id, .35));
                // Splits the archive into sequential parts named packages/<sha256>/0000.bin,
                // 0001.bin and so on, copied through a 128 KiB buffer. With the default chunk
                // size, a 45 MiB archive yields parts of 20, 20 and 5 MiB. Each part is recorded
                // with its own size and hash, and File.Create overwrites any existing part of the
                // same name.
                release.parts = new List<PackagePart>();
                using (FileStream source = File.OpenRead(archive))
                {
                    byte[] buffer = new byte[128 * 1024];
                    int index = 0;
                    while (source.Position < source.Length)
                    {
                        string relative = "packages/" + release.sha256 + "/" + (index++).ToString("D4") + ".bin";
                        string target = Core.Inside(upload, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (FileStream output = File.Create(target))
                        {
                            int remaining = chunkSize;
                            int read;
                            while (remaining > 0 && (read = source.Read(buffer, 0, Math.Min(remaining, buffer.Length))) > 0) { output.Write(buffer, 0, read); remaining -= read; }
                        }
                        release.parts.Add(new PackagePart { url = relative, size = new FileInfo(target).Length, sha256 = Core.Hash(target) });
                    }
                }
                // The release url points at the first part.
                release.url = release.parts[0].url;
            }

            // The launcher is exported with the public feed URL baked in, then copied under its
            // own hash into launcher/. The feed's launcher entry points at that hashed copy, not
            // at the fixed-name file.
            string exe = Core.Inside(upload, "Minecraft.Engine.Launcher.exe");
            Core.ExportLauncher(template, exe, FeedUrl(project));
            string launcherHash = Core.Hash(exe);
            string launcherPath = "launcher/" + launcherHash + ".exe";
            Directory.CreateDirectory(Core.Inside(upload, "launcher"));
            File.Copy(exe, Core.Inside(upload, launcherPath), true);
            page.launcher = new LauncherRelease { url = launcherPath, size = new FileInfo(exe).Length, sha256 = launcherHash };
            Core.Validate(page);
            Core.Write(Core.Inside(upload, "feed.json"), page);
            // The feed and the fixed-name launcher are sent with no-store, so each publication is
            // seen at once. The hash-named package and launcher paths are marked immutable and
            // cached for a year.
            Core.AtomicText(Core.Inside(upload, "_headers"), "/feed.json\n  Cache-Control: no-store\n/Minecraft.Engine.Launcher.exe\n  Cache-Control: no-store\n/packages/*\n  Cache-Control: public, max-age=31536000, immutable\n/launcher/*\n  Cache-Control: public, max-age=31536000, immutable\n/*\n  X-Content-Type-Options: nosniff\n  Referrer-Policy: no-referrer\n");
            // Release id, title and notes are HTML-encoded before going into the index page, which
            // lists releases in feed order.
            string notes = string.Join("", page.versions.Select(x => "<article><h2>" + WebUtility.HtmlEncode(x.id + " — " + x.title) + "</h2><pre>" + WebUtility.HtmlEncode(x.notes) + "</pre></article>"));
            Core.AtomicText(Core.Inside(upload, "index.html"), "<!doctype html><html lang=ru><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>Minecraft Engine</title><style>body{max-width:760px;margin:60px auto;padding:20px;background:#0e1817;color:#e2ebdd;font:18px system-ui}a{color:#c4e47e}pre{white-space:pre-wrap;font:inherit}article{margin-top:40px}small{color:#94a99b}</style><h1>Minecraft Engine</h1><p><a href='Minecraft.Engine.Launcher.exe' download>Скачать лаунчер для Windows</a></p><small>Выберите папку в лаунчере и установите игру. Аккаунт не нужен.</small>" + notes + "</html>");
            Core.AtomicText(Core.Inside(upload, "404.html"), "<!doctype html><meta charset=utf-8><title>404</title><h1>Файл не найден</h1>");
            // The file count is checked only after everything is written, so the staged folder
            // stays on disk when this throws.
            if (Directory.GetFiles(upload, "*", SearchOption.AllDirectories).Length > 19500)
            {
                throw new IOException("Превышен лимит файлов бесплатного хостинга. Старые версии не удалены; публикация остановлена.");
            }
            return upload;
        }

        /// <summary>
        /// Publishes release id of the channel to project. Keeping upload.lock open with
        /// FileShare.None makes a second concurrent Upload on the same channel fail when it tries
        /// to open the lock. Without firstUpload, the live feed is fetched; a 404 means nothing is
        /// published yet, and any other web error propagates.
        /// </summary>
        public static void Upload(string channel, string id, string template, string project, string account, string wrangler, Action<ProgressInfo> progress, bool firstUpload = false)
        {
            project = Project(project);
            using (new FileStream(Core.Inside(channel, "upload.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Feed remote = null;
                if (firstUpload)
                {
                    string listed = Run(wrangler, account, "pages deployment list --project-name " + Argument(project) + " --json", false, progress);
                    // Only the number of deployments is used: a null result or a non-empty list
                    // stops the first upload.
                    object[] deployments = Core.Json().Deserialize<object[]>(listed);
                    if (deployments == null || deployments.Length != 0)
                    {
                        throw new IOException("Первая публикация допустима только в пустой Pages проект.");
                    }
                }
                else try { remote = Core.Fetch(FeedUrl(project), CancellationToken.None); }
                catch (WebException exception)
                {
                    HttpWebResponse response = exception.Response as HttpWebResponse;
                    if (response == null || response.StatusCode != HttpStatusCode.NotFound) throw;
                    // remote stays null, so Prepare builds the feed from this release alone.
                    response.Dispose();
                }
                string upload = Prepare(channel, id, template, project, remote, progress);
                Run(wrangler, account, "pages deploy " + Argument(upload) + " --project-name " + Argument(project) + " --branch main --commit-dirty=true", false, progress);
                Feed expected = Core.Read<Feed>(Core.Inside(upload, "feed.json"));
                Feed remoteFeed = null;
                // Polls the live feed up to 10 times, 2 seconds apart (about 20 seconds), adding a
                // random query value to get past caches. It succeeds once the launcher hash
                // matches the staged feed and the new id is listed first. Web errors are ignored
                // and the poll retries.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    try
                    {
                        remoteFeed = Core.Fetch(FeedUrl(project) + "?check=" + Guid.NewGuid().ToString("N"), CancellationToken.None);
                        if (remoteFeed.launcher != null && remoteFeed.launcher.sha256 == expected.launcher.sha256 && remoteFeed.versions[0].id == id) break;
                    }
                    catch (WebException) { }
                    Thread.Sleep(2000);
                }
                // Repeated after the loop because the loop also ends, without success, when all
                // ten attempts are used.
                if (remoteFeed == null || remoteFeed.launcher == null || remoteFeed.launcher.sha256 != expected.launcher.sha256 || remoteFeed.versions[0].id != id)
                {
                    throw new IOException("Загрузка завершена, но публичный каталог ещё не подтверждён. Повторите отправку позже.");
                }
                progress(new ProgressInfo("Опубликовано: " + FeedUrl(project), 1));
            }
        }
    }
}

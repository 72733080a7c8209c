/*
 * Downloads, checks and installs game builds described by a JSON version feed, and publishes new
 * builds into a channel folder that serves such a feed. Fetch reads a feed and Validate checks it.
 * Install then takes the folder lock, rolls back any interrupted install with Recover, and gets
 * the archive through Download. It unpacks the archive into staging with a hash check per file,
 * backs up the files it will replace, writes a transaction journal, copies the files and deletes
 * the journal. Every install step shares state through files under the game root's .launcher
 * folder: operation.lock, cache, staging, rollback, transaction.json and installed.json. The feed
 * address is stored after a marker at the end of the launcher EXE, where EmbeddedSettings reads it
 * and ExportLauncher rewrites it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace MinecraftLauncher
{
    public static class Core
    {
        public const string LauncherName = "Minecraft Engine Launcher.exe";
        public const string PublisherName = "Minecraft Engine Publisher.exe";
        public const string ConfigMarker = "\nMINECRAFT_ENGINE_FEED_V1\n";
        /// <summary>
        /// Every release must list all four of these names in its files map: Validate and Publish
        /// both enforce this, and SafeName accepts them whatever the other patterns say.
        /// </summary>
        public static readonly string[] Required = new[] { "minecraft_engine.exe", "minecraft_server.exe", "weapon_pose_editor.exe", "engine.example.toml" };
        /// <summary>
        /// No byte-order mark is written, and invalid byte sequences throw instead of being
        /// replaced, so a corrupted feed or JSON file fails to decode.
        /// </summary>
        public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// One to 64 characters, the first alphanumeric. For example "1.4-beta" matches, while
        /// ".hidden" or an empty string do not.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$");
        private static readonly Regex HashPattern = new Regex("^[a-fA-F0-9]{64}$");

        /// <summary>
        /// A new serializer is built for each call. The 2 MiB length cap equals the size limit
        /// Fetch applies to downloaded feeds.
        /// </summary>
        public static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 32 };
        }
        public static T Read<T>(string path) { return Json().Deserialize<T>(File.ReadAllText(path, Utf8)); }
        public static void Write(string path, object value) { AtomicText(path, Json().Serialize(value)); }
        /// <summary>
        /// Writes to a uniquely named temp file beside the target, using CreateNew, and flushes it
        /// to disk before swapping it in, so readers see either the old content or the new one. The
        /// finally block removes the temp file if the swap never happened.
        /// </summary>
        public static void AtomicText(string path, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Utf8.GetBytes(value);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination, hence the branch. The null argument
                // means no backup copy of the old file is kept.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Returns 64 lowercase hex characters with no separators. Other code either compares this
        /// case-insensitively with catalog hashes or compares two Hash results directly.
        /// </summary>
        public static string Hash(string file)
        {
            using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(file))
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Normalises a game or channel folder and refuses drive roots. "C:\" becomes "C:" after
        /// trimming, which is under four characters and equals its own path root, so it throws.
        /// "C:\Games" passes.
        /// </summary>
        public static string FullRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new IOException("Выберите папку игры.");
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (full.Length < 4 || full == Path.GetPathRoot(full).TrimEnd('\\')) throw new IOException("Выберите отдельную папку игры, а не корень диска.");
            return full;
        }
        /// <summary>
        /// Resolves relative against root and requires the result to lie strictly under root. The
        /// separator is appended so that "C:\Game2" is not accepted for root "C:\Game". An empty
        /// relative resolves to root itself, which lacks the trailing separator and throws. Forward
        /// slashes in names such as ".launcher/cache/x.zip" are normalised by GetFullPath.
        /// </summary>
        public static string Inside(string root, string relative)
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("Недопустимый путь: " + relative);
            string probe = full;
            // Walks every ancestor up to the drive root, including those above root. Any existing
            // symlink or junction anywhere on the path is rejected.
            while (probe != null)
            {
                // Existence is tested first because GetAttributes throws for missing paths.
                // Targets that do not exist yet are allowed.
                if ((File.Exists(probe) || Directory.Exists(probe)) && (File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Папка содержит ссылку или junction: " + probe);
                probe = Path.GetDirectoryName(probe);
            }
            return full;
        }
        /// <summary>
        /// Whitelist of names a release may contain: the required files, the one fixed update-notes
        /// .txt, top-level .md files except AGENTS.md and CLAUDE.md, and .txt files directly under
        /// licenses/. Backslashes, colons and ".." are rejected before any pattern is tried.
        /// </summary>
        public static bool SafeName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("\\") || name.Contains(":") || name.Contains("..")) return false;
            if (Required.Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
            if (name == "ОБНОВЛЕНИЕ.txt") return true;
            if (Regex.IsMatch(name, @"^[A-Za-z0-9_-]+\.md$", RegexOptions.IgnoreCase) && !name.Equals("AGENTS.md", StringComparison.OrdinalIgnoreCase) && !name.Equals("CLAUDE.md", StringComparison.OrdinalIgnoreCase)) return true;
            // This is the only pattern that admits a forward slash, and it allows exactly one
            // folder level.
            return Regex.IsMatch(name, @"^licenses/[A-Za-z0-9_.-]+\.txt$", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Throws unless the feed has schema 1 and at most 200 versions. If a launcher block is
        /// present, it needs a URL, a 64-hex hash and a size of 1 byte to 32 MiB. Each release is
        /// checked against the limits below, and its part list by ValidateParts.
        /// </summary>
        public static void Validate(Feed feed)
        {
            if (feed == null || feed.schema != 1 || feed.versions == null || feed.versions.Count > 200)
                throw new InvalidDataException("Неподдерживаемый каталог версий.");
            if (feed.launcher != null && (string.IsNullOrWhiteSpace(feed.launcher.url) || feed.launcher.sha256 == null || !HashPattern.IsMatch(feed.launcher.sha256) || feed.launcher.size <= 0 || feed.launcher.size > 32 * 1024 * 1024))
                throw new InvalidDataException("Некорректное обновление лаунчера.");
            var versions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Release r in feed.versions)
            {
                // Release ids must be unique ignoring case. Titles may be up to 180 characters and
                // notes up to 100000. Size runs from 1 to 2147483647 bytes, just under 2 GiB. A
                // release may list at most 300 files.
                if (r == null || r.id == null || !IdPattern.IsMatch(r.id) || !versions.Add(r.id) || string.IsNullOrWhiteSpace(r.title) || r.title.Length > 180 || r.notes == null || r.notes.Length > 100000 || r.sha256 == null || !HashPattern.IsMatch(r.sha256) || r.size <= 0 || r.size >= 2147483648L || r.files == null || r.files.Count > 300 || string.IsNullOrWhiteSpace(r.url))
                    throw new InvalidDataException("Некорректное описание версии.");
                ValidateParts(r);
                // Case-insensitive set, so two file names that differ only in letter case are
                // rejected even when the files map itself holds both.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in r.files)
                    if (!SafeName(file.Key) || !names.Add(file.Key) || file.Value == null || !HashPattern.IsMatch(file.Value))
                        throw new InvalidDataException("Недопустимый файл версии: " + file.Key);
                foreach (string required in Required)
                    if (!r.files.ContainsKey(required)) throw new InvalidDataException("В сборке отсутствует " + required);
            }
        }
        /// <summary>
        /// Parts are optional. When present there must be 1 to 128, each 1 byte to 25 MiB with a
        /// 64-hex hash, and their sizes must add up to the release size exactly. A 60 MiB release
        /// split as 25+25+10 MiB passes, while 25+25+9 throws.
        /// </summary>
        private static void ValidateParts(Release release)
        {
            if (release.parts == null) return;
            if (release.parts.Count == 0 || release.parts.Count > 128) throw new InvalidDataException("Некорректный список частей архива.");
            long total = 0;
            foreach (PackagePart part in release.parts)
            {
                if (part == null || string.IsNullOrWhiteSpace(part.url) || part.size <= 0 || part.size > 25 * 1048576L || part.sha256 == null || !HashPattern.IsMatch(part.sha256)) throw new InvalidDataException("Некорректная часть архива.");
                total += part.size;
            }
            if (total != release.size) throw new InvalidDataException("Размер частей архива не совпадает с каталогом.");
        }
        /// <summary>
        /// An absolute URI is used as given, and anything else is treated as a local path and
        /// turned into a file URI. Only http, https and file schemes are allowed, and any user-info
        /// part, such as a password, is refused.
        /// </summary>
        public static Uri Source(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) throw new IOException("Укажите адрес каталога версий в настройках.");
            Uri uri;
            if (!Uri.TryCreate(source.Trim(), UriKind.Absolute, out uri)) uri = new Uri(Path.GetFullPath(source.Trim()));
            if (uri.Scheme != "http" && uri.Scheme != "https" && !uri.IsFile) throw new IOException("Нужен адрес HTTP/HTTPS или путь к feed.json.");
            if (!string.IsNullOrEmpty(uri.UserInfo)) throw new IOException("Адрес не должен содержать пароль.");
            return uri;
        }
        /// <summary>
        /// Applies a 20 s response timeout and, for HTTP, a 30 s read/write timeout, and links
        /// cancellation to Abort. On success the caller owns the registration and must dispose it.
        /// On failure it is disposed here, and if the token was cancelled, the abort's WebException
        /// is replaced by OperationCanceledException.
        /// </summary>
        private static WebResponse Response(Uri uri, CancellationToken token, out CancellationTokenRegistration registration)
        {
            WebRequest request = WebRequest.Create(uri);
            request.Timeout = 20000; var http = request as System.Net.HttpWebRequest; if (http != null) { http.ReadWriteTimeout = 30000; http.UserAgent = "MinecraftEngineLauncher/1.0"; }
            registration = token.Register(request.Abort);
            try { return request.GetResponse(); }
            catch { registration.Dispose(); token.ThrowIfCancellationRequested(); throw; }
        }
        public static Feed Fetch(string source, CancellationToken token)
        {
            CancellationTokenRegistration registration;
            using (WebResponse response = Response(Source(source), token, out registration)) using (registration)
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                byte[] piece = new byte[8192]; int read;
                // Reads in 8 KiB pieces and stops once the buffer passes 2 MiB, so an oversized or
                // endless response cannot fill memory. Cancellation is checked between reads.
                while ((read = stream.Read(piece, 0, piece.Length)) > 0) { token.ThrowIfCancellationRequested(); memory.Write(piece, 0, read); if (memory.Length > 2 * 1024 * 1024) throw new InvalidDataException("Каталог версий слишком большой."); }
                // Strict UTF-8 decoding makes a feed with invalid bytes throw here, before
                // Validate runs.
                Feed feed = Json().Deserialize<Feed>(Utf8.GetString(memory.ToArray()));
                Validate(feed); return feed;
            }
        }
        public static Uri PackageUri(string source, Release release)
        {
            Uri feed = Source(source), file = new Uri(feed, release.url);
            if (feed.IsFile)
            {
                if (!file.IsFile) throw new IOException("Локальный каталог должен ссылаться на локальный архив.");
                string folder = Path.GetDirectoryName(feed.LocalPath), fullFolder = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(file.LocalPath).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase)) throw new IOException("Архив находится вне папки каталога.");
                // Repeats the containment check through Inside, which also rejects links or
                // junctions on the archive's path.
                Inside(folder, Path.GetFullPath(file.LocalPath).Substring(fullFolder.Length));
            }
            else if (file.Scheme != feed.Scheme || file.Host != feed.Host || file.Port != feed.Port) throw new IOException("Архив должен находиться на том же сервере, что и каталог версий.");
            return file;
        }
        /// <summary>
        /// Caches archives under .launcher/cache, named by the lowercase release hash, and reuses a
        /// cached file whose size and hash already match. Otherwise each part, or the whole archive
        /// as a single part, is streamed into one .part file. Each part's size and hash are
        /// checked, then the whole file's hash, before it moves into the cache.
        /// </summary>
        public static string Download(string root, string source, Release release, CancellationToken token, Action<ProgressInfo> progress)
        {
            ValidateParts(release);
            string archive = Inside(root, ".launcher/cache/" + release.sha256.ToLowerInvariant() + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            if (File.Exists(archive) && new FileInfo(archive).Length == release.size && Hash(archive).Equals(release.sha256, StringComparison.OrdinalIgnoreCase)) return archive;
            string temp = archive + ".part";
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] piece = new byte[131072]; long copied = 0;
                    // With no part list, the whole archive is treated as one part carrying the
                    // release's url, size and hash, so both cases share the same loop and checks.
                    var parts = release.parts ?? new List<PackagePart> { new PackagePart { url = release.url, size = release.size, sha256 = release.sha256 } };
                    foreach (PackagePart part in parts)
                    {
                        // Each part URL passes through PackageUri, so parts obey the same
                        // same-folder or same-server rules as a whole archive.
                        CancellationTokenRegistration registration; WebResponse response = Response(PackageUri(source, new Release { url = part.url }), token, out registration);
                        using (registration)using (response) using (Stream input = response.GetResponseStream()) using (SHA256 sha = SHA256.Create())
                        {
                            int read; long partBytes = 0;
                            while ((read = input.Read(piece, 0, piece.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested(); copied += read; partBytes += read;
                                // The check runs before writing, so a server sending too many
                                // bytes cannot grow the file past the declared size.
                                if (partBytes > part.size || copied > release.size) throw new InvalidDataException("Размер архива не совпадает с каталогом.");
                                // Download fills the first 70% of overall progress. With 50 of 100
                                // MiB copied, progress is 0.35.
                                output.Write(piece, 0, read); sha.TransformBlock(piece, 0, read, piece, 0); progress(new ProgressInfo(string.Format("Скачивание · {0:0.0} / {1:0.0} МБ", copied / 1048576.0, release.size / 1048576.0), (double)copied / release.size * 0.7));
                            }
                            // Finishing with an empty block completes the incremental hash so that
                            // sha.Hash can be read.
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            if (partBytes != part.size) throw new InvalidDataException("Архив скачан не полностью. Повторите загрузку.");
                            if (!BitConverter.ToString(sha.Hash).Replace("-", "").Equals(part.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Повреждена часть архива. Повторите загрузку.");
                        }
                    }
                    if (copied != release.size) throw new InvalidDataException("Архив скачан не полностью. Повторите загрузку.");
                    output.Flush(true);
                }
                token.ThrowIfCancellationRequested();
                // The full-file hash confirms that the concatenated parts form exactly the
                // catalogued archive, independent of the per-part hashes.
                if (!Hash(temp).Equals(release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Контрольная сумма не совпала. Файлы игры не изменены.");
                // A stale cached file, whose size or hash did not match, is removed first because
                // File.Move does not overwrite.
                if (File.Exists(archive)) File.Delete(archive);
                File.Move(temp, archive);
                return archive;
            }
            catch { token.ThrowIfCancellationRequested(); throw; }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Throws if any game, server or editor process runs from exactly this folder. The
        /// comparison is a plain string match, so root must have the form FullRoot returns. If
        /// access is denied (Win32Exception) it refuses instead of assuming nothing runs. Processes
        /// that exit mid-check (InvalidOperationException) are ignored.
        /// </summary>
        public static void CheckNotRunning(string root)
        {
            foreach (string name in new[] { "minecraft_engine", "minecraft_server", "weapon_pose_editor" })
                foreach (Process process in Process.GetProcessesByName(name)) using (process)
                        try { if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Закройте игру, сервер и редактор оружия перед обновлением."); }
                        catch (Win32Exception) { throw new IOException("Не удалось проверить запущенную игру. Закройте игру и повторите."); }
                        catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Returns an exclusive handle on .launcher/operation.lock that the caller keeps open for
        /// the whole operation. A second launcher on the same folder hits a sharing violation,
        /// which is turned into the "another launcher" message.
        /// </summary>
        public static FileStream OperationLock(string root)
        {
            Directory.CreateDirectory(Inside(root, ".launcher"));
            try { return new FileStream(Inside(root, ".launcher/operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new IOException("Другой лаунчер уже устанавливает или запускает игру в этой папке."); }
        }
        /// <summary>
        /// Names a journal may contain: release file names plus the two files Install adds itself.
        /// </summary>
        private static bool TransactionName(string name) { return SafeName(name) || name == "engine.toml" || name == ".launcher/installed.json"; }
        /// <summary>
        /// If a journal exists, every name is checked before anything is touched, so a corrupted
        /// journal causes no writes. Changes are undone in reverse order: files that existed are
        /// restored from their backup unless already identical, and files that were new are
        /// deleted. Errors do not stop the loop. The journal is deleted only when all steps
        /// succeed, so a later call retries.
        /// </summary>
        public static void Recover(string root)
        {
            string file = Inside(root, ".launcher/transaction.json"); if (!File.Exists(file)) return;
            List<Change> changes = Read<List<Change>>(file); foreach (Change change in changes) if (!TransactionName(change.name)) throw new IOException("Повреждён журнал восстановления.");
            Exception failure = null;
            foreach (Change change in changes.AsEnumerable().Reverse())
                try
                {
                    string path = Inside(root, change.name); if (change.existed)
                    {
                        string backup = Inside(root, ".launcher/rollback/" + change.name);
                        if (!File.Exists(path) || Hash(backup) != Hash(path)) File.Copy(backup, path, true);
                    }
                    else if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception ex) { failure = ex; }
            if (failure != null) throw new IOException("Не удалось закончить восстановление. Закройте игру и повторите запуск лаунчера.", failure);
            File.Delete(file);
        }
        public static void Install(string root, string source, Release release, CancellationToken token, Action<ProgressInfo> progress)
        {
            // Wrapping the single release in a feed reuses every Validate check on it.
            root = FullRoot(root); Validate(new Feed { schema = 1, versions = new List<Release> { release } });
            using (FileStream operation = OperationLock(root))
            {
            // Recover runs before Download, so an earlier interrupted install is rolled back
            // before anything new happens. Each run gets its own staging folder name.
            CheckNotRunning(root); Recover(root); string archive = Download(root, source, release, token, progress); string staging = Inside(root, ".launcher/staging-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            try
            {
                progress(new ProgressInfo("Проверка и распаковка сборки…", .72));
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long uncompressed = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        // Each entry must be whitelisted, listed in the release, and not a
                        // duplicate. The upper 16 bits of ExternalAttributes hold a Unix mode, and
                        // file type 0xA000 is a symbolic link. For example, mode 0120777 gives
                        // 0xA1FF & 0xF000 = 0xA000, which is rejected.
                        if (!SafeName(entry.FullName) || !release.files.ContainsKey(entry.FullName) || !seen.Add(entry.FullName) || (((uint)entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                            throw new InvalidDataException("Архив содержит неожиданный файл: " + entry.FullName);
                        uncompressed += entry.Length;
                        // Caps the total declared uncompressed size at 8 GiB. The hash check below
                        // catches content that differs from the declaration.
                        if (uncompressed > 8589934592) throw new InvalidDataException("Распакованная сборка слишком большая.");
                        string destination = Inside(staging, entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination);
                        if (!Hash(destination).Equals(release.files[entry.FullName], StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Повреждён файл " + entry.FullName);
                    }
                    // The seen set holds only names found in release.files, so equal counts mean
                    // every listed file was present in the archive.
                    if (seen.Count != release.files.Count) throw new InvalidDataException("В архиве отсутствуют файлы сборки.");
                }
                token.ThrowIfCancellationRequested();
                // Checked again because unpacking may take long enough for the game to be started
                // meanwhile.
                CheckNotRunning(root);
                List<string> installed = release.files.Keys.ToList();
                // engine.toml is created from the example only when the user has none. An existing
                // one is not in the install list and is never overwritten.
                if (!File.Exists(Inside(root, "engine.toml"))) { File.Copy(Inside(staging, "engine.example.toml"), Inside(staging, "engine.toml")); installed.Add("engine.toml"); }
                // The manifest is written into staging and copied like any other file, so the
                // journal and rollback cover it too.
                Write(Inside(staging, ".launcher/installed.json"), new Installed { id = release.id, files = release.files }); installed.Add(".launcher/installed.json");
                var changes = new List<Change>();
                // Every existing target is backed up before the journal is written and before any
                // file is overwritten, so each journal entry marked existed has its backup ready.
                foreach (string relative in installed)
                {
                    string target = Inside(root, relative); bool existed = File.Exists(target);
                    // Checked up front so a directory in the way fails before any file is
                    // replaced.
                    if (Directory.Exists(target)) throw new IOException("Вместо файла находится папка: " + target);
                    if (existed) { string backup = Inside(root, ".launcher/rollback/" + relative); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(target, backup, true); }
                    changes.Add(new Change { name = relative, existed = existed });
                }
                // The journal is written atomically before the first overwrite. Its presence is
                // what makes Recover undo this install after a crash or failure.
                Write(Inside(root, ".launcher/transaction.json"), changes);
                try
                {
                    progress(new ProgressInfo("Установка файлов…", .9));
                    foreach (string relative in installed)
                    {
                        string source_file = Inside(staging, relative), target = Inside(root, relative);
                        // Re-hashes each copied file, so a bad write throws into the catch below
                        // and is rolled back.
                        Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source_file, target, true); if (Hash(target) != Hash(source_file)) throw new IOException("Ошибка записи: " + relative);
                    }
                    // Deleting the journal commits the install. After this point Recover leaves
                    // the new files alone.
                    File.Delete(Inside(root, ".launcher/transaction.json"));
                }
                catch { Recover(root); throw; }
                progress(new ProgressInfo("Версия " + release.id + " установлена. Можно играть.", 1));
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(Inside(root, ".launcher/" + Path.GetFileName(staging)), true); }
            }
        }
        /// <summary>
        /// Under the folder lock, and after any rollback, hashes every file listed in
        /// installed.json. Returns false at the first missing or mismatched file and true when all
        /// match. Throws when there is no manifest.
        /// </summary>
        public static bool Verify(string root, Action<ProgressInfo> progress)
        {
            using (FileStream operation = OperationLock(root))
            {
                CheckNotRunning(root); Recover(root);
                string path = Inside(root, ".launcher/installed.json");
                if (!File.Exists(path)) throw new IOException("Эта сборка установлена вручную. Выберите версию и нажмите «Установить» для проверки через лаунчер.");
                Installed manifest = Read<Installed>(path);
                if (manifest.files == null) throw new InvalidDataException("Отсутствует список файлов установленной версии.");
                int position = 0;
                foreach (var file in manifest.files)
                {
                    if (!SafeName(file.Key)) throw new InvalidDataException("Недопустимый путь в установленной версии.");
                    // Progress is the position over the file count. The third of 12 files reports
                    // 0.25.
                    progress(new ProgressInfo("Проверка · " + file.Key, ++position / (double)manifest.files.Count));
                    string installedFile = Inside(root, file.Key); if (!File.Exists(installedFile) || !Hash(installedFile).Equals(file.Value, StringComparison.OrdinalIgnoreCase)) return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Checks the inputs, locks the channel, loads or creates feed.json and rejects an id
        /// already published. It hashes the build's whitelisted files, zips them, and re-hashes
        /// each entry to detect files that changed during packing. The package goes under packages/
        /// and the feed is rewritten with the new release first. No part list is produced, so
        /// launchers download the package whole.
        /// </summary>
        public static Release Publish(string build, string channel, string id, string title, string notes)
        {
            if (id == null || !IdPattern.IsMatch(id)) throw new IOException("Версия: 1–64 латинских символа, цифры, точки, дефисы или подчёркивания.");
            if (string.IsNullOrWhiteSpace(title) || title.Length > 180 || notes == null || notes.Length > 100000) throw new IOException("Заполните название и описание обновления.");
            build = FullRoot(build); channel = FullRoot(channel); Directory.CreateDirectory(channel);
            using (FileStream publishLock = new FileStream(Inside(channel, "publish.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string feedPath = Inside(channel, "feed.json");
                Feed feed = File.Exists(feedPath) ? Read<Feed>(feedPath) : new Feed { schema = 1, game_name = "Minecraft Engine", versions = new List<Release>() };
                Validate(feed);
                if (feed.versions.Any(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase))) throw new IOException("Эта версия уже опубликована. Используйте новый номер версии.");
                CheckNotRunning(build);
                // Sorted and case-insensitive, so zip entries are written in a stable order and
                // names are matched the same way as in Validate.
                var files = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string required in Required) { string path = Inside(build, required); if (!File.Exists(path)) throw new IOException("В сборке отсутствует " + required); files.Add(required, Hash(path)); }
                // Only top-level files are scanned. Names already added as required files are
                // skipped.
                foreach (string path in Directory.GetFiles(build)) { string name = Path.GetFileName(path); if (SafeName(name) && !files.ContainsKey(name)) files.Add(name, Hash(Inside(build, name))); }
                if (Directory.Exists(Inside(build, "licenses"))) foreach (string path in Directory.GetFiles(Inside(build, "licenses"))) { string name = "licenses/" + Path.GetFileName(path); if (SafeName(name)) files.Add(name, Hash(Inside(build, name))); }
                string stagedPackage = Inside(channel, "package-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (ZipArchive zip = ZipFile.Open(stagedPackage, ZipArchiveMode.Create))
                    foreach (var file in files) zip.CreateEntryFromFile(Inside(build, file.Key), file.Key, CompressionLevel.Optimal);
                using (ZipArchive zip = ZipFile.OpenRead(stagedPackage))
                    foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (SHA256 hash = SHA256.Create()) using (Stream stream = entry.Open())
                    if (!BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").Equals(files[entry.FullName], StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Сборка изменилась во время упаковки. Повторите публикацию.");
                    }
                    // The package name joins the id and the first 12 hex characters of the package
                    // hash, for example "packages/1.4-" followed by those 12 characters and
                    // ".zip".
                    string packageHash = Hash(stagedPackage), fileName = "packages/" + id + "-" + packageHash.Substring(0, 12) + ".zip";
                    Release release = new Release { id = id, title = title, notes = notes, published_at = DateTime.UtcNow.ToString("o"), url = fileName, sha256 = packageHash, size = new FileInfo(stagedPackage).Length, files = files.ToDictionary(x => x.Key, x => x.Value) };
                    // Validating after insertion holds the new release to the same limits
                    // launchers apply, such as at most 300 files and a size under 2 GiB.
                    feed.versions.Insert(0, release); Validate(feed);
                    string packagePath = Inside(channel, fileName); Directory.CreateDirectory(Path.GetDirectoryName(packagePath));
                    // An existing package with the same hash is reused and the staged copy
                    // discarded. Different content under the same name throws.
                    if (File.Exists(packagePath))
                    { if (Hash(packagePath) != packageHash) throw new IOException("Конфликт архива версии."); File.Delete(stagedPackage); }
                    else File.Move(stagedPackage, packagePath);
                    // The previous feed is copied to feed.previous.json before it is overwritten.
                    if (File.Exists(feedPath)) File.Copy(feedPath, Inside(channel, "feed.previous.json"), true);
                    Write(feedPath, feed);
                    return release;
                }
                finally { if (File.Exists(stagedPackage)) File.Delete(stagedPackage); }
            }
        }
        /// <summary>
        /// Reads up to the last 16 KiB of the running assembly, takes the last marker found, and
        /// deserializes the text after it as Settings. Without a marker it returns default
        /// settings. Lenient Encoding.UTF8 is used because the tail also holds binary bytes.
        /// </summary>
        public static Settings EmbeddedSettings()
        {
            string location = Assembly.GetExecutingAssembly().Location; using (FileStream stream = File.OpenRead(location))
            {
                int size = (int)Math.Min(16384, stream.Length); stream.Seek(-size, SeekOrigin.End); byte[] tail = new byte[size]; stream.Read(tail, 0, size); string text = Encoding.UTF8.GetString(tail);
                int marker = text.LastIndexOf(ConfigMarker, StringComparison.Ordinal); return marker < 0 ? new Settings() : Json().Deserialize<Settings>(text.Substring(marker + ConfigMarker.Length));
            }
        }
        /// <summary>
        /// Copies the template EXE without any config already appended to it, then appends the
        /// marker and a JSON Settings object holding the new feed address. Writing goes through a
        /// temp file followed by Replace or Move. The address is checked by Source first, and
        /// writing over the template itself is refused.
        /// </summary>
        public static void ExportLauncher(string template, string destination, string source)
        {
            Source(source); if (Path.GetFullPath(template).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)) throw new IOException("Сохраните EXE в другую папку.");
            byte[] bytes = File.ReadAllBytes(template), marker = Encoding.UTF8.GetBytes(ConfigMarker); int cut = bytes.Length; int start = Math.Max(0, bytes.Length - 16384);
            // Searches backwards from the end, so the last marker in the final 16 KiB is found,
            // the same one EmbeddedSettings reads. With no marker, cut stays at the full length
            // and nothing is dropped.
            for (int i = bytes.Length - marker.Length; i >= start; i--)
            {
                bool found = true;
                for (int j = 0; j < marker.Length; j++) if (bytes[i + j] != marker[j]) { found = false; break; }
                if (found) { cut = i; break; }
            }
            string temp = destination + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.Create)) { output.Write(bytes, 0, cut); byte[] config = Encoding.UTF8.GetBytes(ConfigMarker + Json().Serialize(new Settings { feed = source })); output.Write(config, 0, config.Length); }
                if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Uses the WScript.Shell COM object through late binding to save a desktop shortcut to the
        /// launcher in root, with root as its working folder. Both COM objects are released in
        /// finally.
        /// </summary>
        public static void Shortcut(string root)
        {
            Type shell = Type.GetTypeFromProgID("WScript.Shell"); object link = null;
            object wsh = Activator.CreateInstance(shell);
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Minecraft Engine Launcher.lnk"); link = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { path });
                Type type = link.GetType(); type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(root, LauncherName) });
                type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { root }); type.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Minecraft Engine — версии, новости и запуск игры" }); type.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally { if (link != null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(wsh); }
        }
    }
}

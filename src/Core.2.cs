/*
 * Serves a published channel folder over a minimal HTTP server and publishes a packaged build as a
 * GitHub release. ChannelServer accepts TCP connections, reads only the request line, and streams
 * either feed.json or a zip under packages/ with fixed headers. GitHub.Upload checks the local
 * archive against its feed hash and requires a public repository. It then reuses or creates a
 * draft release tagged "game-" plus the id, and replaces that release's assets. It uploads the
 * archive, an exported launcher and a merged feed, and only then publishes the release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;
using Path = System.IO.Path;

namespace MinecraftLauncher
{
    /// <summary>
    /// Read-only HTTP/1.1 server for one channel folder, handling one request per connection.
    /// </summary>
    public sealed class ChannelServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string root;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        /// <summary>
        /// Limits the server to eight connections in flight; a slot is taken before accepting and
        /// returned when that connection's task ends.
        /// </summary>
        readonly SemaphoreSlim slots = new SemaphoreSlim(8);
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Throws if the folder has no feed.json, then starts listening and launches the accept
        /// loop. With port 0 the system picks a port, which Port reports.
        /// </summary>
        public ChannelServer(string root, int port, bool localOnly)
        {
            this.root = Core.FullRoot(root);
            if (!File.Exists(Core.Inside(root, "feed.json"))) throw new IOException("Сначала опубликуйте сборку.");
            listener = new TcpListener(localOnly ? IPAddress.Loopback : IPAddress.Any, port); listener.Start();
            Accept();
        }
        /// <summary>
        /// Runs as async void, so it must not throw: cancellation, a stopped listener and socket
        /// errors all end the loop quietly.
        /// </summary>
        async void Accept()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // Waiting for a free slot before accepting keeps the ninth client queued in
                    // the listener backlog. Cancellation makes this wait throw and ends the loop.
                    await slots.WaitAsync(stop.Token).ConfigureAwait(false);
                    TcpClient client;
                    // A failed accept gives back its slot before rethrowing, so the count stays
                    // balanced even as the loop exits.
                    try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch { slots.Release(); throw; }
                    // Each connection is served on the thread pool without awaiting. Any error is
                    // swallowed, and the finally block always closes the client and frees its
                    // slot.
                    Task.Run(delegate { try { Serve(client); } catch { } finally { client.Close(); slots.Release(); } });
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }
        void Serve(TcpClient client)
        {
            using (client)
            {
                // Milliseconds: ten seconds to receive the request and thirty per send while
                // streaming.
                client.ReceiveTimeout = 10000; client.SendTimeout = 30000;
                using (NetworkStream stream = client.GetStream())
                {
                    StringBuilder request = new StringBuilder();
                    // Reads byte by byte until the blank line ending the headers, end of stream,
                    // or 8192 characters, so an endless header stream cannot grow memory.
                    while (request.Length < 8192)
                    {
                        int value = stream.ReadByte(); if (value < 0) break;
                        request.Append((char)value);
                        if (request.Length >= 4 && request.ToString(request.Length - 4, 4) == "\r\n\r\n") break;
                    }
                    // Only the request line is used. For example, "GET /packages/a.zip?x=1
                    // HTTP/1.1" splits into three parts, and the name becomes "packages/a.zip".
                    string[] parts = request.ToString().Split('\n')[0].Trim().Split(' ');
                    string name = parts.Length == 3 ? parts[1].Split('?')[0].TrimStart('/') : "";
                    // Whitelist: only feed.json, or a single file name directly under packages/
                    // that starts with a letter or digit and ends in .zip. No slash or leading dot
                    // can slip through.
                    bool safe = (name == "feed.json" || Regex.IsMatch(name, @"^packages/[A-Za-z0-9][A-Za-z0-9._-]*\.zip$"));
                    string path = safe ? Core.Inside(root, name) : null;
                    // A malformed line, any method but GET, a name off the whitelist and a missing
                    // file all get the same empty 404.
                    if (parts.Length != 3 || parts[0] != "GET" || !safe || !File.Exists(path)) { SendHeader(stream, "404 Not Found", 0, "text/plain"); return; }
                    // Shared read, write and delete access lets the file be replaced while a
                    // client is still downloading it.
                    using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        SendHeader(stream, "200 OK", file.Length, name == "feed.json" ? "application/json; charset=utf-8" : "application/zip");
                        file.CopyTo(stream);
                    }
                }
            }
        }
        /// <summary>
        /// Writes the status line and headers. Connection: close matches the
        /// one-request-per-connection handling.
        /// </summary>
        static void SendHeader(Stream stream, string status, long length, string type)
        {
            byte[] data = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + length + "\r\nContent-Type: " + type + "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n");
            stream.Write(data, 0, data.Length);
        }
        /// <summary>
        /// Cancelling wakes the slot wait, and stopping the listener makes a pending accept throw;
        /// both paths end the accept loop.
        /// </summary>
        public void Dispose() { stop.Cancel(); listener.Stop(); }
    }

    public static class GitHub
    {
        /// <summary>
        /// When set, replaces every API call, and TestFeed replaces the download of the current
        /// remote feed.
        /// </summary>
        internal static Func<string, string, string, string, object, string, Dictionary<string, object>> TestRequest;
        internal static Func<string, Feed> TestFeed;
        /// <summary>
        /// Trims the input and accepts only owner/name, e.g. "  alice/game " returns "alice/game";
        /// anything else throws IOException.
        /// </summary>
        public static string Repo(string value)
        {
            value = (value ?? "").Trim();
            if (!Regex.IsMatch(value, @"^[A-Za-z0-9][A-Za-z0-9-]{0,38}/[A-Za-z0-9_.-]{1,100}$")) throw new IOException("Укажите публичный репозиторий в формате владелец/имя.");
            return value;
        }
        public static string FeedUrl(string repo) { return "https://github.com/" + Repo(repo) + "/releases/latest/download/feed.json"; }
        /// <summary>
        /// Calls the repository API, or the uploads host when a file is given. It returns the JSON
        /// object, or an empty dictionary when the body is empty.
        /// </summary>
        static Dictionary<string, object> Request(string repo, string token, string method, string endpoint, object body, string file)
        {
            if (TestRequest != null) return TestRequest(repo, token, method, endpoint, body, file);
            string host = file == null ? "https://api.github.com" : "https://uploads.github.com";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(host + "/repos/" + Repo(repo) + endpoint);
            request.Method = method; request.UserAgent = "MinecraftEnginePublisher/1.0"; request.Accept = "application/vnd.github+json";
            request.Headers["X-GitHub-Api-Version"] = "2022-11-28"; request.Headers["Authorization"] = "Bearer " + token.Trim();
            // Thirty minutes overall for large uploads and sixty seconds per read or write.
            // Redirects are not followed.
            request.Timeout = 1800000; request.ReadWriteTimeout = 60000; request.AllowAutoRedirect = false;
            try
            {
                if (file != null)
                {
                    request.ContentType = "application/octet-stream"; request.ContentLength = new FileInfo(file).Length;
                    // Without buffering, the file streams straight to the socket instead of being
                    // held in memory.
                    request.AllowWriteStreamBuffering = false;
                    using (FileStream source = File.OpenRead(file)) using (Stream target = request.GetRequestStream()) source.CopyTo(target);
                }
                else if (body != null)
                {
                    byte[] data = Core.Utf8.GetBytes(Core.Json().Serialize(body)); request.ContentType = "application/json"; request.ContentLength = data.Length;
                    using (Stream target = request.GetRequestStream()) target.Write(data, 0, data.Length);
                }
                using (WebResponse response = request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string text = reader.ReadToEnd(); return text.Length == 0 ? new Dictionary<string, object>() : Core.Json().Deserialize<Dictionary<string, object>>(text);
                }
            }
            catch (WebException exception)
            {
                // Maps failures: no response means the network is down. A 404 becomes
                // FileNotFoundException, which Upload catches to tell a missing tag apart from
                // other errors.
                HttpWebResponse response = exception.Response as HttpWebResponse;
                if (response == null) throw new IOException("GitHub недоступен. Проверьте интернет; локальная сборка сохранена.", exception);
                using (response)
                {
                    int status = (int)response.StatusCode;
                    if (status == 404) throw new FileNotFoundException("GitHub: репозиторий или выпуск не найден. Проверьте адрес и доступ токена.");
                    if (status == 401 || status == 403) throw new IOException("GitHub отклонил доступ. Нужен токен этого репозитория с правом Contents: Read and write.");
                    throw new IOException("GitHub вернул ошибку " + status + ". Публикация не завершена; можно повторить.");
                }
            }
        }
        /// <summary>
        /// Publishes version id from the channel folder. The order matters: the release stays a
        /// draft until the archive, launcher and feed are all uploaded.
        /// </summary>
        public static void Upload(string build, string channel, string id, string repo, string token, string template, Action<ProgressInfo> progress)
        {
            repo = Repo(repo);
            if (string.IsNullOrWhiteSpace(token)) throw new IOException("Введите токен GitHub или задайте MINECRAFT_PUBLISH_TOKEN.");
            // Opened with no sharing, so a second upload on the same channel fails here instead of
            // interleaving.
            using (FileStream guard = new FileStream(Core.Inside(channel, "upload.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Feed feed = Core.Read<Feed>(Core.Inside(channel, "feed.json")); Core.Validate(feed);
                Release local = feed.versions.FirstOrDefault(delegate(Release x) { return x.id == id; }); if (local == null) throw new IOException("Сначала упакуйте эту версию.");
                string archive = Core.PackageUri(Core.Inside(channel, "feed.json"), local).LocalPath;
                // Refuses to publish an archive whose hash no longer matches the one recorded when
                // packaging.
                if (Core.Hash(archive) != local.sha256) throw new IOException("Локальный архив изменён. Публикация отменена.");
                progress(new ProgressInfo("Подключение к GitHub…", .1));
                Dictionary<string, object> repository = Request(repo, token, "GET", "", null, null);
                if (Convert.ToBoolean(repository["private"])) throw new IOException("Репозиторий должен быть публичным, чтобы игроки скачивали без токена.");
                Feed existing;
                try
                {
                    // Downloads the feed of the current latest release, which the new version will
                    // be added to.
                    existing = TestFeed == null ? Core.Fetch(FeedUrl(repo), CancellationToken.None) : TestFeed(FeedUrl(repo));
                }
                catch (WebException exception)
                {
                    HttpWebResponse response = exception.Response as HttpWebResponse;
                    // Only a 404, meaning nothing has been published yet, starts from an empty
                    // feed; any other failure aborts.
                    if (response == null || response.StatusCode != HttpStatusCode.NotFound) throw;
                    response.Dispose(); existing = new Feed { schema = 1, game_name = "Minecraft Engine", versions = new List<Release>() };
                }
                // Ids compare ignoring case, so "1.0A" blocks "1.0a".
                if (existing.versions.Any(delegate(Release x) { return String.Equals(x.id, id, StringComparison.OrdinalIgnoreCase); })) throw new IOException("Версия уже опубликована на GitHub. Используйте новый номер.");
                string tag = "game-" + id; Dictionary<string, object> release;
                // A missing tag creates a new draft release. An existing draft is reused, so a
                // failed upload can be retried under the same tag.
                try { release = Request(repo, token, "GET", "/releases/tags/" + tag, null, null); }
                catch (FileNotFoundException) { release = Request(repo, token, "POST", "/releases", new { tag_name = tag, name = local.title + " · " + id, body = local.notes, draft = true, prerelease = false }, null); }
                if (!Convert.ToBoolean(release["draft"])) throw new IOException("Тег " + tag + " уже используется опубликованным выпуском.");
                string release_id = Convert.ToString(release["id"], CultureInfo.InvariantCulture);
                // The assets list may deserialize as either an array or an ArrayList; both are
                // read, and a missing list counts as empty.
                object[] old_array = release["assets"] as object[]; ArrayList old_list = release["assets"] as ArrayList;
                IEnumerable<object> old = old_array != null ? old_array.AsEnumerable<object>() : (old_list != null ? old_list.Cast<object>() : Enumerable.Empty<object>());
                // Leftover assets from an earlier attempt are deleted so the fresh uploads do not
                // clash on names.
                foreach (object item in old) { Dictionary<string, object> asset = (Dictionary<string, object>)item; Request(repo, token, "DELETE", "/releases/assets/" + Convert.ToString(asset["id"]), null, null); }
                string asset_name = Path.GetFileName(archive);
                string direct = "https://github.com/" + repo + "/releases/download/" + tag + "/";
                progress(new ProgressInfo("Загрузка сборки в GitHub…", .25));
                Request(repo, token, "POST", "/releases/" + release_id + "/assets?name=" + Uri.EscapeDataString(asset_name), null, archive);
                string launcher = Core.Inside(channel, "Minecraft.Engine.Launcher.exe");
                // The launcher is exported with this repository's latest-feed URL built in, so
                // players follow future releases.
                Core.ExportLauncher(template, launcher, FeedUrl(repo));
                progress(new ProgressInfo("Загрузка лаунчера…", .75));
                Request(repo, token, "POST", "/releases/" + release_id + "/assets?name=Minecraft.Engine.Launcher.exe", null, launcher);
                // A serialize round trip copies the release, so only the copy gets the GitHub
                // download URL and the local entry keeps its own.
                Release remote = Core.Json().Deserialize<Release>(Core.Json().Serialize(local)); remote.url = direct + asset_name;
                // The new version goes first, with the launcher's hash and size taken from the
                // file just uploaded.
                existing.versions.Insert(0, remote); existing.launcher = new LauncherRelease { url = direct + "Minecraft.Engine.Launcher.exe", sha256 = Core.Hash(launcher), size = new FileInfo(launcher).Length };
                // Written to a separate file, so the local feed.json is left as it was.
                Core.Validate(existing); string pending = Core.Inside(channel, "github-feed.json"); Core.Write(pending, existing);
                Request(repo, token, "POST", "/releases/" + release_id + "/assets?name=feed.json", null, pending);
                // Publishing last means the latest-download feed URL only moves to this release
                // once every asset is in place.
                progress(new ProgressInfo("Публикация выпуска…", .9)); Request(repo, token, "PATCH", "/releases/" + release_id, new { draft = false, make_latest = "true" }, null);
                Core.AtomicText(Core.Inside(channel, "published-url.txt"), FeedUrl(repo));
                progress(new ProgressInfo("Опубликовано: " + FeedUrl(repo), 1));
            }
        }
    }
}

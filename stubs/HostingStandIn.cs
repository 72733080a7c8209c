// A stand-in for GitHub and Cloudflare Pages, which can't be reached from this machine.
// It is not GitHub: it keeps repositories, releases and assets in memory for exactly the calls
// that GitHub.Request makes, answers the github.com release downloads, and serves the files of
// each Pages project from the folder that the Wrangler stand-in (stubs/wrangler.js) deploys into.
// The server listens on 127.0.0.1; WebRequest.RegisterPrefix sends the real https addresses there,
// so the program's own HTTP code runs unchanged. It answers only from what was uploaded or deployed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MinecraftLauncher.StandIns
{
    public sealed class HostingStandIn : IWebRequestCreate
    {
        sealed class Asset { public long id; public string name; public byte[] data; }
        sealed class Release { public long id; public string tag, name, body; public bool draft; public List<Asset> assets = new List<Asset>(); }
        sealed class Repository { public bool isPrivate; public List<Release> releases = new List<Release>(); public Release latest; }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Repository> repositories = new Dictionary<string, Repository>(StringComparer.OrdinalIgnoreCase);
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly string token, pages;
        readonly int port;
        long next;

        /// <summary>
        /// token is the only one that the API accepts; pages holds one folder per Pages project.
        /// </summary>
        public HostingStandIn(string token, string pages)
        {
            this.token = token; this.pages = pages;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            foreach (string host in new[] { "api.github.com", "uploads.github.com", "github.com" }) WebRequest.RegisterPrefix("https://" + host + "/", this);
        }

        /// <summary>
        /// Creates an empty repository, as its owner would on github.com.
        /// </summary>
        public void AddRepository(string name, bool isPrivate) { lock (repositories) repositories[name] = new Repository { isPrivate = isPrivate }; }

        /// <summary>
        /// Serves https://PROJECT.pages.dev/ from the project's folder.
        /// </summary>
        public void Pages(string project) { WebRequest.RegisterPrefix("https://" + project + ".pages.dev/", this); }

        /// <summary>
        /// The address's host becomes the first segment of the local path.
        /// </summary>
        public WebRequest Create(Uri uri) { return WebRequest.CreateDefault(new Uri("http://127.0.0.1:" + port + "/" + uri.Host + uri.PathAndQuery)); }

        void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                // A fault of the stand-in answers 500, so that it shows up as a failed call.
                try { lock (repositories) Serve(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                context.Response.Close();
            }
        }

        void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string[] path = request.Url.AbsolutePath.Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
            byte[] body; using (MemoryStream memory = new MemoryStream()) { request.InputStream.CopyTo(memory); body = memory.ToArray(); }
            int status = 404; object reply = null; byte[] file = null;
            if (path[0] == "github.com") file = Download(path);
            else if (path[0].EndsWith(".pages.dev"))
            {
                string local = Path.Combine(pages, path[0].Substring(0, path[0].Length - ".pages.dev".Length), string.Join("/", path.Skip(1)));
                if (File.Exists(local)) file = File.ReadAllBytes(local);
            }
            else if (request.Headers["Authorization"] != "Bearer " + token) status = 401;
            else if (path.Length >= 4 && path[1] == "repos" && repositories.ContainsKey(path[2] + "/" + path[3]))
                reply = Api(repositories[path[2] + "/" + path[3]], request.HttpMethod, path.Skip(4).ToArray(), request.QueryString["name"], body, out status);
            if (file != null) status = 200;
            context.Response.StatusCode = status;
            byte[] data = file ?? (reply == null ? new byte[0] : Encoding.UTF8.GetBytes(json.Serialize(reply)));
            context.Response.ContentType = file != null ? "application/octet-stream" : "application/json; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// The calls of GitHub.Request, below /repos/OWNER/REPO.
        /// </summary>
        object Api(Repository repository, string method, string[] path, string name, byte[] body, out int status)
        {
            status = 200;
            string endpoint = method + " " + string.Join("/", path.Take(2));
            Release release = path.Length >= 2 ? repository.releases.FirstOrDefault(x => x.id.ToString() == path[1]) : null;
            if (endpoint == "GET ") return new Dictionary<string, object> { { "private", repository.isPrivate } };
            if (endpoint == "GET releases/tags" && path.Length == 3)
            {
                release = repository.releases.FirstOrDefault(x => x.tag == path[2]);
                if (release != null) return Describe(release);
            }
            else if (endpoint == "POST releases" && path.Length == 1)
            {
                Dictionary<string, object> created = Fields(body);
                release = new Release { id = ++next, tag = (string)created["tag_name"], name = (string)created["name"], body = (string)created["body"], draft = (bool)created["draft"] };
                if (repository.releases.Any(x => x.tag == release.tag)) { status = 422; return null; }
                repository.releases.Add(release); status = 201; return Describe(release);
            }
            else if (endpoint == "DELETE releases/assets" && path.Length == 3)
            {
                foreach (Release owner in repository.releases)
                    if (owner.assets.RemoveAll(x => x.id.ToString() == path[2]) > 0) { status = 204; return null; }
            }
            else if (endpoint.StartsWith("POST releases/") && path.Length == 3 && path[2] == "assets" && release != null && name != null)
            {
                if (release.assets.Any(x => x.name == name)) { status = 422; return null; }
                Asset asset = new Asset { id = ++next, name = name, data = body };
                release.assets.Add(asset); status = 201; return Describe(asset);
            }
            else if (endpoint.StartsWith("PATCH releases/") && path.Length == 2 && release != null)
            {
                Dictionary<string, object> changed = Fields(body);
                if (changed.ContainsKey("draft")) release.draft = (bool)changed["draft"];
                if (!release.draft && changed.ContainsKey("make_latest") && (string)changed["make_latest"] == "true") repository.latest = release;
                return Describe(release);
            }
            status = 404; return null;
        }

        /// <summary>
        /// Only the JSON calls read the body as fields; an asset's body is its content.
        /// </summary>
        Dictionary<string, object> Fields(byte[] body) { return json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)); }

        /// <summary>
        /// github.com/OWNER/REPO/releases/latest/download/NAME and
        /// github.com/OWNER/REPO/releases/download/TAG/NAME, for published releases of public
        /// repositories, as an anonymous player sees them.
        /// </summary>
        byte[] Download(string[] path)
        {
            Repository repository;
            if (path.Length != 7 || path[3] != "releases" || !repositories.TryGetValue(path[1] + "/" + path[2], out repository) || repository.isPrivate) return null;
            Release release = path[4] == "latest" && path[5] == "download" ? repository.latest : path[4] == "download" ? repository.releases.FirstOrDefault(x => x.tag == path[5] && !x.draft) : null;
            Asset asset = release == null ? null : release.assets.FirstOrDefault(x => x.name == path[6]);
            return asset == null ? null : asset.data;
        }

        static Dictionary<string, object> Describe(Release release)
        {
            return new Dictionary<string, object> { { "id", release.id }, { "tag_name", release.tag }, { "name", release.name }, { "body", release.body }, { "draft", release.draft }, { "assets", release.assets.Select(Describe).ToArray() } };
        }

        static Dictionary<string, object> Describe(Asset asset) { return new Dictionary<string, object> { { "id", asset.id }, { "name", asset.name }, { "size", asset.data.Length } }; }
    }
}

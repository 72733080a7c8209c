/*
 * Runs the launcher executable as either a command-line tool or a WPF application, chosen by the
 * arguments. Main checks the flags in a fixed order: launcher self-update, export, publish,
 * install and verify. The first flag present wins, and with none of them control passes to Windows
 * for the GUI. Every mode reports through Log, which writes to the console and, once --log has
 * been handled, to a file. Any exception ends in one handler that prints the message, logs it,
 * saves it as last-error.txt and returns exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace MinecraftLauncher
{
    public static class Program
    {
        /// <summary>
        /// Serializes the file appends in Log so that progress callbacks arriving from several
        /// threads cannot interleave their writes.
        /// </summary>
        private static readonly object logLock = new object();
        /// <summary>
        /// Stays null until Main handles --log, so messages logged before that point reach only the
        /// console.
        /// </summary>
        private static string logPath;
        /// <summary>
        /// Each file line gets a UTC timestamp in the "u" sortable pattern. The console line is
        /// printed without one.
        /// </summary>
        private static void Log(string message) { Console.WriteLine(message); if (logPath != null) lock (logLock) File.AppendAllText(logPath, DateTime.UtcNow.ToString("u") + " " + message + Environment.NewLine, Core.Utf8); }
        /// <summary>
        /// Returns the argument that follows the first exact match of key. For {"--root", "D:\\mc"}
        /// it returns "D:\\mc". If the key is missing, or is the last argument, it returns
        /// fallback.
        /// </summary>
        public static string Option(string[] args, string key, string fallback) { int i = Array.IndexOf(args, key); return i < 0 || i + 1 >= args.Length ? fallback : args[i + 1]; }
        [STAThread]
        public static int Main(string[] args)
        {
            // Sets TLS 1.2 for ServicePointManager-based connections before any mode touches the
            // network.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                // Creates the log's directory and empties the file, then sets logPath, so each run
                // starts with a fresh log.
                string log = Option(args, "--log", null); if (log != null) { string path = Path.GetFullPath(log); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, "", Core.Utf8); logPath = path; }
                if (args.Contains("--apply-launcher-update"))
                {
                    // Flags are found anywhere, but this mode reads positions directly: flag,
                    // parent process id, source file, target file. Any other argument count is
                    // rejected.
                    if (args.Length != 4) throw new IOException("Некорректная команда обновления лаунчера.");
                    int parent = int.Parse(args[1]);
                    // Waits up to 30 seconds for the old launcher to exit so that its executable
                    // is no longer locked. GetProcessById throws ArgumentException when that
                    // process has already exited, which counts as success.
                    try { using (Process process = Process.GetProcessById(parent)) if (!process.WaitForExit(30000)) throw new IOException("Закройте предыдущий лаунчер."); } catch (ArgumentException) { }
                    string source = Path.GetFullPath(args[2]), target = Path.GetFullPath(args[3]), temp = target + ".update.tmp";
                    // Copies into a temp file beside the target and compares hashes before
                    // touching the target. A bad copy therefore leaves the existing launcher in
                    // place.
                    File.Copy(source, temp, true);
                    if (Core.Hash(temp) != Core.Hash(source)) throw new IOException("Ошибка записи обновления.");
                    // File.Replace keeps the old executable as target.previous.
                    if (File.Exists(target)) File.Replace(temp, target, target + ".previous");
                    else File.Move(temp, target);
                    Process.Start(new ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = true });
                    return 0;
                }
                if (args.Contains("--export-launcher"))
                {
                    // The exported file is always named "Minecraft Engine Launcher.exe" and is
                    // taken from the folder of the running executable.
                    Core.ExportLauncher(Path.Combine(Path.GetDirectoryName(UI.Exe), "Minecraft Engine Launcher.exe"), Option(args, "--output", null), Option(args, "--source", null));
                    Log("Launcher exported.");
                    return 0;
                }
                if (args.Contains("--publish"))
                {
                    // The build defaults to the executable's folder, and the channel defaults to a
                    // "channel" subfolder of the build.
                    string build = Option(args, "--build", Path.GetDirectoryName(UI.Exe));
                    string channel = Option(args, "--channel", Path.Combine(build, "channel"));
                    string republish = Option(args, "--version", null), notes = Option(args, "--notes-file", null), githubRepository = Option(args, "--github", null), cloudflareProject = Option(args, "--cloudflare", null);
                    // GitHub and Cloudflare cannot both be targets in one run.
                    if (cloudflareProject != null && githubRepository != null) throw new IOException("Выберите один хостинг для публикации.");
                    // --upload-only skips rebuilding the local catalog and uploads what is already
                    // there. The title defaults to the --version value.
                    if (!args.Contains("--upload-only")) Core.Publish(build, channel, republish, Option(args, "--title", republish), notes == null ? "" : File.ReadAllText(notes, Core.Utf8));
                    // The MINECRAFT_PUBLISH_TOKEN environment variable takes precedence over the
                    // token saved in the publisher settings.
                    if (githubRepository != null) GitHub.Upload(build, channel, republish, githubRepository, Environment.GetEnvironmentVariable("MINECRAFT_PUBLISH_TOKEN") ?? StoredToken(), Path.Combine(Path.GetDirectoryName(UI.Exe), "Minecraft Engine Launcher.exe"), delegate(ProgressInfo p) { Log(p.text); });
                    if (cloudflareProject != null) Cloudflare.Upload(channel, republish, Path.Combine(Path.GetDirectoryName(UI.Exe), "Minecraft Engine Launcher.exe"), cloudflareProject, Option(args, "--cloudflare-account", null), Option(args, "--wrangler", null), delegate(ProgressInfo p) { Log(p.text); }, args.Contains("--first-upload"));
                    Log(cloudflareProject != null ? "Published: " + Cloudflare.FeedUrl(cloudflareProject) : githubRepository == null ? "Local catalog published." : "Published: " + GitHub.FeedUrl(githubRepository));
                    return 0;
                }
                if (args.Contains("--install"))
                {
                    string source = Option(args, "--source", null); string root = Core.FullRoot(Option(args, "--root", null));
                    Feed feed = Core.Fetch(source, System.Threading.CancellationToken.None);
                    // Without --version the first feed entry is installed. An empty feed yields
                    // "", so no release matches and the next check throws.
                    string id = Option(args, "--version", feed.versions.Count == 0 ? "" : feed.versions[0].id);
                    Release release = feed.versions.FirstOrDefault(delegate(Release x) { return x.id == id; });
                    if (release == null) throw new IOException("Версия не найдена: " + id);
                    Core.Install(root, source, release, System.Threading.CancellationToken.None, delegate(ProgressInfo p) { Log(p.text); });
                    Log("Installed: " + release.id);
                    return 0;
                }
                if (args.Contains("--verify"))
                {
                    bool ok = Core.Verify(Core.FullRoot(Option(args, "--root", null)), delegate(ProgressInfo p) { Log(p.text); });
                    Log(ok ? "Verification passed." : "Verification failed.");
                    // Exit code 2 means verification ran but failed, which keeps it separate from
                    // code 1 for an exception.
                    return ok ? 0 : 2;
                }
                return Windows(args);
            }
            catch (Exception ex)
            {
                // Reports the innermost exception's message rather than a wrapper's.
                string message = ex.GetBaseException().Message;
                Console.Error.WriteLine(message);
                // Logging and saving the error are wrapped separately so that a failure there
                // cannot replace the original message.
                try { Log("ERROR: " + message); } catch { }
                try { Core.AtomicText(Path.Combine(UI.AppFolder("MinecraftEnginePublisher"), "last-error.txt"), message); } catch { }
                // A message box is shown only for argument-less starts, which are GUI launches;
                // command-line runs rely on stderr and the exit code.
                if (args.Length == 0) ShowError(message);
                return 1;
            }
        }
        /// <summary>
        /// The WPF part lives in its own method so that a host without WPF can still run the
        /// command-line modes of Main.
        /// </summary>
        private static int Windows(string[] args)
        {
            System.Windows.Application app = new System.Windows.Application();
            app.ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
            if (args.Contains("--check") || args.Contains("--preview"))
            {
                // --check and --preview build both windows without calling Run. Explicit shutdown
                // stops a window close from ending the application.
                app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                System.Windows.Window launcher = UI.Window("Launcher.xaml"), publisher = UI.Window("Publisher.xaml");
                // The publisher screenshot is written as publisher.png in the same folder as the
                // launcher image.
                if (args.Contains("--preview")) { string path = Option(args, "--preview", null); UI.Capture(launcher, path); UI.Capture(publisher, Path.Combine(Path.GetDirectoryName(path), "publisher.png")); }
                else { launcher.Close(); publisher.Close(); }
                return 0;
            }
            // Marking the exception handled shows it in a message box and keeps the GUI running
            // instead of letting it crash.
            app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                System.Windows.MessageBox.Show(e.Exception.GetBaseException().Message, "Minecraft Engine");
                e.Handled = true;
            };
            // The same EXE shows the publisher when it is started under Core.PublisherName.
            if (string.Equals(Path.GetFileName(UI.Exe), Core.PublisherName, StringComparison.OrdinalIgnoreCase)) new Publisher().Show();
            else new Player().Show();
            // Run blocks until the last window closes, as set by OnLastWindowClose.
            app.Run(); return 0;
        }
        private static void ShowError(string message) { System.Windows.MessageBox.Show(message, "Minecraft Engine", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand); }
        /// <summary>
        /// Returns null when settings.json is absent or holds no credential. Otherwise it
        /// Base64-decodes the value, unprotects it with DPAPI for the current user only and decodes
        /// the result as UTF-8.
        /// </summary>
        private static string StoredToken()
        {
            string path = Path.Combine(UI.AppFolder("MinecraftEnginePublisher"), "settings.json");
            if (!File.Exists(path)) return null;
            PublisherSettings settings = Core.Read<PublisherSettings>(path);
            if (string.IsNullOrEmpty(settings.credential)) return null;
            return Core.Utf8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(settings.credential), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
    }
}

/*
 * Calls Program.Main through Data.Run with each mode's arguments and checks what that mode leaves
 * behind: the channel after --publish, the game folder and log after --install, the exit code of
 * --verify, the exported launcher bytes, and the swapped files after --apply-launcher-update.
 * Installs are done once from a feed.json path and once from a ChannelServer. The verify test
 * changes an installed file to get a failing exit code.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MinecraftLauncher.Tests
{
    /// <summary>
    /// One test for each command-line mode of Program.Main, run the way a user runs it.
    /// </summary>
    public class CommandLineTests
    {
        [Fact]
        public void PublishPacksTheBuildIntoTheChannel()
        {
            string build = Data.Build("1.0"), channel = Path.Combine(Data.Folder(), "channel");
            Assert.Equal(0, Data.Publish(build, channel, "1.0"));
            Feed feed = Core.Read<Feed>(Path.Combine(channel, "feed.json"));
            Release release = Assert.Single(feed.versions);
            Assert.Equal("Версия 1.0", release.title);
            Assert.Equal("Что нового в 1.0", release.notes);
            // The ordinal sort fixes the order; the six names are the four of Core.Required plus
            // the README.md and licence that Data.Build writes.
            Assert.Equal(new[] { "README.md", "engine.example.toml", "licenses/engine.txt", "minecraft_engine.exe", "minecraft_server.exe", "weapon_pose_editor.exe" }, release.files.Keys.OrderBy(x => x, System.StringComparer.Ordinal));
            string package = Path.Combine(channel, release.url);
            // The package name is the version, a dash, the first 12 hex characters of its SHA-256
            // and .zip; a hash starting 0123456789abcdef gives packages/1.0-0123456789ab.zip.
            Assert.Equal("packages/1.0-" + release.sha256.Substring(0, 12) + ".zip", release.url);
            // The feed's hash and size must describe the package file actually on disk.
            Assert.Equal(release.sha256, Core.Hash(package));
            Assert.Equal(new FileInfo(package).Length, release.size);
        }

        [Fact]
        public void InstallFromTheFeedPathWritesTheLog()
        {
            // The logs subfolder does not exist yet, so the run has to create it for the final
            // assertion to pass.
            string build, channel = Data.Channel("1.0", out build), root = Path.Combine(Data.Folder(), "game"), log = Path.Combine(Data.Folder(), "logs", "run.log");
            Assert.Equal(0, Data.Run("--install", "--source", Path.Combine(channel, "feed.json"), "--root", root, "--log", log));
            Data.SameFiles(build, root);
            // An install into a folder with no engine.toml gets a copy of engine.example.toml.
            Assert.Equal(File.ReadAllText(Path.Combine(build, "engine.example.toml")), File.ReadAllText(Path.Combine(root, "engine.toml")));
            // installed.json under .launcher records the id of the installed version.
            Assert.Equal("1.0", Core.Read<Installed>(Path.Combine(root, ".launcher", "installed.json")).id);
            Assert.Contains("Installed: 1.0", File.ReadAllText(log));
        }

        [Fact]
        public void InstallFromTheChannelServer()
        {
            string build, channel = Data.Channel("1.0", out build), root = Path.Combine(Data.Folder(), "game");
            // The port passed is 0 and the real one is read back from server.Port; the using block
            // stops the server after the install.
            using (ChannelServer server = new ChannelServer(channel, 0, true))
                Assert.Equal(0, Data.Install("http://127.0.0.1:" + server.Port + "/feed.json", root));
            Data.SameFiles(build, root);
        }

        [Fact]
        public void VerifyFailsAfterAFileIsChanged()
        {
            string build, channel = Data.Channel("1.0", out build), root = Path.Combine(Data.Folder(), "game");
            Assert.Equal(0, Data.Install(Path.Combine(channel, "feed.json"), root));
            Assert.Equal(0, Data.Run("--verify", "--root", root));
            // Appending one character changes the file's hash, so --verify must now report a
            // mismatch.
            File.AppendAllText(Path.Combine(root, "minecraft_server.exe"), "!");
            // Verify failure returns 2, a different code from the 1 that Hosting.Refused expects
            // from refused runs.
            Assert.Equal(2, Data.Run("--verify", "--root", root));
        }

        [Fact]
        public void ExportLauncherAppendsTheFeedOnce()
        {
            string folder = Data.Folder(), first = Path.Combine(folder, "first.exe"), second = Path.Combine(folder, "second.exe");
            // The template is the launcher next to UI.Exe, and every exported copy must begin with
            // exactly these bytes.
            byte[] original = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(UI.Exe), Core.LauncherName));
            Assert.Equal(0, Data.Run("--export-launcher", "--output", first, "--source", "https://example.org/feed.json"));
            // An exported copy used as the template again loses its old settings.
            Core.ExportLauncher(first, second, "https://example.org/other.json");
            foreach (string exported in new[] { first, second })
            {
                byte[] bytes = File.ReadAllBytes(exported);
                Assert.Equal(original, bytes.Take(original.Length));
                string tail = Encoding.UTF8.GetString(bytes, original.Length, bytes.Length - original.Length);
                Assert.StartsWith(Core.ConfigMarker, tail);
                // IndexOf equals LastIndexOf only when the marker occurs once, so exporting from
                // first did not stack a second settings block.
                Assert.Equal(tail.IndexOf(Core.ConfigMarker), tail.LastIndexOf(Core.ConfigMarker));
                // The text after the marker is read as Settings, and its feed must be the address
                // given to that particular export.
                Assert.Equal(exported == first ? "https://example.org/feed.json" : "https://example.org/other.json", Core.Json().Deserialize<Settings>(tail.Substring(Core.ConfigMarker.Length)).feed);
            }
        }

        [Fact]
        public void ApplyLauncherUpdateReplacesTheTargetAndKeepsThePrevious()
        {
            string folder = Data.Folder(), source = Path.Combine(folder, "new-launcher"), target = Path.Combine(folder, "launcher"), started = Path.Combine(folder, "started");
            // The new launcher is a script here; the helper starts it once it stands in place.
            File.WriteAllText(source, "#!/bin/sh\necho started > '" + started + "'\n");
            // The script must be executable for the helper to start it.
            using (Process chmod = Process.Start("chmod", "+x '" + source + "'")) chmod.WaitForExit();
            File.WriteAllText(target, "old launcher");
            int parent;
            // Starting and waiting for a short-lived process gives the id of a parent that no
            // longer runs.
            using (Process exited = Process.Start("true")) { exited.WaitForExit(); parent = exited.Id; }
            Assert.Equal(0, Data.Run("--apply-launcher-update", parent.ToString(), source, target));
            Assert.Equal(File.ReadAllText(source), File.ReadAllText(target));
            // The old target is kept beside the new one as target.previous.
            Assert.Equal("old launcher", File.ReadAllText(target + ".previous"));
            // The script is started in the background, so the test polls up to 100 times 50 ms,
            // about 5 seconds, for its marker file.
            for (int i = 0; i < 100 && !File.Exists(started); i++) System.Threading.Thread.Sleep(50);
            Assert.True(File.Exists(started));
        }
    }
}

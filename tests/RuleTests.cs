/*
 * Checks the rules beneath the command line: Core.Validate on catalogs, Core.SafeName on file
 * names, Core.FullRoot and Core.Inside on paths, and install refusals that must leave the previous
 * version in place. It also covers recovery of a stopped install by --verify, keeping a user's
 * engine.toml, and which requests ChannelServer answers. Most tests build a real channel with
 * Data.Channel and then break one thing, so a failure points at that single rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MinecraftLauncher.Tests
{
    /// <summary>
    /// The rules that publishing, installing and serving rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Each call deserializes feed.json again, giving an independent Feed that can be changed
        /// freely.
        /// </summary>
        static Feed Catalog(string channel) { return Core.Read<Feed>(Path.Combine(channel, "feed.json")); }

        [Fact]
        public void ValidateRefusesABrokenCatalog()
        {
            string build, channel = Data.Channel("v1.0", out build);
            // The unchanged catalog must pass first, otherwise the Throws checks below would prove
            // nothing.
            Core.Validate(Catalog(channel));
            // Each entry breaks one rule: an unknown schema, a second version whose id differs
            // only in case, an id holding a path, a missing required file, a name that may not
            // ship, a malformed hash, a single part one byte shorter than the package, and a
            // launcher entry of size 0.
            var broken = new List<Action<Feed>>
            {
                f => f.schema = 2,
                f => f.versions.Add(Core.Json().Deserialize<Release>(Core.Json().Serialize(f.versions[0]).Replace("\"v1.0\"", "\"V1.0\""))),
                f => f.versions[0].id = "../v1.0",
                f => f.versions[0].files.Remove("weapon_pose_editor.exe"),
                f => f.versions[0].files.Add("AGENTS.md", f.versions[0].sha256),
                f => f.versions[0].sha256 = "abc",
                f => f.versions[0].parts = new List<PackagePart> { new PackagePart { url = "packages/0000.bin", sha256 = f.versions[0].sha256, size = f.versions[0].size - 1 } },
                f => f.launcher = new LauncherRelease { url = "launcher.exe", sha256 = f.versions[0].sha256, size = 0 },
            };
            // Each change works on its own fresh copy, so one broken rule never hides another.
            foreach (Action<Feed> change in broken)
            {
                Feed feed = Catalog(channel); change(feed);
                Assert.Throws<InvalidDataException>(() => Core.Validate(feed));
            }
        }

        /// <summary>
        /// Allowed are shipped top-level names in any letter case, .txt and .md notes, and one
        /// level under licenses/. Refused are names such as AGENTS.md, unknown executables, deeper
        /// or other folders, parent steps, backslashes, drive prefixes, the empty string and null.
        /// </summary>
        [Theory]
        [InlineData("minecraft_engine.exe", true), InlineData("Engine.Example.TOML", true), InlineData("ОБНОВЛЕНИЕ.txt", true), InlineData("CHANGES.md", true), InlineData("licenses/zlib-1.3.txt", true)]
        [InlineData("AGENTS.md", false), InlineData("CLAUDE.md", false), InlineData("other.exe", false), InlineData("licenses/sub/a.txt", false), InlineData("docs/a.md", false)]
        [InlineData("../README.md", false), InlineData("licenses\\a.txt", false), InlineData("C:README.md", false), InlineData("", false), InlineData(null, false)]
        public void SafeNameAllowsOnlyShippedNames(string name, bool safe)
        {
            Assert.Equal(safe, Core.SafeName(name));
        }

        [Fact]
        public void FullRootAndInsideKeepPathsInTheFolder()
        {
            string parent = Data.Folder(), root = Path.Combine(parent, "Game");
            // A blank root and a filesystem root are both refused.
            Assert.Throws<IOException>(() => Core.FullRoot(" "));
            Assert.Throws<IOException>(() => Core.FullRoot(Path.GetPathRoot(parent)));
            // A trailing separator is dropped from the full root.
            Assert.Equal(root, Core.FullRoot(root + Path.DirectorySeparatorChar));
            // Inside turns forward slashes into the system separator below root.
            Assert.Equal(Path.Combine(root, "licenses", "a.txt"), Core.Inside(root, "licenses/a.txt"));
            Assert.Throws<IOException>(() => Core.Inside(root, "../x"));
            // Game2 begins with the root's own name Game, so only a check on whole folder names
            // refuses this path.
            Assert.Throws<IOException>(() => Core.Inside(root, "../Game2/x"));
            // An absolute path outside root is refused as well.
            Assert.Throws<IOException>(() => Core.Inside(root, parent));
            Directory.CreateDirectory(Path.Combine(parent, "elsewhere"));
            Directory.CreateDirectory(root);
            // ln -s makes logs a symbolic link leading out of root; Inside must refuse paths
            // through it, with junction in the message.
            using (var link = System.Diagnostics.Process.Start("ln", "-s '" + Path.Combine(parent, "elsewhere") + "' '" + Path.Combine(root, "logs") + "'")) link.WaitForExit();
            Assert.Contains("junction", Assert.Throws<IOException>(() => Core.Inside(root, "logs/game.log")).Message);
        }

        /// <summary>
        /// Installs 1.0, then tries 2.0 from a changed channel; the game folder stays at 1.0.
        /// </summary>
        static void RefusedOverFirstVersion(Action<string, Release> damage)
        {
            string build, channel = Data.Channel("1.0", out build), root = Path.Combine(Data.Folder(), "game");
            Assert.Equal(0, Data.Install(Path.Combine(channel, "feed.json"), root));
            Assert.Equal(0, Data.Publish(Data.Build("2.0"), channel, "2.0"));
            // versions[0] is 2.0 because the feed lists the newest version first; the damaged feed
            // is written back over feed.json.
            Feed feed = Catalog(channel); damage(channel, feed.versions[0]); Core.Write(Path.Combine(channel, "feed.json"), feed);
            // Asking for 2.0 must return 1 and leave the 1.0 files, the installed id and a passing
            // --verify.
            Assert.Equal(1, Data.Install(Path.Combine(channel, "feed.json"), root, "2.0"));
            Data.SameFiles(build, root);
            Assert.Equal("1.0", Core.Read<Installed>(Path.Combine(root, ".launcher", "installed.json")).id);
            Assert.Equal(0, Data.Run("--verify", "--root", root));
        }

        [Fact]
        public void InstallRefusesADamagedArchive()
        {
            RefusedOverFirstVersion((channel, release) =>
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(channel, release.url));
                // Flipping all bits of the middle byte changes the archive, so it no longer
                // matches the hash in the catalog.
                bytes[bytes.Length / 2] ^= 0xFF;
                File.WriteAllBytes(Path.Combine(channel, release.url), bytes);
            });
        }

        [Fact]
        public void InstallRefusesAnEntryNotInTheCatalog()
        {
            // Without README.md in files, the archive holds an entry that the catalog does not
            // list.
            RefusedOverFirstVersion((channel, release) => release.files.Remove("README.md"));
        }

        [Fact]
        public void VerifyRecoversAnInterruptedInstall()
        {
            string build, channel = Data.Channel("1.0", out build), root = Path.Combine(Data.Folder(), "game");
            Assert.Equal(0, Data.Install(Path.Combine(channel, "feed.json"), root));
            // The state an install leaves when it stops while copying: the journal and backups
            // are written, one file is overwritten and one new file is added.
            Directory.CreateDirectory(Path.Combine(root, ".launcher", "rollback"));
            File.Copy(Path.Combine(root, "minecraft_engine.exe"), Path.Combine(root, ".launcher", "rollback", "minecraft_engine.exe"));
            File.WriteAllText(Path.Combine(root, "minecraft_engine.exe"), "half of 2.0");
            File.WriteAllText(Path.Combine(root, "CHANGES.md"), "2.0");
            // The journal marks the engine as existing before and CHANGES.md as new; the asserts
            // below expect the first restored from rollback and the second deleted.
            Core.Write(Path.Combine(root, ".launcher", "transaction.json"), new[] { new Change { name = "minecraft_engine.exe", existed = true }, new Change { name = "CHANGES.md", existed = false } });
            Assert.Equal(0, Data.Run("--verify", "--root", root));
            Data.SameFiles(build, root);
            Assert.False(File.Exists(Path.Combine(root, "CHANGES.md")));
            // The journal is gone once recovery is done.
            Assert.False(File.Exists(Path.Combine(root, ".launcher", "transaction.json")));
        }

        [Fact]
        public void ReinstallKeepsTheUsersEngineToml()
        {
            string build, channel = Data.Channel("1.0", out build), root = Path.Combine(Data.Folder(), "game");
            Assert.Equal(0, Data.Install(Path.Combine(channel, "feed.json"), root));
            // This stands for a user's own edit after the first install.
            File.WriteAllText(Path.Combine(root, "engine.toml"), "fov = 100");
            string second = Data.Build("2.0");
            Assert.Equal(0, Data.Publish(second, channel, "2.0"));
            Assert.Equal(0, Data.Install(Path.Combine(channel, "feed.json"), root));
            // Every 2.0 file is in place, yet engine.toml keeps the user's text instead of a fresh
            // copy of engine.example.toml.
            Data.SameFiles(second, root);
            Assert.Equal("fov = 100", File.ReadAllText(Path.Combine(root, "engine.toml")));
            Assert.Equal("2.0", Core.Read<Installed>(Path.Combine(root, ".launcher", "installed.json")).id);
        }

        /// <summary>
        /// Sends one raw request over TCP, ending the headers with a blank line, and returns only
        /// the status line, so malformed requests that a regular HTTP client would not send can be
        /// tried.
        /// </summary>
        static string Ask(int port, string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] data = Encoding.ASCII.GetBytes(request + "\r\n\r\n");
                stream.Write(data, 0, data.Length);
                return new StreamReader(stream).ReadLine();
            }
        }

        [Fact]
        public void ChannelServerServesOnlyTheCatalogAndPackages()
        {
            // A folder without a published channel is refused when the server is constructed.
            Assert.Throws<IOException>(() => new ChannelServer(Data.Folder(), 0, true));
            string build, channel = Data.Channel("1.0", out build);
            string package = Catalog(channel).versions[0].url;
            using (ChannelServer server = new ChannelServer(channel, 0, true))
            {
                // The query string is ignored when feed.json is matched.
                Assert.Equal("HTTP/1.1 200 OK", Ask(server.Port, "GET /feed.json?v=2 HTTP/1.1"));
                Assert.Equal("HTTP/1.1 200 OK", Ask(server.Port, "GET /" + package + " HTTP/1.1"));
                // Each of these must get 404: a POST, a publish.lock name, a path climbing out of
                // packages, a name starting with a dot, a missing package, and a request line with
                // no HTTP version.
                foreach (string refused in new[] { "POST /feed.json HTTP/1.1", "GET /publish.lock HTTP/1.1", "GET /packages/../feed.json HTTP/1.1", "GET /packages/.x.zip HTTP/1.1", "GET /packages/missing.zip HTTP/1.1", "GET /feed.json" })
                    Assert.Equal("HTTP/1.1 404 Not Found", Ask(server.Port, refused));
            }
        }
    }
}

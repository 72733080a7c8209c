using System;
using System.IO;
using System.Linq;
using Xunit;

// Program.Main keeps its log path in a static field, and the stand-ins register process-wide
// address prefixes, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinecraftLauncher.Tests
{
    /// <summary>
    /// Made-up builds and channels in a temporary folder, and the command line as a user types it.
    /// </summary>
    static class Data
    {
        public static string Folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A build with the four files of Core.Required, a README.md and a licence; each file's
        /// text names the build, so two builds never share a hash.
        /// </summary>
        public static string Build(string name)
        {
            string build = Path.Combine(Folder(), "build");
            Directory.CreateDirectory(Path.Combine(build, "licenses"));
            foreach (string file in Core.Required) File.WriteAllText(Path.Combine(build, file), file + " of " + name);
            File.WriteAllText(Path.Combine(build, "README.md"), "# " + name);
            File.WriteAllText(Path.Combine(build, "licenses", "engine.txt"), "licence of " + name);
            return build;
        }

        public static int Run(params string[] args) { return Program.Main(args); }

        /// <summary>
        /// The --publish command line for one version, with its title and notes, followed by more.
        /// </summary>
        public static string[] PublishArgs(string build, string channel, string id, params string[] more)
        {
            string notes = Path.Combine(Folder(), "notes.txt");
            File.WriteAllText(notes, "Что нового в " + id);
            return new[] { "--publish", "--build", build, "--channel", channel, "--version", id, "--title", "Версия " + id, "--notes-file", notes }.Concat(more).ToArray();
        }

        public static int Publish(string build, string channel, string id, params string[] more) { return Run(PublishArgs(build, channel, id, more)); }

        /// <summary>
        /// A channel with one published version of a fresh build; returns the channel folder.
        /// </summary>
        public static string Channel(string id, out string build)
        {
            build = Build(id);
            string channel = Path.Combine(Folder(), "channel");
            Assert.Equal(0, Publish(build, channel, id));
            return channel;
        }

        public static int Install(string source, string root, string id = null)
        {
            return id == null ? Run("--install", "--source", source, "--root", root) : Run("--install", "--source", source, "--root", root, "--version", id);
        }

        /// <summary>
        /// Every file of the build stands in the game folder with the same content.
        /// </summary>
        public static void SameFiles(string build, string root)
        {
            foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
                Assert.Equal(Core.Hash(file), Core.Hash(Path.Combine(root, file.Substring(build.Length + 1))));
        }
    }
}

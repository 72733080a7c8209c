using System;
using System.IO;
using System.Linq;
using MinecraftLauncher.StandIns;
using Xunit;

namespace MinecraftLauncher.Tests
{
    /// <summary>
    /// The one stand-in for GitHub and Cloudflare Pages of this test run: the addresses it
    /// registers stay registered for the whole process. Each test uses names of its own.
    /// </summary>
    static class Hosting
    {
        public const string Token = "github_pat_stand-in";
        public static readonly string Pages = Data.Folder();
        public static readonly HostingStandIn Server = new HostingStandIn(Token, Pages);
        public static readonly string Wrangler = Stubs();

        /// <summary>
        /// Puts stubs/ first on PATH, where Cloudflare.Run finds node.exe, and copies
        /// stubs/wrangler.js into Pages, where it deploys the projects that Server serves.
        /// </summary>
        static string Stubs()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            folder = Path.Combine(folder, "stubs");
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            string wrangler = Path.Combine(Pages, "wrangler.js");
            File.Copy(Path.Combine(folder, "wrangler.js"), wrangler);
            return wrangler;
        }

        public static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }

        /// <summary>
        /// Runs Program.Main with a log and returns the log's text; the run must fail.
        /// </summary>
        public static string Refused(params string[] args)
        {
            string log = Path.Combine(Data.Folder(), "run.log");
            Assert.Equal(1, Data.Run(args.Concat(new[] { "--log", log }).ToArray()));
            return File.ReadAllText(log);
        }
    }
}

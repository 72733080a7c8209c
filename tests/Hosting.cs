using System;
using System.IO;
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

        public static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }

        /// <summary>
        /// Runs Program.Main with a log and returns the log's text; the run must fail.
        /// </summary>
        public static string Refused(params string[] args)
        {
            string log = Path.Combine(Data.Folder(), "run.log");
            string[] all = new string[args.Length + 2];
            args.CopyTo(all, 0); all[args.Length] = "--log"; all[args.Length + 1] = log;
            Assert.Equal(1, Data.Run(all));
            return File.ReadAllText(log);
        }
    }
}

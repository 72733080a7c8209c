/*
 * Drives --publish --cloudflare end to end against Hosting.Server and the Wrangler script, then
 * reads the published feed back from its pages.dev address and installs from it. Each test first
 * calls Project, which makes a fresh project name, registers its pages.dev prefix with the server
 * and signs Account in through Cloudflare.Login. Upload then builds the Cloudflare part of the
 * command line that Data.Publish or Data.PublishArgs appends. Public fetches the feed the way an
 * installer would, so the assertions check what a player sees rather than the local channel.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MinecraftLauncher.Tests
{
    /// <summary>
    /// --publish --cloudflare through the Wrangler and Pages stand-ins, and --install from what
    /// they published.
    /// </summary>
    public class CloudflareTests
    {
        /// <summary>
        /// Account id used by Project's login and by Upload; UploadNeedsASignInThatLoginRecords
        /// swaps it for an unseen id to get a run without a sign-in.
        /// </summary>
        const string Account = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// The pages.dev prefix has to be registered before any fetch, or requests to that address
        /// are not routed to Hosting.Server.
        /// </summary>
        static string Project()
        {
            string project = Hosting.Unique("game-");
            Hosting.Server.Pages(project);
            Cloudflare.Login(Hosting.Wrangler, Account, delegate { });
            return project;
        }

        /// <summary>
        /// Extra arguments such as --first-upload or --upload-only go after the Cloudflare options.
        /// </summary>
        static string[] Upload(string project, params string[] more)
        {
            return new[] { "--cloudflare", project, "--cloudflare-account", Account, "--wrangler", Hosting.Wrangler }.Concat(more).ToArray();
        }

        static Feed Public(string project) { return Core.Fetch(Cloudflare.FeedUrl(project), CancellationToken.None); }

        [Fact]
        public void FirstUploadThenInstallFromPages()
        {
            string project = Project(), build = Data.Build("1.0"), channel = Path.Combine(Data.Folder(), "channel"), root = Path.Combine(Data.Folder(), "game");
            // An engine that does not compress below Cloudflare.ChunkSize makes a package of two parts.
            byte[] engine = new byte[Cloudflare.ChunkSize + 65536];
            // Seed 1 gives the same bytes on every run, and random data barely compresses.
            new Random(1).NextBytes(engine);
            File.WriteAllBytes(Path.Combine(build, "minecraft_engine.exe"), engine);
            Assert.Equal(0, Data.Publish(build, channel, "1.0", Upload(project, "--first-upload")));
            Feed feed = Public(project);
            Release release = Assert.Single(feed.versions);
            Assert.Equal(2, release.parts.Count);
            // The public feed's whole-package hash must equal the one in the local channel's
            // feed.json, even though the package travels as two parts.
            Assert.Equal(Core.Read<Feed>(Path.Combine(channel, "feed.json")).versions[0].sha256, release.sha256);
            // The launcher hash is compared with the copy the test expects in the channel's
            // cloudflare-upload folder.
            Assert.Equal(Core.Hash(Path.Combine(channel, "cloudflare-upload", "Minecraft.Engine.Launcher.exe")), feed.launcher.sha256);
            // Install reads only the public feed, so a match in SameFiles shows that both parts
            // were fetched and put back together.
            Assert.Equal(0, Data.Install(Cloudflare.FeedUrl(project), root));
            Data.SameFiles(build, root);
        }

        [Fact]
        public void ASecondVersionKeepsTheFirstAndClashesAreRefused()
        {
            string project = Project(), channel = Path.Combine(Data.Folder(), "channel");
            Assert.Equal(0, Data.Publish(Data.Build("1.0"), channel, "1.0", Upload(project, "--first-upload")));
            Assert.Equal(0, Data.Publish(Data.Build("2.0"), channel, "2.0", Upload(project)));
            // The feed lists the newest version first and still holds 1.0 after 2.0 is deployed.
            Assert.Equal(new[] { "2.0", "1.0" }, Public(project).versions.Select(x => x.id));
            // --first-upload against a project that already has versions must fail;
            // Hosting.Refused checks for exit code 1 and returns the log text.
            Assert.Contains("Первая публикация допустима только в пустой Pages проект", Hosting.Refused(Data.PublishArgs(Data.Build("3.0"), channel, "3.0", Upload(project, "--first-upload"))));
            // Another channel packs 1.0 from another build; Pages already has 1.0.
            Assert.Contains("Этот номер уже опубликован с другой сборкой", Hosting.Refused(Data.PublishArgs(Data.Build("1.0 again"), Path.Combine(Data.Folder(), "channel"), "1.0", Upload(project))));
            // Neither refused run changed the public feed.
            Assert.Equal(new[] { "2.0", "1.0" }, Public(project).versions.Select(x => x.id));
        }

        [Fact]
        public void UploadNeedsASignInThatLoginRecords()
        {
            // A fresh random account has no sign-in yet, so the first upload must fail.
            string project = Project(), build, channel = Data.Channel("1.0", out build), account = Guid.NewGuid().ToString("N");
            // Only the account value is swapped in the list built by Upload, so the retry below
            // uses otherwise identical arguments.
            string[] upload = Data.PublishArgs(build, channel, "1.0", Upload(project, "--upload-only", "--first-upload").Select(x => x == Account ? account : x).ToArray());
            Assert.Contains("Cloudflare не завершил операцию", Hosting.Refused(upload));
            // Signing that account in is the only change before the same arguments succeed.
            Cloudflare.Login(Hosting.Wrangler, account, delegate { });
            Assert.Equal(0, Data.Run(upload));
            Assert.Equal("1.0", Assert.Single(Public(project).versions).id);
        }
    }
}

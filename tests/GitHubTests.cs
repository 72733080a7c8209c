/*
 * Publishes to repositories held by Hosting.Server through the GitHub API routes, then reads the
 * feed from GitHub.FeedUrl as a player would and installs from it. Repository registers a new
 * repository name under author/ and sets MINECRAFT_PUBLISH_TOKEN to Hosting.Token, the only token
 * the server accepts. The refusal test later overwrites that process-wide variable, so every test
 * calls Repository before it publishes and gets the right token back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MinecraftLauncher.Tests
{
    /// <summary>
    /// --publish --github through the GitHub stand-in, and --install from what it published.
    /// </summary>
    public class GitHubTests
    {
        static string Repository(bool isPrivate = false)
        {
            // Unique adds eight hex characters, so tests never share a repository on the
            // process-wide server.
            string repository = Hosting.Unique("author/game-");
            Hosting.Server.AddRepository(repository, isPrivate);
            Environment.SetEnvironmentVariable("MINECRAFT_PUBLISH_TOKEN", Hosting.Token);
            return repository;
        }

        static Feed Public(string repository) { return Core.Fetch(GitHub.FeedUrl(repository), CancellationToken.None); }

        [Fact]
        public void PublishToGitHubThenInstallFromIt()
        {
            string repository = Repository(), build = Data.Build("1.0"), channel = Path.Combine(Data.Folder(), "channel"), root = Path.Combine(Data.Folder(), "game");
            Assert.Equal(0, Data.Publish(build, channel, "1.0", "--github", repository));
            // published-url.txt in the channel records the public feed address.
            Assert.Equal(GitHub.FeedUrl(repository), File.ReadAllText(Path.Combine(channel, "published-url.txt")));
            Feed feed = Public(repository);
            Release local = Core.Read<Feed>(Path.Combine(channel, "feed.json")).versions[0], remote = Assert.Single(feed.versions);
            // Assets are fetched from github.com/REPO/releases/download/TAG/NAME, where the tag is
            // game- plus the version id, so version 1.0 gives game-1.0.
            string direct = "https://github.com/" + repository + "/releases/download/game-1.0/";
            Assert.Equal(direct + Path.GetFileName(local.url), remote.url);
            Assert.Equal(local.sha256, remote.sha256);
            Assert.Equal(direct + "Minecraft.Engine.Launcher.exe", feed.launcher.url);
            // The launcher hash is compared with the launcher copy in the channel folder.
            Assert.Equal(Core.Hash(Path.Combine(channel, "Minecraft.Engine.Launcher.exe")), feed.launcher.sha256);
            Assert.Equal(0, Data.Install(GitHub.FeedUrl(repository), root));
            Data.SameFiles(build, root);
        }

        [Fact]
        public void ASecondVersionKeepsTheFirstAndTheSameIdIsRefused()
        {
            string repository = Repository(), channel = Path.Combine(Data.Folder(), "channel");
            Assert.Equal(0, Data.Publish(Data.Build("1.0"), channel, "1.0", "--github", repository));
            Assert.Equal(0, Data.Publish(Data.Build("2.0"), channel, "2.0", "--github", repository));
            // The feed lists the newest version first and keeps 1.0 after 2.0 is added.
            Assert.Equal(new[] { "2.0", "1.0" }, Public(repository).versions.Select(x => x.id));
            // Another channel packs 1.0 anew; GitHub already lists it.
            Assert.Contains("Версия уже опубликована на GitHub", Hosting.Refused(Data.PublishArgs(Data.Build("1.0 again"), Path.Combine(Data.Folder(), "channel"), "1.0", "--github", repository)));
            // The refused run left both releases as they were.
            Assert.Equal(new[] { "2.0", "1.0" }, Public(repository).versions.Select(x => x.id));
        }

        [Fact]
        public void GitHubRefusesAWrongTokenAndAPrivateRepository()
        {
            string build, channel = Data.Channel("1.0", out build), repository = Repository();
            string[] upload = Data.PublishArgs(build, channel, "1.0", "--upload-only", "--github", repository);
            // A repository that was never added is not found by the server, which answers 404.
            Assert.Contains("GitHub: репозиторий или выпуск не найден", Hosting.Refused(upload.Select(x => x == repository ? "author/missing" : x).ToArray()));
            // The last argument is the repository name, replaced here by a newly added private
            // one.
            upload[upload.Length - 1] = Repository(true);
            // The server reports private as true for this repository, and publishing must refuse
            // it.
            Assert.Contains("Репозиторий должен быть публичным", Hosting.Refused(upload));
            Environment.SetEnvironmentVariable("MINECRAFT_PUBLISH_TOKEN", "github_pat_wrong");
            // With a wrong token every API call is answered 401 before any repository lookup.
            Assert.Contains("GitHub отклонил доступ", Hosting.Refused(upload));
        }
    }
}

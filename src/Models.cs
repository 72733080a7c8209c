/*
 * Plain data holders with no logic except Release's display text: a Feed holds a list of Release
 * entries plus one LauncherRelease, and a Release can carry a list of PackagePart pieces.
 */
using System.Collections.Generic;

namespace MinecraftLauncher
{
    public sealed class Release
    {
        public string id { get; set; }
        public string title { get; set; }
        public string published_at { get; set; }
        public string notes { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        /// <summary>
        /// A long holds sizes past the int limit of 2,147,483,647, so values above 2 GB fit.
        /// </summary>
        public long size { get; set; }
        public Dictionary<string, string> files { get; set; }
        public List<PackagePart> parts { get; set; }
        /// <summary>
        /// Concatenation turns a null id or title into empty text, so id "1.2" with title "Beta"
        /// gives "1.2  ·  Beta", and a null title gives "1.2  ·  ".
        /// </summary>
        public override string ToString() { return id + "  ·  " + title; }
    }

    public sealed class PackagePart
    {
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    public sealed class Feed
    {
        public int schema { get; set; }
        public string game_name { get; set; }
        public List<Release> versions { get; set; }
        public LauncherRelease launcher { get; set; }
    }

    public sealed class LauncherRelease
    {
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    public sealed class Settings
    {
        public string feed { get; set; }
        public string root { get; set; }
        public string embedded_feed { get; set; }
    }

    public sealed class Installed
    {
        public string id { get; set; }
        public Dictionary<string, string> files { get; set; }
    }

    public sealed class Change
    {
        public string name { get; set; }
        public bool existed { get; set; }
    }

    public sealed class ProgressInfo
    {
        public string text;
        public double fraction;
        /// <summary>
        /// Both values are stored as given, with no null check and no clamping of fraction to any
        /// range.
        /// </summary>
        public ProgressInfo(string text, double fraction) { this.text = text; this.fraction = fraction; }
    }
}

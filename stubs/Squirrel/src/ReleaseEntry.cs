// Plain stand-in for Squirrel's release entry: one line of a RELEASES list,
// "<SHA1> <file name> <size>", with the version taken from the package file name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NuGet;

namespace Squirrel
{
    public sealed class ReleaseEntry
    {
        private static readonly Regex EntryRegex = new Regex(@"^([0-9a-fA-F]{40})\s+(\S+)\s+(\d+)\s*$");
        private static readonly Regex SuffixRegex = new Regex(@"(-full|-delta)?\.nupkg$", RegexOptions.IgnoreCase);
        private static readonly Regex VersionRegex = new Regex(@"-(\d+(\.\d+){0,3}(-[A-Za-z][0-9A-Za-z-]*)?)$");

        private ReleaseEntry(string sha1, string filename, long filesize)
        {
            SHA1 = sha1;
            Filename = filename;
            Filesize = filesize;
            IsDelta = filename.EndsWith("-delta.nupkg", StringComparison.OrdinalIgnoreCase);
            var match = VersionRegex.Match(SuffixRegex.Replace(filename, string.Empty));
            if (!match.Success)
                throw new FormatException($"No version in release file name '{filename}'.");
            Version = SemanticVersion.Parse(match.Groups[1].Value);
        }

        public SemanticVersion Version { get; }

        /// <summary>
        /// Squirrel's release entry makes SHA1, Filename, Filesize and IsDelta public; this stub
        /// keeps them internal, so only its own assembly can read them.
        /// </summary>
        internal string SHA1 { get; }

        internal string Filename { get; }

        internal long Filesize { get; }

        internal bool IsDelta { get; }

        internal static List<ReleaseEntry> ParseReleaseFile(string text) =>
            text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
                .Select(line =>
                {
                    var match = EntryRegex.Match(line.Trim());
                    if (!match.Success)
                        throw new FormatException($"Invalid release entry: {line}");
                    return new ReleaseEntry(match.Groups[1].Value, match.Groups[2].Value, long.Parse(match.Groups[3].Value));
                })
                .ToList();
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Core.AzureMediaServices.Vtt
{
    /// <summary>
    /// Reads the header of WebVTT text and moves its cues to follow a trimmed video.
    /// </summary>
    public static class VttUtil
    {
        private static readonly Regex TimingLine = new Regex(@"^\s*(?<start>(\d+:)?\d{2}:\d{2}\.\d{3})\s+-->\s+(?<end>(\d+:)?\d{2}:\d{2}\.\d{3})(?<rest>.*)$");

        public static VttTrack Parse(string text)
        {
            var track = new VttTrack();
            var blocks = SplitBlocks(text);
            if (blocks.Count == 0 || !blocks[0][0].StartsWith("WEBVTT"))
            {
                throw new FormatException("Not a WebVTT track");
            }
            // Lines after WEBVTT in the first block are "key: value" headers.
            foreach (var line in blocks[0].Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    track.Meta[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            foreach (var block in blocks.Skip(1).Where(b => b[0] == "NOTE" || b[0].StartsWith("NOTE ") || b[0].StartsWith("NOTE\t")))
            {
                track.Comments.Add(string.Join("\n", new[] { block[0].Substring(4).Trim() }.Concat(block.Skip(1))).Trim());
            }
            return track;
        }

        /// <summary>
        /// Cues are moved back by the trim's start; cues wholly outside the kept span are dropped and
        /// the others are cut to it. Header and NOTE blocks are kept.
        /// </summary>
        public static string Trim(string text, TrimEffect trim)
        {
            double start = Math.Max(0, trim.Start);
            double stop = trim.Stop <= 0 ? double.MaxValue : trim.Stop;
            var result = new List<string>();
            foreach (var block in SplitBlocks(text))
            {
                int timingIndex = block.FindIndex(l => TimingLine.IsMatch(l));
                if (timingIndex < 0)
                {
                    result.Add(string.Join("\n", block));
                    continue;
                }
                var match = TimingLine.Match(block[timingIndex]);
                double cueStart = ParseTime(match.Groups["start"].Value);
                double cueEnd = ParseTime(match.Groups["end"].Value);
                if (cueEnd <= start || cueStart >= stop)
                {
                    continue;
                }
                cueStart = Math.Max(cueStart, start) - start;
                cueEnd = Math.Min(cueEnd, stop) - start;
                block[timingIndex] = FormatTime(cueStart) + " --> " + FormatTime(cueEnd) + match.Groups["rest"].Value;
                result.Add(string.Join("\n", block));
            }
            return string.Join("\n\n", result) + "\n";
        }

        private static List<List<string>> SplitBlocks(string text)
        {
            var blocks = new List<List<string>>();
            List<string> current = null;
            foreach (var line in (text ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if (line.Trim().Length == 0)
                {
                    current = null;
                    continue;
                }
                if (current == null)
                {
                    current = new List<string>();
                    blocks.Add(current);
                }
                current.Add(line);
            }
            return blocks;
        }

        private static double ParseTime(string value)
        {
            var parts = value.Split(':');
            double seconds = double.Parse(parts[parts.Length - 1], CultureInfo.InvariantCulture);
            double minutes = double.Parse(parts[parts.Length - 2], CultureInfo.InvariantCulture);
            double hours = parts.Length > 2 ? double.Parse(parts[0], CultureInfo.InvariantCulture) : 0;
            return hours * 3600 + minutes * 60 + seconds;
        }

        private static string FormatTime(double seconds)
        {
            var time = TimeSpan.FromMilliseconds(Math.Round(seconds * 1000));
            return ((int)time.TotalHours).ToString("00") + ":" + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00") + "." + time.Milliseconds.ToString("000");
        }
    }
}

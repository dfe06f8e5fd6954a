/*
 * Runs the game host as a separate dotnet process, feeds it semicolon-separated commands on
 * standard input and returns everything it printed. Run can first write a config file under the
 * root, built by Dino, so the plug-in starts with those settings. The extension methods slice that
 * text at command echoes ("> cmd") and parse "[status]" lines into Samples, and Steps pairs each
 * wait with the status after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BabyDino.Tests
{
    /// <summary>Runs the start, as a player would, on typed input, and returns what it printed.</summary>
    internal static class Start
    {
        /// <summary>
        /// Each call makes a new temp directory, so runs share config only when the same root is
        /// passed in.
        /// </summary>
        public static string NewRoot() => Directory.CreateTempSubdirectory("babydino-").FullName;

        public static string ConfigPath(string root) => Path.Combine(root, "BepInEx", "config", "dino.valheim.babydino.cfg");

        /// <summary>Settings as "Section.Key" = value; the plug-in reads them at its start.</summary>
        public static string Run(string input, IDictionary<string, object> settings = null, string root = null, bool verbose = false, int seed = 1)
        {
            root ??= NewRoot();
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(root)));
                // Keys group by the text before the dot into sections, e.g. "Dino.MaxDinos" = 1
                // gives "[Dino]" then "MaxDinos = 1"; invariant culture and lower case make true
                // read "true" and 0.5 stay "0.5" on any locale.
                var lines = settings.GroupBy(s => s.Key.Split('.')[0])
                    .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s.Key.Split('.')[1] + " = " + Convert.ToString(s.Value, System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant())));
                File.WriteAllLines(ConfigPath(root), lines);
            }
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --root \"{root}\" --seed {seed}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            // Dropped first so an inherited value cannot switch verbose output on unless verbose
            // is asked for.
            psi.Environment.Remove("DINO_VERBOSE");
            if (verbose) psi.Environment["DINO_VERBOSE"] = "1";
            using var p = Process.Start(psi);
            // Each semicolon becomes a line break, one command per line; closing the stream next
            // tells the host input has ended so it can exit.
            p.StandardInput.Write(input.Replace(";", "\n") + "\n");
            p.StandardInput.Close();
            // Output is read to the end before waiting, so a full output pipe cannot block the
            // host while this waits for it to exit.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>Fast, close spawning and only the given curiosity weights (the others 0).</summary>
        public static Dictionary<string, object> Dino(params (string key, object value)[] extra)
        {
            var s = new Dictionary<string, object>
            {
                ["Dino.SpawnChance"] = 100, ["Dino.SpawnInterval"] = 5, ["Dino.SpawnDistance"] = 10, ["Dino.MaxDinos"] = 1,
                ["Dino.SleepDayChance"] = 0, ["Dino.SleepNightChance"] = 0,
                ["Dino.CuriosityPlayerChance"] = 0, ["Dino.CuriosityCreatureChance"] = 0, ["Dino.CuriosityPickableChance"] = 0,
                ["Dino.CuriosityObjectChance"] = 0, ["Dino.CuriosityPuddleChance"] = 0, ["Dino.CuriosityFireChance"] = 0,
                ["Dino.CuriosityRandomChance"] = 0
            };
            // Bare keys get the "Dino." section, e.g. ("SpawnChance", 50) replaces the default
            // 100; keys with a dot are used as given.
            foreach (var (key, value) in extra) s[key.Contains('.') ? key : "Dino." + key] = value;
            return s;
        }

        /// <summary>The output after the echo of the given command.</summary>
        public static string After(this string output, string command) => output.Substring(output.IndexOf("> " + command, StringComparison.Ordinal));

        /// <summary>The output before the echo of the given command.</summary>
        public static string Until(this string output, string command) => output.Substring(0, output.IndexOf("> " + command, StringComparison.Ordinal));

        public static IEnumerable<Match> All(this string output, string pattern) => Regex.Matches(output, pattern).Cast<Match>();

        /// <summary>"wait step;status" over the given seconds.</summary>
        public static string Sampled(float seconds, float step = 0.25f)
            => string.Join(";", Enumerable.Repeat(FormattableString.Invariant($"wait {step};status"), (int)Math.Round(seconds / step)));

        /// <summary>
        /// Local is true for "(local)" status lines and false for "(peer copy)".
        /// </summary>
        public record Sample(float X, float Y, float Z, string Clip, string Material, bool Local)
        {
            /// <summary>
            /// Horizontal distance only, Y ignored: (3, y, 4) to (0, 0) gives 5.
            /// </summary>
            public float DistanceTo(float x, float z) => MathF.Sqrt((X - x) * (X - x) + (Z - z) * (Z - z));
        }

        /// <summary>Each status line of the named dino, in order.</summary>
        public static List<Sample> Samples(this string output, string name = "BabyDino(Clone)")
            => output.All(@"\[status\] " + Regex.Escape(name) + @" at \((\S+), (\S+), (\S+)\) clip (.*?) material (\S+) .*\((local|peer copy)\)")
                .Select(m => new Sample(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value), m.Groups[4].Value, m.Groups[5].Value, m.Groups[6].Value == "local"))
                .ToList();

        /// <summary>
        /// Events is the text from a "&gt; wait " echo up to the next "&gt; status"; Dino is the
        /// first status sample in that chunk, and chunks without one are dropped.
        /// </summary>
        public record Step(string Events, Sample Dino);

        /// <summary>One step for each "wait" followed by a status: what happened during it, and the dino's status after it.</summary>
        public static List<Step> Steps(this string output)
            => output.Split("> wait ").Skip(1).Select(c => new Step(c.Split("> status")[0], c.Samples().FirstOrDefault())).Where(s => s.Dino != null).ToList();

        /// <summary>
        /// Invariant culture, so "1.5" parses the same on every machine locale.
        /// </summary>
        public static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}

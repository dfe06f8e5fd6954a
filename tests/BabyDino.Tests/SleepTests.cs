/*
 * Covers sleep: night sleep and daytime naps with their lengths and cooldown, waking when walked
 * into, closed eyes and blinking, rising z's, and dino dreams in a bed. Settings force the sleep
 * chance to 100 and fix the nap lengths, so clip runs can be counted in samples 0.5 s or 0.1 s
 * apart. Blinking is often turned off so that the closed-eye material only means sleep.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static BabyDino.Tests.Start;

namespace BabyDino.Tests
{
    /// <summary>Napping and night sleep, closed eyes, blinking, rising z's, and dreams in a bed.</summary>
    public class SleepTests
    {
        private static readonly (string, object) Stay = ("WanderRadius", 2);
        private static readonly (string, object) NoBlink = ("BlinkingEnabled", false);

        /// <summary>
        /// Counts only exact matches, so sleep down is not counted as sleep.
        /// </summary>
        private static int Count(System.Collections.Generic.List<Sample> samples, string clip) => samples.Count(s => s.Clip == clip);

        [Fact]
        public void Sleeps_at_night_naps_by_day_and_stays_awake_after_waking()
        {
            var night = Run("wait 8;time night;" + Sampled(40, 0.5f),
                Dino(Stay, NoBlink, ("SleepNightChance", 100), ("SleepNightSecondsMin", 10), ("SleepNightSecondsMax", 12), ("SleepCooldown", 60)));
            var clips = night.Samples().Select(s => s.Clip).ToList();
            // Keeps each clip only where it changes, so walk, walk, sleep down becomes walk, sleep
            // down.
            var order = clips.Where((c, i) => i == 0 || c != clips[i - 1]).ToList();
            int down = order.IndexOf("sleep down");
            Assert.Equal(new[] { "sleep down", "sleep", "wake up", "idle stretch" }, order.Skip(down).Take(4));
            // Night sleep must last 10 to 12 s at 0.5 s per sample. The 60 s cooldown allows just
            // one sleep down in the 40 s run.
            Assert.InRange(Count(night.Samples(), "sleep") * 0.5f, 9f, 12f);
            Assert.Single(order, c => c == "sleep down");

            var day = Run("wait 4;" + Sampled(60, 0.5f),
                Dino(Stay, NoBlink, ("SleepDayChance", 100), ("SleepNapSecondsMin", 5), ("SleepNapSecondsMax", 6), ("SleepCooldown", 20))).Samples();
            // A nap starts at the first sample of each sleep down run. In 60 s, with naps of 5 to
            // 6 s and a 20 s cooldown, there must be exactly two.
            var starts = day.Select((s, i) => i).Where(i => day[i].Clip == "sleep down" && day[i - 1].Clip != "sleep down").ToList();
            Assert.Equal(2, starts.Count);
            Assert.All(starts, i => Assert.InRange(day.Skip(i).SkipWhile(s => s.Clip == "sleep down").TakeWhile(s => s.Clip == "sleep").Count() * 0.5f, 4f, 6f));
            // The two starts must be at least the 5 s nap plus the 20 s cooldown apart, which is
            // 25 s.
            Assert.True((starts[1] - starts[0]) * 0.5f >= 5f + 20f);
        }

        [Fact]
        public void A_player_walking_into_him_wakes_him()
        {
            var settings = Dino(Stay, NoBlink, ("SleepDayChance", 100), ("SleepNapSecondsMin", 60), ("SleepNapSecondsMax", 60));
            var asleep = Run("wait 12;status", settings).Samples().Single();
            Assert.Equal("sleep", asleep.Clip);
            // Moves the player onto his spot while he sleeps. 0.2 s later he must be waking up,
            // and 1.2 s after that he must be stretching.
            string output = Run(FormattableString.Invariant($"wait 12;status;player {asleep.X} {asleep.Z};wait 0.2;status;wait 1.2;status"), settings);
            var after = output.After("player").Samples();
            Assert.Equal("wake up", after[0].Clip);
            Assert.Equal("idle stretch", after[1].Clip);
        }

        [Fact]
        public void Eyes_close_while_he_sleeps_unless_turned_off()
        {
            var settings = Dino(Stay, NoBlink, ("SleepDayChance", 100), ("SleepNapSecondsMin", 5), ("SleepNapSecondsMax", 5), ("SleepCooldown", 100));
            string output = Run("wait 6;" + Sampled(15), settings);
            Assert.True(int.Parse(Regex.Match(output, @"\[sleep\] closed-eye albedo built: (\d+) px painted").Groups[1].Value) > 0);
            // The renderer follows the clip a frame late.
            var samples = output.Samples();
            // Checks only samples whose clip matches the previous sample's clip, because the
            // material lags a clip change by a frame.
            Assert.All(samples.Skip(1).Where((s, i) => s.Clip == samples[i].Clip),
                s => Assert.Equal(s.Clip == "sleep" || s.Clip == "sleep down" ? "BabyDinoMatSleep" : "BabyDinoMat", s.Material));
            Assert.Contains(samples, s => s.Clip == "sleep");

            // With Dino.ClosedEyes off, the open-eyed material stays even while he sleeps.
            settings["Dino.ClosedEyes"] = false;
            Assert.All(Run("wait 6;" + Sampled(15), settings).Samples(), s => Assert.Equal("BabyDinoMat", s.Material));
        }

        [Fact]
        public void Blinks_now_and_then_while_awake()
        {
            var samples = Run(Sampled(60, 0.1f), Dino(Stay)).Samples();
            int shut = samples.Count(s => s.Material == "BabyDinoMatSleep");
            // Over 600 awake samples, closed eyes must show in 10 to 50 of them.
            Assert.InRange(shut, 10, 50);
            Assert.DoesNotContain(samples, s => s.Clip.StartsWith("sleep"));
            Assert.DoesNotContain(Run(Sampled(60, 0.1f), Dino(Stay, NoBlink)).Samples(), s => s.Material == "BabyDinoMatSleep");
        }

        [Fact]
        public void Zs_rise_from_his_head_every_few_seconds_while_he_sleeps()
        {
            var settings = Dino(Stay, ("SleepDayChance", 100), ("SleepNapSecondsMin", 10), ("SleepNapSecondsMax", 10), ("SleepCooldown", 100));
            string output = Run("wait 6;" + Sampled(20, 0.1f), settings);
            var zs = output.All(@"\[fx\] DinoZzz 1 particle\(s\), material DinoZzzMat at \((\S+), (\S+), (\S+)\)").ToList();
            // A 10 s nap sampled over 20 s gives 5 to 7 z's, each at a height of 32.9 to 33.3.
            Assert.InRange(zs.Count, 5, 7);
            Assert.All(zs, z => Assert.InRange(F(z.Groups[2].Value), 32.9f, 33.3f));
            // Starting from the last sleep clip line, no z may be emitted once wake up begins.
            string awake = output.Substring(output.LastIndexOf("clip sleep "));
            Assert.DoesNotContain("DinoZzz", awake.Substring(awake.IndexOf("clip wake up")));
        }

        [Fact]
        public void Dino_dreams_only_where_vanilla_had_none()
        {
            // Thirty bed commands give enough nights to see both a dino dream and a plain one.
            string beds = string.Join(";", Enumerable.Repeat("bed", 30));
            var dreams = Run(beds, Dino(("DinoDreamChance", 100))).All(@"\[bed\] (.*)").Select(m => m.Groups[1].Value).ToList();
            // With a chance of 100, every night that would have no dream gets a dino dream. With
            // 0, some nights have no dream and none mention the dino.
            Assert.DoesNotContain("no dream", dreams);
            Assert.Contains(dreams, d => d.Contains("Dino"));
            Assert.Contains(dreams, d => d.StartsWith("dream: You dream of") && !d.Contains("ino"));
            var none = Run(beds, Dino(("DinoDreamChance", 0))).All(@"\[bed\] (.*)").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("no dream", none);
            Assert.DoesNotContain(none, d => d.Contains("ino"));
        }
    }
}

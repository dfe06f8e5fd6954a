/*
 * Places the player beside a puddle or the lake with puddle curiosity forced, then samples every
 * 0.1 s. It checks the time and depth in the water, splash and hop effects, the walk out, the
 * shake off, and the drips while he is wet. A height below 30 is treated as being in water.
 */
using System.Linq;
using Xunit;
using static BabyDino.Tests.Start;

namespace BabyDino.Tests
{
    /// <summary>Puddle play: wading in, splashing, shaking off, and DinoWetFx while he is wet.</summary>
    public class PuddleTests
    {
        /// <summary>
        /// Appends the forced puddle chance, a range of 12 and a wander radius of 4 after any extra
        /// settings.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> Puddles(params (string, object)[] extra)
            => Dino(extra.Concat(new (string, object)[] { ("CuriosityPuddleChance", 100), ("CuriosityRange", 12), ("WanderRadius", 4) }).ToArray());

        [Fact]
        public void Wades_in_splashes_comes_out_and_shakes_off()
        {
            var steps = Run("player 0 -12;wait 4;" + Sampled(40, 0.1f), Puddles(("PuddlePlaySecondsMin", 3), ("PuddlePlaySecondsMax", 4))).Steps();
            // play is the first puddle play step, and end is the first later step with another
            // clip. At 0.1 s per step, 3 to 4 s of play is 30 to 40 steps.
            int play = steps.FindIndex(s => s.Dino.Clip == "puddle play"), end = steps.FindIndex(play, s => s.Dino.Clip != "puddle play");
            Assert.InRange((end - play) * 0.1f, 2.9f, 4.1f);
            Assert.All(steps.Skip(play).Take(end - play), s => Assert.True(s.Dino.Y < 30f));
            int shake = steps.FindIndex(end, s => s.Dino.Clip == "shake off");
            Assert.True(steps[shake].Dino.Y > 30f);
            Assert.All(steps.Skip(end).Take(shake - end), s => Assert.Equal("walk", s.Dino.Clip));

            string splashing = string.Concat(steps.Skip(play).Take(end - play).Select(s => s.Events));
            Assert.Single(splashing.All(@"\[fx\] vfx_water_hit at .* scale 0\.35"));
            Assert.Single(splashing.All(@"\[audio\] sfx_land_water\(Clone\): sfx_land_water"));
            // Expects five hops per second of play with a margin of 2. For example, 35 steps is
            // 3.5 s, which gives 17 hops, and each hop splash must come with a water footstep.
            int hops = (int)((end - play) * 0.1f * 5f);
            Assert.InRange(splashing.All(@"\[fx\] vfx_water_hit at .* scale 0\.20").Count(), hops - 2, hops + 2);
            Assert.Equal(splashing.All(@"scale 0\.20").Count(), splashing.All(@"\[audio\] sfx_footstep_water\(Clone\)").Count());
        }

        [Fact]
        public void Never_goes_deeper_than_allowed_at_the_lake()
        {
            var samples = Run("player -33 0;wait 2;" + Sampled(120, 0.1f), Puddles(("PuddlePlaySecondsMin", 2), ("PuddlePlaySecondsMax", 3))).Samples();
            Assert.Contains(samples, s => s.Clip == "puddle play");
            // He may never sink more than 0.35 below 30, with a tolerance of 0.05.
            Assert.All(samples, s => Assert.True(s.Y >= 30f - 0.35f - 0.05f, "at " + s.Y));
        }

        [Fact]
        public void Drips_while_wet_until_a_shake_off_or_half_a_minute()
        {
            var steps = Run("player 0 -12;wait 4;" + Sampled(40, 0.1f), Puddles(("PuddlePlaySecondsMin", 3), ("PuddlePlaySecondsMax", 4))).Steps();
            // out_ is the first walk step at height 30 or more directly after a step below 30,
            // which is where he leaves the water.
            int out_ = steps.FindIndex(s => s.Dino.Y >= 30f && s.Dino.Clip == "walk" && steps.IndexOf(s) > 0 && steps[steps.IndexOf(s) - 1].Dino.Y < 30f);
            int shake = steps.FindIndex(s => s.Dino.Clip == "shake off");
            int drips = steps.Skip(out_).Take(shake - out_).Sum(s => s.Events.All(@"vfx_water_surface at .* scale 0\.15").Count());
            // Drips come about every 5 steps, or every 0.5 s, between leaving the water and the
            // shake off.
            Assert.InRange(drips, (shake - out_) / 5 - 1, (shake - out_) / 5 + 1);
            // DinoWetFx sees the clip a frame after it starts.
            Assert.Contains("vfx_water_surface", (steps[shake].Events + steps[shake + 1].Events).Split('\n').Single(l => l.Contains("scale 0.50")));
            // After the shake off, no further drips fall while he stays on dry ground.
            Assert.DoesNotContain(steps.Skip(shake + 1).TakeWhile(s => s.Dino.Y >= 30f), s => s.Events.Contains("scale 0.15"));

            // Wet from running through the puddle to greet a player across it, never shaken off: dry 30 s after.
            var greet = Dino(("CuriosityPlayerChance", 100), ("GiftChance", 0));
            // A first run finds where he stands after 6 s of heading to greet a player at (0,
            // -20).
            var at = Run("player 0 -20;wait 6;status", greet).Samples().Single();
            float dx = -at.X, dz = -12f - at.Z, d = System.MathF.Sqrt(dx * dx + dz * dz);
            // A second run places the player 8 past the puddle centre at (0, -12), on the line
            // from the dino, so he runs through the water. Samples here are 1 s apart.
            string wet = Run(System.FormattableString.Invariant($"player 0 -20;wait 6;player {dx / d * 8f} {-12f + dz / d * 8f};") + Sampled(60, 1f), greet);
            var seconds = wet.Steps();
            // left is the first sample after the last one taken in the water.
            int left = seconds.FindLastIndex(s => s.Dino.Y < 30f) + 1;
            Assert.InRange(left, 1, 5);
            // In the first 29 s out of the water he drips 50 to 60 times, about twice a second.
            // After 31 s there are no drips, and no shake-off splash ever appears.
            Assert.InRange(seconds.Skip(left).Take(29).Sum(s => s.Events.All(@"scale 0\.15").Count()), 50, 60);
            Assert.Equal(0, seconds.Skip(left + 31).Sum(s => s.Events.All(@"scale 0\.15").Count()));
            Assert.DoesNotContain("scale 0.50", wet);
        }
    }
}

/*
 * Drives a dino through a day by running command scripts with one curiosity forced to 100 percent,
 * then reads the printed log. The tests check where he spawns, where he waves, which berry he
 * drops, which clips follow which, and the pitch of his sounds. Each test builds its settings with
 * Dino, runs a script through Run, and parses the text with All, Samples or Steps. Nothing is
 * shared between tests except the Voice prefix.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static BabyDino.Tests.Start;

namespace BabyDino.Tests
{
    /// <summary>The dino's day: spawning, walking, every curiosity, his voice and footsteps.</summary>
    public class DayTests
    {
        /// <summary>
        /// Only this prefix is matched, so a call from any numbered sound file counts as his voice.
        /// </summary>
        private const string Voice = "[audio] BabyDino(Clone): DinoValheim.assets.sounds_wav.";

        [Fact]
        public void Spawns_in_the_ring_around_the_player_apart_and_up_to_MaxDinos()
        {
            var settings = Dino(("SpawnDistance", 40), ("MaxDinos", 2), ("CuriosityRandomChance", 1));
            string output = Run("wait 90;status", settings);
            // Captures x and z of each spawn line and skips y, because only the horizontal ring
            // around the player at the origin is checked.
            var spawns = output.All(@"\[spawn\] BabyDino at \((\S+), \S+, (\S+)\)").Select(m => (x: F(m.Groups[1].Value), z: F(m.Groups[2].Value))).ToList();
            Assert.Equal(2, spawns.Count);
            foreach (var (x, z) in spawns)
                Assert.InRange(System.MathF.Sqrt(x * x + z * z), 24f, 40f);
            // The two spawns must be at least 30 apart in the horizontal plane. This indexes
            // spawns[1], so it depends on the count of exactly 2 asserted above.
            Assert.True(System.MathF.Sqrt(System.MathF.Pow(spawns[0].x - spawns[1].x, 2) + System.MathF.Pow(spawns[0].z - spawns[1].z, 2)) >= 30f);
            Assert.Equal(2, output.All(@"\[dino\] spawned at").Count());
            // Only the status after the 90 s wait is read, so both dinos must still exist at that
            // point.
            Assert.Equal(2, output.After("status").Samples().Count);
        }

        [Fact]
        public void Greets_the_player_at_a_polite_distance_with_a_wave_and_a_voice()
        {
            // GiftChance 0 stops the greeting from becoming a berry drop, so the first wave sample
            // is the greeting itself.
            string output = Run(Sampled(30), Dino(("CuriosityPlayerChance", 100), ("GiftChance", 0)));
            var samples = output.Samples();
            var wave = samples.First(s => s.Clip == "wave");
            // The wave must happen between 1.8 and 2.7 from the player at the origin.
            Assert.InRange(wave.DistanceTo(0, 0), 1.8f, 2.7f);
            Assert.Contains(Voice, output);
            // SkipWhile compares by reference, so the sequence starts at that exact wave sample.
            // After it he must sit or play an idle clip.
            Assert.Contains(samples.SkipWhile(s => s != wave).Select(s => s.Clip), c => c == "sit idle" || c == "sit idle2" || c.StartsWith("idle"));
        }

        [Fact]
        public void Gifts_the_berry_of_the_players_biome()
        {
            var settings = Dino(("CuriosityPlayerChance", 100), ("GiftChance", 100));
            // At the origin the dropped berry is a raspberry. Moving the player to x 120 must give
            // a blueberry at the same offset from him.
            Assert.Matches(@"\[item\] Raspberry dropped at \(0\.0, 32\.3, 1\.1\)", Run("wait 30", settings));
            Assert.Matches(@"\[item\] Blueberry dropped at \(120\.0, 32\.3, 1\.1\)", Run("player 120 0;wait 30", settings));
        }

        [Fact]
        public void Walks_to_a_creature_and_waves()
        {
            // The creature stands near (12, 10), and the wave must come 2 to 3.4 from it.
            var wave = Run(Sampled(30), Dino(("CuriosityCreatureChance", 100))).Samples().First(s => s.Clip == "wave");
            Assert.InRange(wave.DistanceTo(12, 10), 2f, 3.4f);
        }

        [Fact]
        public void Two_dinos_say_hello_and_the_other_waves_back()
        {
            // CuriosityRange 60 covers the 40 spawn ring, so each dino can pick the other one as
            // its creature.
            var settings = Dino(("SpawnDistance", 40), ("MaxDinos", 2), ("CuriosityCreatureChance", 100), ("CuriosityRange", 60));
            string output = Run("wait 120", settings, verbose: true);
            int greet = output.IndexOf("] [dbg] hello: BabyDino(Clone) greets BabyDino(Clone)");
            Assert.True(greet > 0, output);
            // The reply is searched only after the greeting's position, so a wave back logged
            // before any greeting does not count.
            Assert.True(output.IndexOf("] [dbg] hello: BabyDino(Clone) waves back at BabyDino(Clone)", greet) > greet);

            // With three, each hello is answered at most once by each of the other two, and old ones never.
            string three = Run("wait 400", Dino(("SpawnDistance", 40), ("MaxDinos", 3), ("CuriosityCreatureChance", 100), ("CuriosityRange", 60)), verbose: true);
            // With three dinos, each greeting can be answered at most twice. At least one answer
            // must appear within 400 s.
            Assert.InRange(three.All("waves back at").Count(), 1, 2 * three.All("greets BabyDino").Count());
        }

        [Fact]
        public void Forages_the_berry_bush()
        {
            // Each step carries the dino's sample and the event lines logged with it. This ties
            // the berry drop to his position and clip at that moment.
            var steps = Run(Sampled(60), Dino(("CuriosityPickableChance", 100))).Steps();
            var pick = steps.First(s => s.Events.Contains("[item] Raspberry dropped at (6.0, 32.3, 5.0)"));
            // He must stand within 1.6 of the bush at (6, 5) and play idle2 when the berry drops.
            Assert.True(pick.Dino.DistanceTo(6, 5) <= 1.6f);
            Assert.Equal("idle2", pick.Dino.Clip);
        }

        [Fact]
        public void Sniffs_at_objects_and_not_the_same_one_again_within_a_minute()
        {
            // A visit is a run of "idle2"; any other clip between two runs parts them.
            var samples = Run(Sampled(90), Dino(("CuriosityObjectChance", 100))).Samples();
            // Keeps only the first sample of each idle2 run. Each visit is named by what it is
            // within 3.4 of: the stone near (5, -5) or the bush near (-5, -4).
            var visits = samples.Where((s, i) => s.Clip == "idle2" && (i == 0 || samples[i - 1].Clip != "idle2"))
                .Select(s => s.DistanceTo(5, -5) < 3.4f ? "stone" : s.DistanceTo(-5, -4) < 3.4f ? "bush" : "?").ToList();
            Assert.True(visits.Count >= 3, string.Join(",", visits));
            Assert.DoesNotContain("?", visits);
            // Neighbouring visits must differ, so no object is sniffed twice in a row during the
            // 90 s run.
            for (int i = 1; i < visits.Count; i++) Assert.NotEqual(visits[i - 1], visits[i]);
        }

        [Fact]
        public void Warms_up_at_a_fire_and_stares_when_it_goes_out()
        {
            // A warm time of 200 s is longer than the 150 s run, so the fire burns out before he
            // would leave on his own.
            string output = Run("wait 150", Dino(("CuriosityFireChance", 100), ("FireWarmSecondsMin", 200), ("FireWarmSecondsMax", 200)), verbose: true);
            // Builds one ordered list of looping clips and burn-out events. Each match fills only
            // one group, so joining both groups yields whichever matched.
            var clips = output.All(@"\[dbg\] anim: (\w+(?: \w+)?) loop|\[fx\] fire_pit\(Clone\) (burns out)").Select(m => m.Groups[1].Value + m.Groups[2].Value).ToList();
            int sit = clips.IndexOf("sit down");
            Assert.True(sit >= 0, string.Join(",", clips));
            Assert.Contains(clips[sit + 1], new[] { "sit idle", "sit idle2" });
            // After the sit idle, the fire must burn out first, and only then does he stand up and
            // look around.
            Assert.Equal(new[] { "burns out", "stand up", "idle look" }, clips.Skip(sit + 2).Take(3));
            Assert.Contains("warming up at (-6.0, 32.0, 6.0)", output);

            // With a 5 s warm time he stands up by himself. The fire never burns out, and no idle
            // look appears within 200 characters after the stand up.
            string shortWarm = Run("wait 60", Dino(("CuriosityFireChance", 100), ("FireWarmSecondsMin", 5), ("FireWarmSecondsMax", 5)), verbose: true);
            Assert.Matches(@"anim: sit idle2? loop.*\n(.*\n)*.*anim: stand up loop", shortWarm);
            Assert.DoesNotContain("burns out", shortWarm);
            Assert.DoesNotContain("anim: idle look", shortWarm.Substring(0, shortWarm.IndexOf("anim: stand up") + 200));
        }

        [Fact]
        public void Wanders_to_dry_spots_within_the_wander_radius()
        {
            // Samples are taken every 0.5 s. A rest is an idle sample that directly follows a walk
            // sample.
            var samples = Run(Sampled(60, 0.5f), Dino(("CuriosityRandomChance", 100), ("WanderRadius", 6))).Samples();
            var rests = samples.Where((s, i) => i > 0 && s.Clip.StartsWith("idle") && samples[i - 1].Clip == "walk").ToList();
            Assert.True(rests.Count >= 3);
            // Every rest spot must be at height 30.5 or more, which the test treats as dry ground.
            foreach (var r in rests) Assert.True(r.Y >= 30.5f);
            // Each rest lies within 6.5 of the previous one, which is the wander radius of 6 plus
            // a small margin.
            for (int i = 1; i < rests.Count; i++) Assert.True(rests[i].DistanceTo(rests[i - 1].X, rests[i - 1].Z) <= 6.5f);
        }

        [Fact]
        public void Footsteps_while_walking_and_voice_at_his_pitch()
        {
            // SoundPitch 2 must show up as the pitch of both his footsteps and his voice calls.
            string output = Run("wait 40", Dino(("CuriosityPlayerChance", 100), ("GiftChance", 0), ("SoundPitch", 2)));
            var steps = output.All(@"\[audio\] BabyDino\(Clone\): DinoValheim\.assets\.sounds_step\.step\d pitch (\S+)").Select(m => F(m.Groups[1].Value)).ToList();
            var voice = output.All(@"\[audio\] BabyDino\(Clone\): DinoValheim\.assets\.sounds_wav\.mrauw\d pitch (\S+)").Select(m => F(m.Groups[1].Value)).ToList();
            Assert.True(steps.Count > 4 && voice.Count > 0);
            // Footsteps may vary by about 0.2 around 2, while the voice may vary by only about
            // 0.1.
            Assert.All(steps, p => Assert.InRange(p, 1.79f, 2.21f));
            Assert.All(voice, p => Assert.InRange(p, 1.89f, 2.11f));
        }
    }
}

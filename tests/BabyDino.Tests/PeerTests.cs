/*
 * Adds a second client with peer and compares what it shows against the owner's dino: clips, voice
 * calls, love hearts and the sleep material. It also checks the version handshake. The copy's
 * samples come from Samples("BabyDino(peer)") and are lined up index by index with the owner's.
 */
using System.Linq;
using Xunit;
using static BabyDino.Tests.Start;

namespace BabyDino.Tests
{
    /// <summary>A second client sees the owner's clip, sounds, hearts and closed eyes; a mismatched version is refused.</summary>
    public class PeerTests
    {
        private static readonly (string, object) Stay = ("WanderRadius", 2);

        [Fact]
        public void Only_peers_with_the_same_major_and_minor_version_join()
        {
            // 0.15.0 differs from 0.16.0 in the minor part and is refused. 0.16.3 differs only in
            // the patch part and joins.
            string output = Run("peer 0.15.0;peer 0.16.3", Dino());
            Assert.Contains("> peer 0.15.0\n[peer] refused: BabyDino: the peer has 0.15.0, this game has 0.16.0 (Minor must match)", output);
            Assert.Contains("> peer 0.16.3\n[peer] joined", output);
        }

        [Fact]
        public void The_copy_follows_the_owners_clips_and_voice()
        {
            // The peer joins after 8 s, and sampling every 0.2 s starts after a further 0.2 s
            // wait.
            string output = Run("wait 8;peer;wait 0.2;" + Sampled(60, 0.2f), Dino(("CuriosityPlayerChance", 100), ("GiftChance", 0)));
            var owner = output.Samples();
            var copy = output.Samples("BabyDino(peer)");
            Assert.Equal(owner.Count, copy.Count);
            int changes = 0;
            for (int i = 1; i + 1 < owner.Count; i++)
            {
                // A change is a sample whose clip differs from the one before and stays the same
                // in the next. The copy must show that clip one sample later, so an owner wave at
                // i means a copy wave at i + 1.
                if (owner[i].Clip == owner[i - 1].Clip || owner[i + 1].Clip != owner[i].Clip) continue;
                changes++;
                Assert.Equal(owner[i].Clip, copy[i + 1].Clip);
            }
            // At least five such clip changes must happen, so the comparison is not vacuous.
            Assert.True(changes >= 5);
            Assert.Contains("[peer] BabyDino(peer) clip wave", output);

            // Each call of the owner's is heard on the copy within 0.25 s, before the third 0.2 s wait.
            var lines = output.After("status").Split('\n');
            var calls = Enumerable.Range(0, lines.Length).Where(i => lines[i].StartsWith("[audio] BabyDino(Clone): DinoValheim.assets.sounds_wav")).ToList();
            Assert.NotEmpty(calls);
            foreach (int at in calls)
            {
                // Counts wait commands between an owner call and the next copy call. Reaching the
                // end of the lines means the copy never made that call.
                int waits = 0, j = at + 1;
                for (; j < lines.Length && !lines[j].StartsWith("[audio] BabyDino(peer): DinoValheim.assets.sounds_wav"); j++)
                    if (lines[j].StartsWith("> wait")) waits++;
                Assert.True(j < lines.Length && waits < 3, "no call on the copy after line " + at);
            }
        }

        [Fact]
        public void Hearts_of_a_pet_show_on_the_copy()
        {
            string output = Run("wait 8;peer;wait 1;pet;wait 1", Dino(Stay));
            Assert.Matches(@"\[fx\] vfx_boar_love at .* on BabyDino\(peer\)", output.After("pet"));
        }

        [Fact]
        public void The_copy_shuts_its_eyes_while_the_owner_sleeps()
        {
            // Blinking is off, so the closed-eye material can only come from sleep. The 100 s
            // cooldown allows just one 5 s nap in the 20 s run.
            var settings = Dino(Stay, ("BlinkingEnabled", false), ("SleepDayChance", 100), ("SleepNapSecondsMin", 5), ("SleepNapSecondsMax", 5), ("SleepCooldown", 100));
            string output = Run("peer;wait 20", settings);
            var peer = output.All(@"\[peer\] BabyDino\(peer\) (.*)").Select(m => m.Groups[1].Value).ToList();
            int shut = peer.IndexOf("material BabyDinoMatSleep");
            Assert.True(shut > 0, string.Join(",", peer));
            // The closed-eye material must follow a sleep clip. The next material change must
            // return to the open-eyed one, and wake up must come afterwards.
            Assert.Contains(peer[shut - 1], new[] { "clip sleep down", "clip sleep" });
            Assert.Equal("material BabyDinoMat", peer.Skip(shut + 1).First(p => p.StartsWith("material")));
            Assert.Contains("clip wake up", peer.Skip(shut));
        }
    }
}

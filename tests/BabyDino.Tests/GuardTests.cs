/*
 * Checks that the dino shrugs off damage and enmity, and that the crash watch writes its
 * exception, last-throw and heartbeat logs. Every test uses WanderRadius 2 and compares host,
 * guard or warning lines. Tests that read files under BepInEx call NewRoot first, so no earlier
 * run's files are read.
 */
using System.IO;
using System.Linq;
using Xunit;
using static BabyDino.Tests.Start;

namespace BabyDino.Tests
{
    /// <summary>He cannot be hurt or made an enemy, and the crash watch leaves its files.</summary>
    public class GuardTests
    {
        /// <summary>
        /// Shared by every test here to keep his wandering small.
        /// </summary>
        private static readonly (string, object) Stay = ("WanderRadius", 2);

        [Fact]
        public void Hits_leave_him_whole_but_not_the_boar()
        {
            // Hits the dino and a boar, once directly and once through rpchit, so both damage
            // paths are covered.
            string output = Run("wait 8;hit;rpchit;hit Boar;rpchit Boar", Dino(Stay));
            Assert.Contains("[host] hit BabyDino(Clone): health 1000000 -> 1000000", output);
            Assert.Contains("[host] rpchit BabyDino(Clone): health 1000000 -> 1000000", output);
            // The boar loses 10 per hit, going from 40 to 30 and then to 20, which proves the hits
            // land. The dino's 1000000 stays unchanged, and no [hit] line is logged for him.
            Assert.Contains("[hit] Boar(Clone) health 40 -> 30\n[host] hit Boar(Clone): health 40 -> 30", output);
            Assert.Contains("[hit] Boar(Clone) health 30 -> 20\n[host] rpchit Boar(Clone): health 30 -> 20", output);
            Assert.DoesNotContain("[hit] BabyDino", output);
        }

        [Fact]
        public void He_is_never_an_enemy_while_factions_still_decide_for_others()
        {
            // Asks about the player and the boar before the wait, then about the dino. The boar
            // result shows that faction rules still decide for others.
            string output = Run("enemy Boar;wait 8;enemy;enemy Boar", Dino(Stay));
            Assert.Contains("IsEnemy(Player(Clone), Boar(Clone)) = True", output);
            Assert.Contains("IsEnemy(BabyDino(Clone), Player(Clone)) = False", output);
            Assert.Contains("IsEnemy(BabyDino(Clone), Boar(Clone)) = False", output);
        }

        [Fact]
        public void Exceptions_are_written_with_their_stage_and_floods_are_counted()
        {
            string root = NewRoot();
            // Two non-dino errors come first, then one from DinoBrain. Only the dino error may
            // print a guard line.
            string output = Run("wait 8;error other;error other;error DinoBrain broke", Dino(Stay), root);
            Assert.Contains("[Error  :  BabyDino] [guard] DINO EXCEPTION: Exception: DinoBrain broke (full trace in BepInEx/dino-exceptions.log)", output);
            Assert.Single(output.All(@"\[guard\] DINO EXCEPTION"));
            string log = File.ReadAllText(Path.Combine(root, "BepInEx", "dino-exceptions.log"));
            // Each entry starts with a bracket at the start of a line. Skip(1) drops the text
            // before the first entry.
            var entries = log.Split("\n[").Skip(1).ToList();
            Assert.Equal(2, entries.Count);
            Assert.Matches(@"Exception  other   stage: .*\nException: other\n", entries[0]);
            Assert.Matches(@"Exception  \*\*\* DINO \*\*\*   stage: brain: .*\nException: DinoBrain broke\n", entries[1]);
            // The first non-dino error gets its own entry, and the repeat is only counted inside
            // the later dino entry, which also carries the brain stage.
            Assert.Contains("-- suppressed 1 further non-dino lines in the last second", entries[1]);
            Assert.Contains("-- last stages: ", entries[1]);
            string thrown = File.ReadAllText(Path.Combine(root, "BepInEx", "dino-last-throw.log"));
            // The last-throw file keeps the type and message of the most recent dino throw.
            Assert.Contains("thrown: System.Exception  *** DINO ***\n  message: DinoBrain broke", thrown);
        }

        [Fact]
        public void The_heartbeat_file_tracks_each_dino()
        {
            string root = NewRoot();
            // A 2 s heartbeat over 12 s must write tick lines with position, distance and local
            // ownership.
            Run("wait 12", Dino(Stay, ("Diagnostics.HeartbeatSeconds", 2)), root, verbose: true);
            string beat = File.ReadAllText(Path.Combine(root, "BepInEx", "dino-heartbeat.log"));
            Assert.Contains("dino heartbeat (tick)", beat);
            Assert.Matches(@"#1 BabyDino\(Clone\)  pos=\(\S+, 32\.0, \S+\)  dist=\d+\.\d  owner=local", beat);

            root = NewRoot();
            // A heartbeat of 0 stops the tick lines, but spawn stages are still logged as debug
            // lines.
            string output = Run("wait 12", Dino(Stay, ("Diagnostics.HeartbeatSeconds", 0)), root, verbose: true);
            Assert.Contains("[dbg] heartbeat: spawn: BabyDino (stage spawn: BabyDino,", output);
            Assert.DoesNotContain("(tick)", File.ReadAllText(Path.Combine(root, "BepInEx", "dino-heartbeat.log")));

            root = NewRoot();
            Run("wait 12;error DinoBrain broke", Dino(Stay, ("Diagnostics.CrashWatch", false)), root);
            // With CrashWatch off, only the config folder may exist under BepInEx, even after a
            // dino error.
            Assert.Equal(new[] { "config" }, Directory.GetFileSystemEntries(Path.Combine(root, "BepInEx")).Select(Path.GetFileName));
        }

        [Fact]
        public void Debug_lines_only_when_verbose()
        {
            // Verbose can come from the run flag or from Diagnostics.Verbose. Without either, no
            // [dbg] line appears and the build line is printed exactly once.
            Assert.Contains("[dino] build = RELEASE, verbose logging ON", Run("wait 8", Dino(Stay), verbose: true));
            Assert.Contains("] [dbg] ", Run("wait 8", Dino(Stay, ("Diagnostics.Verbose", true))));
            string quiet = Run("wait 8", Dino(Stay));
            Assert.DoesNotContain("[dbg]", quiet);
            Assert.Single(quiet.All(@"\[dino\] build = RELEASE, verbose logging off"));
        }

        [Fact]
        public void A_dino_destroyed_behind_ZNetScenes_back_is_dropped_from_it()
        {
            // destroy removes the dino outside ZNetScene. The warning must come after that command
            // and name the zdo, prefab and owner.
            string output = Run("wait 8;destroy;wait 2", Dino(Stay));
            Assert.Matches(@"\[Warning:  BabyDino\] \[guard\] dropped a dead ZNetScene instance that vanilla would have retried every frame: zdo 1:\d+ prefab BabyDino owner 1",
                output.After("destroy"));
        }
    }
}

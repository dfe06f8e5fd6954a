/*
 * Starts the game on a fresh root and checks that the plugin loads its asset and writes one config
 * entry per Config.Bind call. It also checks that an edited value is read back, the prefab is
 * registered with the expected components, and quitting leaves nothing patched.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BabyDino.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Loads_and_writes_every_setting_then_reads_an_edit()
        {
            string root = Start.NewRoot();
            string first = Start.Run("wait 2;quit", root: root);
            Assert.Contains("[guard] dino exceptions -> ", first);
            Assert.Contains("BabyDino asset loaded: 2 bones, 17 clips, 8 verts", first);
            Assert.Contains("BabyDino loaded — Mrauw!", first);
            string cfg = File.ReadAllText(Start.ConfigPath(root));
            // Counts Config.Bind calls in the plugin source, using a path relative to the test
            // output folder. Each bind must yield one default-value entry in the file.
            int bound = Regex.Matches(File.ReadAllText("../../../../../src/DinoPlugin.cs"), @"Config\.Bind\(").Count;
            Assert.Equal(bound, Regex.Matches(cfg, @"(?m)^# Default value: .*\n\w+ = ").Count);
            Assert.Contains("## % chance per spawn attempt (applies on restart)\n# Setting type: Single\n# Default value: 15\nSpawnChance = 15", cfg);

            // Edits the written file, then reruns on the same root. The chance of 55 in the debug
            // line proves the edit was read, and Verbose is switched on so that line appears.
            File.WriteAllText(Start.ConfigPath(root), cfg.Replace("SpawnChance = 15", "SpawnChance = 55").Replace("Verbose = false", "Verbose = true"));
            Assert.Matches(@"\[dbg\] spawn config: .* chance=55", Start.Run("quit", root: root));
        }

        [Fact]
        public void Registers_the_prefab_built_from_the_neck()
        {
            string output = Start.Run("wait 2");
            var registered = Regex.Match(output, @"BabyDino registered: nview=True layer=character comps=(.*)");
            Assert.True(registered.Success, output);
            // Each expected component must appear followed by a comma, and the components listed
            // next must be absent.
            foreach (var part in new[] { "DinoAI", "DinoRig", "DinoAnimator", "DinoBrain", "DinoPet", "DinoSleepFx", "DinoWetFx" })
                Assert.Contains(part + ",", registered.Groups[1].Value);
            foreach (var gone in new[] { "AnimalAI", "Footstep", "CharacterDrop" })
                Assert.DoesNotContain(gone, registered.Groups[1].Value);
            Assert.DoesNotContain("MakeCreature failed", output);
            Assert.DoesNotContain("could not clone", output);
        }

        [Fact]
        public void Quit_unpatches()
        {
            Assert.Contains("[host] game closed, methods still patched: 0", Start.Run("quit"));
        }
    }
}

/*
 * Exercises petting: hover text, the Dino Love buff and its settings, refusal of repeated, held or
 * alt pets, petting turned off, and waking him from a nap. Each test keeps him near the origin
 * with WanderRadius 2 and waits for him. It then issues look or pet and reads the hud, se, msg, fx
 * and sample lines.
 */
using System.Linq;
using Xunit;
using static BabyDino.Tests.Start;

namespace BabyDino.Tests
{
    /// <summary>Petting: hover text, the Dino Love buff, hearts and following the player.</summary>
    public class PetTests
    {
        private static readonly (string, object) Stay = ("WanderRadius", 2);

        [Fact]
        public void Look_shows_his_name_and_the_use_key()
        {
            string output = Run("wait 8;look", Dino(Stay));
            Assert.Contains("[hud] Little Baby Dino\n[hud] Little Baby Dino\n[hud] [<color=yellow><b>E</b></color>] Mrauw!\n", output);
        }

        [Fact]
        public void Pet_gives_the_buff_waves_puffs_hearts_and_follows_for_a_while()
        {
            var settings = Dino(Stay, ("PetFollowSecondsMin", 12), ("PetFollowSecondsMax", 12));
            // Pets him, then moves the player to x 12 and later to x -12. With a 12 s follow time
            // he tracks the first move during 10 s of samples and has stopped following during the
            // next 15 s.
            string output = Run("wait 8;pet;wait 1;status;player 12 0;" + Sampled(10) + ";player -12 0;" + Sampled(15), settings);
            Assert.Contains("[se] Dino Love 300 s, stamina regen x1.10: +10% stamina regeneration for 5 min\n", output);
            Assert.Contains("[msg] TopLeft: Dino Love", output);
            Assert.Contains("[msg] Center: Mrauw!", output);
            Assert.Matches(@"\[fx\] vfx_boar_love at .* on BabyDino\(Clone\)", output);
            // One second after the pet, the 300 s buff shows 299 s left.
            Assert.Contains("effects: Dino Love 299 s, stats: Feeds 1", output);
            string pet = output.After("pet");
            // A voice line must appear between the pet and the status command.
            Assert.Contains("[audio] BabyDino(Clone): DinoValheim.assets.sounds_wav.", pet.Substring(0, pet.IndexOf("> status")));
            Assert.Equal("wave", pet.Samples()[0].Clip);
            var follow = output.After("player 12 0").Until("player -12 0").Samples();
            Assert.True(follow.Last().DistanceTo(12, 0) <= 2.3f);
            var after = output.After("player -12 0").Samples();
            // Once the follow time has run out, he stays more than 10 away from the player at x
            // -12.
            Assert.True(after.Last().DistanceTo(-12, 0) > 10f);

            var stronger = Run("wait 8;pet", Dino(Stay, ("PetBuffSeconds", 120), ("PetBuffStaminaPercent", 25)));
            // PetBuffSeconds 120 and 25 percent show up as 2 min and x1.25.
            Assert.Contains("[se] Dino Love 120 s, stamina regen x1.25: +25% stamina regeneration for 2 min\n", stronger);
        }

        [Fact]
        public void A_second_pet_within_a_second_and_hold_or_alt_do_nothing()
        {
            string output = Run("wait 8;pet hold;pet alt;pet;pet;wait 1;pet", Dino(Stay));
            // hold and alt are refused, and the first plain pet works. The immediate repeat is
            // refused, and the pet after 1 s works again.
            Assert.Equal(new[] { "False", "False", "True", "False", "True" },
                output.All(@"\[host\] pet: (\w+)").Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void With_petting_off_he_is_only_a_name()
        {
            string output = Run("wait 8;look;pet", Dino(Stay, ("PettingEnabled", false)));
            // With petting off, the hover shows only the name twice with no use-key line, and pet
            // returns False.
            Assert.Contains("[hud] Little Baby Dino\n[hud] Little Baby Dino\n> pet\n[host] pet: False", output);
            Assert.DoesNotContain("[se]", output);
        }

        [Fact]
        public void A_pet_wakes_him_and_he_follows_at_once()
        {
            // A 60 s nap means he is still asleep at 12 s when the pet comes.
            var settings = Dino(Stay, ("SleepDayChance", 100), ("SleepNapSecondsMin", 60), ("SleepNapSecondsMax", 60));
            string output = Run("wait 12;status;pet;" + Sampled(4), settings);
            Assert.Equal("sleep", output.After("status").Samples()[0].Clip);
            var after = output.After("pet").Samples();
            // From the ninth sample on, no sleep or wake-up clip appears. By the end he must be
            // more than 2 closer to the player at the origin than at the start.
            Assert.DoesNotContain(after.Skip(8), s => s.Clip.StartsWith("sleep") || s.Clip == "wake up");
            Assert.True(after.Last().DistanceTo(0, 0) < after[0].DistanceTo(0, 0) - 2f);
        }
    }
}

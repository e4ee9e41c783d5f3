/*
 * Drives the beast-form feature through keys, menu clicks and console commands on freshly booted
 * worlds, and checks transforming, switching forms, boss-driven progression and the camera. Most
 * tests start from Game.WithRace, which opens the menu with H and picks a bloodline, then tap G
 * (one frame down) or hold it for half a second. Progression tests call Progression.Invalidate
 * after changing keys and before reading counts or unlock state.
 */
using System;
using UnityEngine;
using Xunit;

namespace NotRaces.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Half a second is 25 frames of 0.02 s with G down, long enough to count as a hold that
        /// switches form, where Game.Press keeps the key down for one frame and counts as a tap.
        /// </summary>
        static void HoldMorphKey() { Game.Hold(KeyCode.G, 0.5f); }

        [Fact]
        public void J4_TapMorphKey_TransformsWithBonusHealthAndEffect_TapAgainRestores()
        {
            Player p = Game.WithRace("Werewolf");
            // Five damage takes health from 25 to 20, a ratio of 0.8 that the form keeps both
            // ways: 0.8 of the transformed maximum of 40 is 32, and back at 25 it is 20 again.
            World.HitPlayer(5f, 0f);
            GameCamera cam = GameCamera.instance;

            Game.Press(KeyCode.G);

            Assert.True(Game.Said("You become a Fenring!"));
            Assert.Equal(40f, p.GetMaxHealth());
            Assert.Equal(32f, p.GetHealth(), 3);
            Assert.Equal(2f, ((SE_Stats)Game.Effect(p, "Fenring form")).m_addArmor);
            Assert.Equal(4.8f, cam.m_distance, 3);
            Assert.Equal(1.9f, cam.m_baseOffset.y, 3);
            // The form is also written to the player's network object, where Fenring reads as 1
            // and the normal shape as 0; the peer test in VisualTests builds its copy from this
            // value.
            Assert.Equal(1, p.GetComponent<ZNetView>().GetZDO().GetInt(NotRacesPlayer.ZForm));

            Game.Press(KeyCode.G);

            Assert.True(Game.Said("You return to your normal shape."));
            Assert.Equal(25f, p.GetMaxHealth());
            Assert.Equal(20f, p.GetHealth(), 3);
            Assert.Null(Game.Effect(p, "Fenring form"));
            Assert.Equal(4f, cam.m_distance, 3);
            Assert.Equal(6f, cam.m_maxDistance, 3);
            Assert.Equal(1.6f, cam.m_baseOffset.y, 3);
            Assert.Equal(0, p.GetComponent<ZNetView>().GetZDO().GetInt(NotRacesPlayer.ZForm));
        }

        [Fact]
        public void MorphKey_WithoutBloodlineOrAsHuman_SaysWhy()
        {
            Game.NewWorld();
            Game.Press(KeyCode.G);
            Assert.True(Game.Said("Choose your bloodline first - press H"));

            Game.WithRace("Human");
            // WithRace boots a new world and clears the shown messages, so this Said can only
            // match what the Human attempt printed.
            Game.Press(KeyCode.G);
            Assert.True(Game.Said("Humans have no beast form - but they learn faster than anyone."));
        }

        [Fact]
        public void CannotTransform_WhileDeadSittingTeleportingOrPlacing()
        {
            // Each setter puts a fresh werewolf into one blocking state: no health, attached
            // (sitting), teleporting or placing a build piece. Every pass reboots the world so
            // that no state carries into the next.
            Action<Player>[] states =
            {
                pl => pl.m_health = 0f, pl => pl.m_attached = true, pl => pl.m_teleporting = true, pl => pl.m_placeMode = true
            };
            foreach (Action<Player> state in states)
            {
                Player p = Game.WithRace("Werewolf");
                state(p);
                Game.Press(KeyCode.G);
                Assert.True(Game.Said("You cannot transform right now."));
                Assert.Equal(FormId.None, NotRacesPlayer.Local.Form);
            }
        }

        [Fact]
        public void J5_HoldMorphKey_SwitchesToTheNextUnlockedForm()
        {
            Player p = Game.WithRace("Werewolf");
            // A hold while untransformed only changes which form the next tap uses, so the form
            // stays None until the tap.
            HoldMorphKey();
            Assert.True(Game.Said("Beast form: Wolf - tap G to transform."));
            Assert.Equal(FormId.None, NotRacesPlayer.Local.Form);

            Game.Press(KeyCode.G);
            Assert.Equal(FormId.Wolf, NotRacesPlayer.Local.Form);

            // Transformed: a direct swap, with no turning back in between.
            HoldMorphKey();
            Assert.Equal(FormId.Fenring, NotRacesPlayer.Local.Form);
            Assert.False(Game.Said("You return to your normal shape."));
            // The networked value follows the direct swap too, reading 1 for Fenring as in the tap
            // test.
            Assert.Equal(1, p.GetComponent<ZNetView>().GetZDO().GetInt(NotRacesPlayer.ZForm));
        }

        [Fact]
        public void SwitchForm_WithOneFormOrNoOtherUnlocked_SaysSo()
        {
            Game.WithRace("Trollkin");
            HoldMorphKey();
            Assert.True(Game.Said("You have only one beast form."));

            // Trollkin has a single form, while Dragonborn has a second one that is still locked,
            // so the message names that form and what unlocks it.
            Game.WithRace("Dragonborn");
            HoldMorphKey();
            Assert.True(Game.Said("No other form yet - Asksvin: Defeat The Elder to unlock."));
        }

        [Fact]
        public void UseThisForm_InTheMenu_PicksTheBeastForm()
        {
            Game.WithRace("Werewolf");
            Game.Press(KeyCode.H);
            Game.Click("Use this form");
            Assert.True(Game.Said("Your beast form is now the Wolf."));

            // The second H closes the menu before the tap, which shows that the menu choice, not
            // only its message, decides the form.
            Game.Press(KeyCode.H);
            Game.Press(KeyCode.G);
            Assert.Equal(FormId.Wolf, NotRacesPlayer.Local.Form);
        }

        [Fact]
        public void J11_BossKey_RaisesBossesDamageAndHealthScale_AndUnlocksAFormOnce()
        {
            Player p = Game.WithRace("Werewolf");
            // devcommands enables cheats so that setkey can set the boss key. The ten-second wait
            // runs 500 frames, and Assert.Single checks that the unlock message appears once
            // across all of them.
            Game.Type("devcommands");
            Game.Type("setkey defeated_bonemass");
            Game.Wait(10f);

            Assert.Single(Game.Shown.FindAll(l => l.Contains("New beast form unlocked: Ulv! Hold G to switch forms.")));
            Game.Type("notraces");
            Assert.True(Game.Said("bosses defeated = 1 (damage x1.4)."));
            // The same 30-point health bonus, scaled by 0.5 with no bosses, gives J4's 40; scaled
            // by 0.75 after one boss it gives 25 + 22.5 = 47.5.
            Game.Press(KeyCode.G);
            Assert.Equal(25f + 30f * 0.75f, p.GetMaxHealth(), 3);
        }

        [Fact]
        public void PlayersUniqueKey_CountsAsABoss()
        {
            Player p = Game.NewWorld();
            // The key goes into the player's own uniques rather than the world's global keys and
            // still counts as a defeated boss.
            p.m_uniques.Add("defeated_dragon");
            Progression.Invalidate();
            Assert.Equal(1, Progression.Bosses());
            Assert.True(Forms.Get(FormId.Moder).IsUnlocked);
        }

        [Fact]
        public void Keys_AreTrimmedLowerCasedAndCutAtTheFirstSpace()
        {
            Game.NewWorld();
            // Leading and trailing spaces, the capitals and everything after the first inner space
            // are all dropped, so this key matches defeated_bonemass and counts once.
            ZoneSystem.instance.SetGlobalKey("  Defeated_Bonemass 123 ");
            Progression.Invalidate();
            Assert.True(Progression.HasKey("defeated_bonemass"));
            Assert.Equal(1, Progression.Bosses());
        }

        [Fact]
        public void Scales_AndToolTier_ClampAtTheirEnds()
        {
            // Below zero bosses, each scale and the tool tier take their lowest value (1, 0.5, 0);
            // far past the last boss they take their highest (7.4, 2.75, 4).
            Assert.Equal(1f, Progression.DamageScale(-1));
            Assert.Equal(7.4f, Progression.DamageScale(50));
            Assert.Equal(0.5f, Progression.HealthScale(-3));
            Assert.Equal(2.75f, Progression.HealthScale(20));
            Assert.Equal(0, Progression.ToolTier(-2));
            Assert.Equal(4, Progression.ToolTier(9));
        }

        [Fact]
        public void ActiveForm_FallsBackFromALockedOrForeignSavedForm()
        {
            Player p = Game.NewWorld();
            RaceDef wolves = Races.Get(RaceId.Werewolf);
            // Ulv is a werewolf form that is still locked in a new world, and Drake belongs to
            // another race, so both saved choices fall back to Fenring; only the unlocked Wolf is
            // returned as saved.
            RaceStore.SetPreferredForm(p, FormId.Ulv);
            Assert.Equal(FormId.Fenring, RaceStore.GetActiveForm(p, wolves));
            RaceStore.SetPreferredForm(p, FormId.Drake);
            Assert.Equal(FormId.Fenring, RaceStore.GetActiveForm(p, wolves));
            RaceStore.SetPreferredForm(p, FormId.Wolf);
            Assert.Equal(FormId.Wolf, RaceStore.GetActiveForm(p, wolves));
        }

        [Fact]
        public void NextUnlockedForm_WrapsAndSkipsLockedForms()
        {
            Game.NewWorld();
            RaceDef wolves = Races.Get(RaceId.Werewolf);
            // With Ulv locked, the werewolf cycle is just Fenring and Wolf, each leading to the
            // other. Once the Bonemass key unlocks Ulv, Wolf leads to Ulv and Ulv wraps round to
            // Fenring.
            Assert.Equal(FormId.Wolf, RaceStore.NextUnlockedForm(wolves, FormId.Fenring));
            Assert.Equal(FormId.Fenring, RaceStore.NextUnlockedForm(wolves, FormId.Wolf));

            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            Progression.Invalidate();
            Assert.Equal(FormId.Ulv, RaceStore.NextUnlockedForm(wolves, FormId.Wolf));
            Assert.Equal(FormId.Fenring, RaceStore.NextUnlockedForm(wolves, FormId.Ulv));
        }

        [Fact]
        public void MarkSeen_IsTrueOncePerForm()
        {
            Player p = Game.NewWorld();
            // Each form is tracked separately, and MarkSeen returns true only the first time a
            // form is marked for this player.
            Assert.True(RaceStore.MarkSeen(p, FormId.Ulv));
            Assert.False(RaceStore.MarkSeen(p, FormId.Ulv));
            Assert.True(RaceStore.MarkSeen(p, FormId.Cultist));
            Assert.False(RaceStore.MarkSeen(p, FormId.Cultist));
        }

        [Fact]
        public void Camera_ChangeIsTakenBack_ButAnotherChangeToItsMaximumIsKept()
        {
            Game.WithRace("Trollkin");
            GameCamera cam = GameCamera.instance;
            // The player's own zoom of 5.5 is set before transforming, so the revert must bring
            // back this value rather than a default.
            cam.m_distance = 5.5f;

            // Trollkin form raises the maximum from 6 to 8.5 and the distance to 8; reverting
            // restores 6 and the saved 5.5.
            Game.Press(KeyCode.G);
            Assert.Equal(8.5f, cam.m_maxDistance, 3);
            Assert.Equal(8f, cam.m_distance, 3);
            Game.Press(KeyCode.G);
            Assert.Equal(6f, cam.m_maxDistance, 3);
            Assert.Equal(5.5f, cam.m_distance, 3);

            Game.Press(KeyCode.G);
            // A change made to the maximum while transformed survives the revert, while the
            // distance is still put back to 5.5.
            cam.m_maxDistance = 12f;
            Game.Press(KeyCode.G);
            Assert.Equal(12f, cam.m_maxDistance, 3);
            Assert.Equal(5.5f, cam.m_distance, 3);
        }
    }
}

/*
 * Drives the bloodline menu with key presses and clicks by label. It checks when the menu opens by
 * itself, how it frees the cursor and blocks player input, and how a first choice applies on one
 * click while a switch needs a confirming click within four seconds.
 */
using UnityEngine;
using Xunit;

namespace NotRaces.Tests
{
    public class MenuTests
    {
        [Fact]
        public void J2_MenuOpensByItselfAndAFirstChoiceAppliesAtOnce()
        {
            Player p = Game.NewWorld(autoMenu: true);
            // The menu opens by itself after a delay: it is still shut at 2.5 seconds (125 frames)
            // and open once another second has passed.
            Game.Wait(2.5f);
            Assert.False(RaceMenu.IsOpen);
            Game.Wait(1f);
            Assert.True(RaceMenu.IsOpen);
            Assert.True(Game.OnScreen("Choose your bloodline"));
            Assert.True(Game.OnScreen("[Decide later]"));

            // Unity lays out a click's event as the event before it, so the click's pass keeps
            // that pass's rows and the chosen race shows from the next pass.
            int rows = GUI.Drawn.Count;
            GUI.Click("Loxkin");
            Game.Frames(1);
            Assert.Equal(rows, GUI.Drawn.Count);
            Game.Frames(1);
            Assert.True(Game.OnScreen("LOXKIN"));
            // A first bloodline needs no confirmation: one click on Become applies it and closes
            // the menu.
            Game.Click("Become a Loxkin");

            Assert.False(RaceMenu.IsOpen);
            Assert.Equal(RaceId.Loxkin, RaceStore.GetRace(p));
            Assert.True(Game.Said("The Loxkin bloodline awakens in you!"));
        }

        [Fact]
        public void WhileOpen_CursorIsFreeAndPlayerTakesNoInput_EscapeClosesWithoutPauseMenu()
        {
            Player p = Game.NewWorld();
            Game.Press(KeyCode.H);
            Assert.True(RaceMenu.IsOpen);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);

            // A left click normally raises unarmed skill, but here the level stays at 0, which
            // shows the player takes no input while the menu is open.
            Game.Press(KeyCode.Mouse0);
            Assert.Equal(0f, p.GetSkillLevel(Skills.SkillType.Unarmed));

            // Escape closes only the race menu: the pause menu stays hidden, and the cursor is
            // locked and hidden again.
            Game.Press(KeyCode.Escape);
            Assert.False(RaceMenu.IsOpen);
            Assert.False(Menu.IsVisible());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
        }

        [Fact]
        public void DecideLater_ClosesWithAReminder()
        {
            Game.NewWorld();
            Game.Press(KeyCode.H);
            Game.Click("Decide later");

            Assert.False(RaceMenu.IsOpen);
            Assert.True(Game.Said("Press H whenever you want to choose your bloodline."));
        }

        [Fact]
        public void Switch_NeedsASecondClickWithinFourSeconds_AnotherRaceCancelsIt()
        {
            Player p = Game.WithRace("Trollkin");
            Game.Press(KeyCode.H);
            Game.Click("Werewolf");
            Game.Click("Switch: Become a Werewolf");
            Assert.True(Game.OnScreen("[Click again to confirm]"));
            // 4.1 seconds is past the four-second window, so the pending switch lapses and the
            // button shows its first-step label again.
            Game.Wait(4.1f);
            Assert.True(Game.OnScreen("[Switch: Become a Werewolf]"));

            Game.Click("Switch: Become a Werewolf");
            // Picking another race drops the pending confirmation, so going back to Werewolf shows
            // the first-step label and the race is unchanged.
            Game.Click("Dragonborn");
            Game.Click("Werewolf");
            Assert.True(Game.OnScreen("[Switch: Become a Werewolf]"));
            Assert.Equal(RaceId.Trollkin, RaceStore.GetRace(p));

            Game.Click("Switch: Become a Werewolf");
            Game.Click("Click again to confirm");
            Assert.Equal(RaceId.Werewolf, RaceStore.GetRace(p));
        }

        [Fact]
        public void BloodlineChangeOff_KeepsAChosenBloodline()
        {
            Player p = Game.WithRace("Trollkin");
            // With race change turned off after a choice, the switch button becomes a label whose
            // click changes nothing.
            NotRacesPlugin.AllowRaceChange.Value = false;
            Game.Press(KeyCode.H);
            Game.Click("Werewolf");
            Assert.True(Game.OnScreen("[Your bloodline is already chosen]"));

            Game.Click("Your bloodline is already chosen");
            Assert.Equal(RaceId.Trollkin, RaceStore.GetRace(p));
        }
    }
}

/*
 * Checks the notraces console command, typed through Game.Type, by its effect on the stored
 * bloodline, the race menu and the messages it prints, including the refusal while bloodline
 * change is off and the case with no live player.
 */
using Xunit;

namespace NotRaces.Tests
{
    public class CommandTests
    {
        [Fact]
        public void J10_NotracesResetTypedInTheConsoleClearsTheBloodline()
        {
            Player p = Game.WithRace("Werewolf");
            Game.Type("notraces");
            // The bare command prints the status, with no form before G and a damage factor of 1.0
            // for zero bosses, followed by the usage.
            Assert.True(Game.Said("NotRaces 1.0.0: bloodline = Werewolf, current form = none, bosses defeated = 0 (damage x1.0)."));
            Assert.True(Game.Said("Usage: notraces menu | notraces reset"));

            Game.Type("notraces reset");

            Assert.Equal(RaceId.None, RaceStore.GetRace(p));
            Assert.Null(Game.Effect(p, "Werewolf blood"));
            Assert.True(Game.Said("NotRaces: bloodline cleared - press H to choose again."));
            Assert.True(Game.Said("Your bloodline has been forgotten."));
        }

        [Fact]
        public void NotracesMenu_OpensTheMenu()
        {
            Game.NewWorld();
            Game.Type("notraces menu");
            Assert.True(RaceMenu.IsOpen);
        }

        [Fact]
        public void Reset_WithBloodlineChangeOff_IsRefusedUntilDevcommands()
        {
            Player p = Game.WithRace("Trollkin");
            NotRacesPlugin.AllowRaceChange.Value = false;

            Game.Type("notraces reset");
            Assert.True(Game.Said("changing bloodline is disabled on this game (needs devcommands)"));
            Assert.Equal(RaceId.Trollkin, RaceStore.GetRace(p));

            Game.Type("devcommands");
            Game.Type("notraces reset");
            // Typing devcommands lifts the refusal, so the same reset now clears the Trollkin
            // bloodline.
            Assert.Equal(RaceId.None, RaceStore.GetRace(p));
        }

        [Fact]
        public void WithoutAPlayer_AsksToJoinAWorldFirst()
        {
            Player p = Game.NewWorld();
            UnityEngine.Object.Destroy(p.gameObject);
            // One frame passes so the destroyed player is gone before the command looks for one.
            Game.Frames(1);

            Game.Type("notraces");
            Assert.True(Game.Said("NotRaces: join a world first."));
        }
    }
}

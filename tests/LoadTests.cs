/*
 * Boots the plug-in once through Game.NewWorld and checks what loading did: the patch count in the
 * captured console log and in AppliedPatches, no failure line, and the settings read from the
 * config file that Game writes beforehand.
 */
using Xunit;

namespace NotRaces.Tests
{
    public class LoadTests
    {
        [Fact]
        public void J1_Load_BindsSettingsAndAppliesEveryPatch()
        {
            Game.NewWorld();

            Assert.Contains("NotRaces 1.0.0 loaded - 15 patches applied.", Game.LoadLog);
            Assert.DoesNotContain("Could not apply", Game.LoadLog);
            Assert.Equal(15, NotRacesPlugin.AppliedPatches.Count);
            // General settings: from the config file when present, else the defaults.
            Assert.Equal(1.5f, NotRacesPlugin.MenuScale.Value);
            Assert.Equal(UnityEngine.KeyCode.G, NotRacesPlugin.MorphKey.Value);
            Assert.True(NotRacesPlugin.BeastSounds.Value);
            foreach (FormDef f in Forms.All)
            {
                Assert.NotNull(f.CfgOffsetY);
                Assert.NotNull(f.CfgCamHeight);
                Assert.NotNull(f.CfgCamDistance);
                // That file sets only the Cultist scale, to 0.9; every other form keeps its
                // default.
                Assert.Equal(f.Id == FormId.Cultist ? 0.9f : f.DefScale, f.Scale);
            }
        }
    }
}

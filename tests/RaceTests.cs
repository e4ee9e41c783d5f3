/*
 * Checks the one passive status effect each race gets, that it returns after being removed, the
 * Human skill-rate bonus, and how a stored race string is read back from the player's custom data.
 */
using UnityEngine;
using Xunit;

namespace NotRaces.Tests
{
    public class RaceTests
    {
        [Fact]
        public void J3_ChosenRaceGetsItsOnePassive_ReplacedOnASwitch()
        {
            Player p = Game.WithRace("Dragonborn");
            SE_Stats passive = (SE_Stats)Game.Effect(p, "Dragonborn blood");
            Assert.NotNull(passive);
            Assert.Equal(-0.5f, passive.m_fallDamageModifier);
            Assert.Equal(StatusEffect.StatusAttribute.ColdResistance, passive.m_attributes);
            // The passive is the player's only status effect, and a switch removes the old passive
            // instead of keeping it alongside the new one.
            Assert.Single(p.GetSEMan().GetStatusEffects());

            Game.Press(KeyCode.H);
            Game.Click("Loxkin");
            Game.Click("Switch: Become a Loxkin");
            Game.Click("Click again to confirm");

            Assert.Null(Game.Effect(p, "Dragonborn blood"));
            Assert.Equal(150f, ((SE_Stats)Game.Effect(p, "Loxkin blood")).m_addMaxCarryWeight);
            Assert.Single(p.GetSEMan().GetStatusEffects());
        }

        [Fact]
        public void Passive_IsPutBackWithinASecondAfterItIsRemoved()
        {
            Player p = Game.WithRace("Trollkin");
            p.GetSEMan().RemoveStatusEffect(StatusEffects.PassiveHash(RaceId.Trollkin));
            Assert.Null(Game.Effect(p, "Trollkin blood"));

            // Within one second (50 frames), the passive comes back with no further input.
            Game.Wait(1f);
            Assert.NotNull(Game.Effect(p, "Trollkin blood"));
        }

        [Fact]
        public void Human_GainsSkillsTwentyPercentFaster_OthersAtTheNormalRate()
        {
            Player human = Game.WithRace("Human");
            Game.Press(KeyCode.Mouse0);
            // One unarmed swing gives 1 level at the normal rate, as the Werewolf shows; the Human
            // 20% bonus makes it 1.2.
            Assert.Equal(1.2f, human.GetSkillLevel(Skills.SkillType.Unarmed), 3);

            Player wolf = Game.WithRace("Werewolf");
            Game.Press(KeyCode.Mouse0);
            Assert.Equal(1f, wolf.GetSkillLevel(Skills.SkillType.Unarmed), 3);
        }

        [Fact]
        public void StoredRace_ThatDoesNotParseOrIsUnknown_ReadsAsNone()
        {
            Player p = Game.NewWorld();
            p.m_customData["NotRaces_Race"] = "Elf";
            Assert.Equal(RaceId.None, RaceStore.GetRace(p));
            // "42" is numeric text rather than a race name, and it reads as None just as the
            // unknown name Elf does.
            p.m_customData["NotRaces_Race"] = "42";
            Assert.Equal(RaceId.None, RaceStore.GetRace(p));
            p.m_customData["NotRaces_Race"] = "Loxkin";
            Assert.Equal(RaceId.Loxkin, RaceStore.GetRace(p));
        }
    }
}

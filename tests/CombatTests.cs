/*
 * Checks shape-shifted combat through simulated input and time. Each test starts a world with or
 * without a bloodline, transforms with G and presses or holds mouse buttons. It then advances time
 * with Game.Wait, Game.Hold or Game.Frames and reads health, stamina, skills, received HitData, or
 * Combat's multiplier and target rules. Targets are spawned at set distances so they fall inside
 * or outside an attack's reach. Tests that set boss keys call Progression.Invalidate before the
 * checks that depend on them.
 */
using UnityEngine;
using Xunit;

namespace NotRaces.Tests
{
    public class CombatTests
    {
        // The bloodline chosen, transformed, and the shared cooldown of the morph run out.
        static Player Transformed(string race)
        {
            Player p = Game.WithRace(race);
            Game.Press(KeyCode.G);
            Game.Wait(0.5f);
            return p;
        }

        /// <summary>
        /// A wall on the piece layer with WearNTear and Piece; the collider keeps the stub's 1 m
        /// size with its centre raised 1 m, spanning y 0.5 to 1.5.
        /// </summary>
        static GameObject Building(float distance)
        {
            GameObject go = new GameObject("Wall");
            go.layer = LayerMask.NameToLayer("piece");
            go.transform.position = new Vector3(0f, 0f, distance);
            go.AddComponent<Collider>().center = new Vector3(0f, 1f, 0f);
            go.AddComponent<WearNTear>();
            go.AddComponent<Piece>();
            return go;
        }

        [Fact]
        public void J6_AttackThroughSetControls_DamagesTheEnemyInFrontAfterTheHitDelay()
        {
            Player p = Transformed("Werewolf");
            Character front = World.SpawnEnemy(1.5f);
            Character far = World.SpawnEnemy(6f);

            Game.Press(KeyCode.Mouse0);
            // Nothing lands on the press itself: the damage comes only after the attack's hit
            // delay, inside the following 0.3 s wait.
            Assert.Equal(200f, front.GetHealth());
            Game.Wait(0.3f);

            // The enemy at 1.5 m loses 22, while the one at 6 m is beyond the attack's reach and
            // keeps 200.
            Assert.Equal(178f, front.GetHealth(), 3);
            Assert.Equal(200f, far.GetHealth());
            Assert.Equal(44f, p.m_stamina, 3);
            // 0.4 from the beast hit; a native attack would have added 1 more.
            Assert.Equal(0.4f, p.GetSkillLevel(Skills.SkillType.Unarmed), 3);
        }

        [Fact]
        public void Cooldown_ASecondPressTooSoonDoesNothing_NotEnoughStaminaFlashesTheBar()
        {
            Player p = Transformed("Werewolf");
            Game.Press(KeyCode.Mouse0);
            Game.Wait(0.3f);
            // A second press 0.3 s after the first falls inside the cooldown, so no stamina is
            // taken.
            Game.Press(KeyCode.Mouse0);
            Assert.Equal(44f, p.m_stamina, 3);

            Game.Wait(0.6f);
            // After 0.9 s in all the cooldown is over, so only the 3 stamina, below what the
            // attack costs, refuses this press.
            p.m_stamina = 3f;
            Game.Press(KeyCode.Mouse0);
            Assert.Equal(3f, p.m_stamina, 3);
            Assert.True(Game.Said("The stamina bar flashes empty."));
        }

        [Fact]
        public void Leap_JumpsAndHitsWhereItComesTo_OnlyFromTheGround()
        {
            Player p = Transformed("Werewolf");
            Character target = World.SpawnEnemy(6.5f);

            Game.Press(KeyCode.Mouse1);
            Assert.True(p.m_body.linearVelocity.y > 4f);
            Assert.True(p.m_body.linearVelocity.z > 10f);
            Game.Wait(0.6f);
            Assert.Equal(200f - 34f, target.GetHealth(), 1);

            Game.Wait(5f);
            // After five seconds, the forced jump and two frames leave the player in the air,
            // where the leap is refused and takes no stamina.
            p.ForceJump(Vector3.up * 5f);
            Game.Frames(2);
            float stamina = p.m_stamina;
            Game.Press(KeyCode.Mouse1);
            Assert.Equal(stamina, p.m_stamina, 3);
        }

        [Fact]
        public void Bloodlust_HealsFifteenPercentOfTheDamageDealt()
        {
            Player p = Transformed("Werewolf");
            World.SpawnEnemy(1.5f);
            World.HitPlayer(10f, 0f);
            Game.Wait(1f);

            Game.Press(KeyCode.Mouse0);
            Game.Wait(0.3f);
            // 30 left after the hit and the wait, plus 15% of the 22 dealt (3.3), gives 33.3.
            Assert.Equal(30f + 22f * 0.15f, p.GetHealth(), 2);
        }

        [Fact]
        public void HitQueuedBeforeAFormChange_DoesNotLand()
        {
            Transformed("Werewolf");
            Character enemy = World.SpawnEnemy(1.5f);
            Game.Press(KeyCode.Mouse0);
            // G before the hit delay has run changes form, and the pending hit must be dropped, so
            // the enemy keeps all 200.
            Game.Press(KeyCode.G);
            Game.Wait(0.5f);
            Assert.Equal(200f, enemy.GetHealth());
        }

        [Fact]
        public void DamageMultiplier_FollowsBossesSettingSkillAndTheWerewolfMoon()
        {
            Player p = Game.NewWorld();
            FormDef fenring = Forms.Get(FormId.Fenring);
            FormDef troll = Forms.Get(FormId.Troll);
            Assert.Equal(1f, Combat.DamageMultiplier(p, fenring), 3);

            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Progression.Invalidate();
            // From a base of 1 with no bosses, one defeated boss raises the factor to 1.4.
            Assert.Equal(1.4f, Combat.DamageMultiplier(p, fenring), 3);

            NotRacesPlugin.DamageMultiplier.Value = 2f;
            // The setting multiplies the result, 1.4 × 2 = 2.8; a setting of 0 still leaves at
            // least 0.01.
            Assert.Equal(2.8f, Combat.DamageMultiplier(p, fenring), 3);
            NotRacesPlugin.DamageMultiplier.Value = 0f;
            Assert.True(Combat.DamageMultiplier(p, fenring) >= 0.01f);
            NotRacesPlugin.DamageMultiplier.Value = 1f;

            p.RaiseSkill(Skills.SkillType.Unarmed, 100f);
            Assert.Equal(1.4f * 1.5f, Combat.DamageMultiplier(p, fenring), 3);

            EnvMan.s_night = true;
            // At night the Fenring gets ×1.25 more (2.1 × 1.25 = 2.625); the Troll form does not,
            // nor the Fenring once WerewolfMoonBonus is off.
            Assert.Equal(1.4f * 1.5f * 1.25f, Combat.DamageMultiplier(p, fenring), 3);
            Assert.Equal(1.4f * 1.5f, Combat.DamageMultiplier(p, troll), 3);
            NotRacesPlugin.WerewolfMoonBonus.Value = false;
            Assert.Equal(1.4f * 1.5f, Combat.DamageMultiplier(p, fenring), 3);
        }

        [Fact]
        public void Buildings_AreHitOnlyWithTheSettingOn()
        {
            Transformed("Werewolf");
            WearNTear wall = Building(1.5f).GetComponent<WearNTear>();
            Game.Press(KeyCode.Mouse0);
            Game.Wait(0.6f);
            Assert.Equal(400f, wall.m_health);

            NotRacesPlugin.AttacksHitBuildings.Value = true;
            Game.Press(KeyCode.Mouse0);
            Game.Wait(0.6f);
            Assert.Equal(400f - 22f, wall.m_health, 2);
        }

        /// <summary>
        /// A bare IDestructible that keeps the last HitData it is given, so the test can read the
        /// tool tier and chop damage of a hit.
        /// </summary>
        class Rock : MonoBehaviour, IDestructible
        {
            internal HitData Last;
            public void Damage(HitData hit) { Last = hit; }
        }

        [Fact]
        public void ToolTier_FollowsBossesOnlyForAttacksThatHaveIt()
        {
            Transformed("Trollkin");
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            Progression.Invalidate();
            GameObject go = new GameObject("Rock");
            go.transform.position = new Vector3(0f, 0f, 2f);
            go.AddComponent<Collider>();
            Rock rock = go.AddComponent<Rock>();

            Game.Press(KeyCode.Mouse0);
            Game.Wait(0.7f);
            // With two bosses down, a Trollkin hit carries tool tier 2 and a chop of 40 scaled by
            // 1.9.
            Assert.Equal(2, rock.Last.m_toolTier);
            Assert.Equal(40f * 1.9f, rock.Last.m_damage.m_chop, 2);

            Transformed("Werewolf");
            go = new GameObject("Rock");
            go.transform.position = new Vector3(0f, 0f, 1.5f);
            go.AddComponent<Collider>();
            rock = go.AddComponent<Rock>();
            Game.Press(KeyCode.Mouse0);
            Game.Wait(0.5f);
            Assert.Equal(0, rock.Last.m_toolTier);
        }

        [Fact]
        public void Players_AreValidTargetsOnlyWhenBothHavePvpOn()
        {
            Player p = Game.NewWorld();
            Player other = World.SpawnPeer();
            Assert.False(Combat.IsValidTarget(p, other));
            p.m_pvp = true;
            Assert.False(Combat.IsValidTarget(p, other));
            other.m_pvp = true;
            Assert.True(Combat.IsValidTarget(p, other));
            Assert.False(Combat.IsValidTarget(p, p));
            Assert.True(Combat.IsValidTarget(p, World.SpawnEnemy(3f)));
        }

        [Fact]
        public void Frenzy_StacksShortenCooldownsAndEndThreeSecondsAfterTheLastHit()
        {
            Player p = Game.WithRace("Werewolf");
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            Progression.Invalidate();
            NotRacesPlayer.Local.SelectForm(FormId.Ulv);
            Game.Press(KeyCode.G);
            Game.Wait(0.5f);
            World.SpawnEnemy(1.5f);

            // Rend: 7 stamina, 0.6 s cooldown, 0.51 s with one stack.
            Game.Press(KeyCode.Mouse0);
            // 0.58 s is short of the base 0.6 s, so this second press fires only because the first
            // hit's stack cut the cooldown to 0.51 s.
            Game.Wait(0.58f);
            Game.Press(KeyCode.Mouse0);
            // 0.49 s is enough only at two stacks (0.42 s); three Rends at 7 leave 50 - 21.
            Game.Wait(0.49f);
            Game.Press(KeyCode.Mouse0);
            Assert.Equal(50f - 21f, p.m_stamina, 2);

            // 3.5 s without a hit ends the stacks; the next hit gives one back (0.51 s), so a
            // press 0.49 s later is refused.
            Game.Wait(3.5f);
            p.m_stamina = 50f;
            Game.Press(KeyCode.Mouse0);
            Game.Wait(0.49f);
            Game.Press(KeyCode.Mouse0);
            Assert.Equal(43f, p.m_stamina, 2);

            // Held for 3 s: cooldowns 0.6, 0.51, 0.42, then 0.33 at three stacks, and no shorter.
            Game.Wait(3.5f);
            World.Enemies[0].m_health = 10000f;
            p.m_maxStamina = p.m_stamina = 1000f;
            Game.Hold(KeyCode.Mouse0, 3f);
            // Attacks start at 0, 0.6, 1.11 and 1.53 s, then every 0.33 s up to 2.85 s, about 8
            // Rends of 7 stamina, inside 7.5 to 9.5.
            Assert.InRange((1000f - p.m_stamina) / 7f, 7.5f, 9.5f);
        }

        [Fact]
        public void Projectile_IsHandedTheComputedHit_OrTheShotHitsTheFirstThingOnItsLine()
        {
            Player p = Transformed("Dragonborn");
            Character enemy = World.SpawnEnemy(4f);
            Game.Press(KeyCode.Mouse0);
            Game.Wait(0.3f);

            // The Dragonborn shot is a root object with a Projectile; the damage is handed to it
            // rather than dealt at once, so the enemy is still untouched.
            Projectile shot = Host.Roots().Find(r => r.GetComponent<Projectile>() != null).GetComponent<Projectile>();
            Assert.Equal(16f, shot.m_damage.m_damage.m_frost, 3);
            Assert.Equal(6f, shot.m_damage.m_damage.m_pierce, 3);
            Assert.Equal(new Vector3(0f, 0f, 30f), shot.m_vel);
            Assert.Equal(p, shot.m_owner);
            Assert.Equal(200f, enemy.GetHealth());

            Attack spit = Creatures.Get(FormId.Drake).Primary.Attack;
            GameObject projectile = spit.m_attackProjectile;
            // With a prefab lacking Projectile the attack hits the first target on its line, 22 to
            // the enemy at 4 m; finally puts the prefab back.
            spit.m_attackProjectile = new GameObject("not a projectile");
            try
            {
                Game.Wait(0.5f);
                Game.Press(KeyCode.Mouse0);
                Game.Wait(0.3f);
                Assert.Equal(200f - 22f, enemy.GetHealth(), 2);
            }
            finally { spit.m_attackProjectile = projectile; }
        }

        [Fact]
        public void J7_TrollRegenerationAndFrostAura_WorkOverTime()
        {
            Player troll = Transformed("Trollkin");
            World.HitPlayer(30f, 0f);
            float hurt = troll.GetHealth();
            Game.Wait(3.1f);
            // Trollkin regains 2% of 75 health per second; three ticks within 3.1 s give 3 × 1.5 =
            // 4.5.
            Assert.Equal(hurt + 3 * 0.02f * 75f, troll.GetHealth(), 2);

            Transformed("Dragonborn");
            Character near = World.SpawnEnemy(3f);
            Character far = World.SpawnEnemy(7f);
            Game.Wait(3.1f);
            // The frost aura takes 4 per tick from the enemy at 3 m, two ticks in 3.1 s, and
            // misses the one at 7 m.
            Assert.Equal(200f - 2 * 4f, near.GetHealth(), 2);
            Assert.Equal(200f, far.GetHealth());
        }
    }
}

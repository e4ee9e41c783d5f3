/*
 * Transforms players and checks the creature puppet built under them: the player renderers it
 * hides, the transform effects and their cleanup, animation and sound that follow the player, and
 * the copy a peer shows from the stored form. Other tests cover the puppet's stripped components,
 * the effect safety check, the private attack picker reached by reflection, and a transform with
 * the creature prefab removed. The helpers find the puppet child, count switched-off renderers
 * under the player's visual (inactive ones included) and count root objects by name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace NotRaces.Tests
{
    public class VisualTests
    {
        static Transform Puppet(Player p) { return p.transform.Find("NotRaces_" + NotRacesPlayer.Local.Form); }
        static int Hidden(Player p) { return System.Array.FindAll(p.m_visual.GetComponentsInChildren<Renderer>(true), r => r.forceRenderingOff).Length; }
        static int Live(string name) { return Host.Roots().FindAll(r => r.name == name).Count; }

        [Fact]
        public void J12_MorphBuildsThePuppet_RevertRestores_ThePeersCopyFollowsTheStoredForm()
        {
            Player p = Game.WithRace("Werewolf");
            Game.Press(KeyCode.G);

            Transform puppet = p.transform.Find("NotRaces_Fenring");
            Assert.NotNull(puppet);
            Assert.Equal("Visual(Clone)", puppet.GetChild(0).name);
            Assert.Equal(2, Hidden(p));
            Assert.Equal(1, Live("NotRaces_TransformFx"));
            Assert.Equal(1, Live("vfx_odin_despawn(Clone)"));
            Assert.Equal(1, Live("sfx_gp_eikthyr(Clone)"));
            Assert.True(GameCamera.instance.m_shake > 0f);
            // The flash light fades to near zero within 0.7 seconds, which is 35 frames.
            Light flash = Host.Roots().Find(r => r.name == "NotRaces_TransformFx").GetComponentInChildren<Light>();
            Game.Wait(0.7f);
            Assert.True(flash.intensity < 0.01f);

            // Holding W for a second drives the puppet's animator from the player's movement;
            // precision 0 compares forward_speed rounded to whole units.
            Input.SetKey(KeyCode.W, true);
            Game.Wait(1f);
            Input.SetKey(KeyCode.W, false);
            Animator anim = puppet.GetComponentInChildren<Animator>();
            Assert.Equal(4f, anim.GetFloat("forward_speed"), 0);
            Assert.True(Live("sfx_fenring_step(Clone)") > 0);
            Game.Wait(2f);
            Assert.Equal(0, Live("NotRaces_TransformFx"));

            // A peer spawned after the transform builds its own puppet from the stored form and
            // hides the same two renderers, but plays no transform effect on joining.
            Player peer = World.SpawnPeer();
            Game.Frames(1);
            Assert.NotNull(peer.transform.Find("NotRaces_Fenring"));
            Assert.Equal(2, Hidden(peer));
            Assert.Equal(0, Live("NotRaces_TransformFx"));

            // A single local attack sets the attack flag on both the local puppet and the peer's
            // copy.
            Game.Press(KeyCode.Mouse0);
            Assert.True(anim.GetBool("attack"));
            Assert.True(peer.transform.Find("NotRaces_Fenring").GetComponentInChildren<Animator>().GetBool("attack"));

            // Reverting removes both puppets and unhides every renderer, and it leaves two effect
            // roots where the peer's join left none.
            Game.Press(KeyCode.G);
            Assert.Null(p.transform.Find("NotRaces_Fenring"));
            Assert.Null(peer.transform.Find("NotRaces_Fenring"));
            Assert.Equal(0, Hidden(p));
            Assert.Equal(0, Hidden(peer));
            Assert.Equal(2, Live("NotRaces_TransformFx"));
        }

        [Fact]
        public void PuppetStrip_RemovesScriptsCollidersAndTheRigidbody_KeepsZsfxAndLightFlicker()
        {
            Player p = Game.WithRace("Trollkin");
            Game.Press(KeyCode.G);
            GameObject model = Puppet(p).GetChild(0).gameObject;

            Assert.Null(model.GetComponentInChildren<FootStep>(true));
            Assert.Null(model.GetComponentInChildren<Collider>(true));
            Assert.Null(model.GetComponentInChildren<Rigidbody>(true));
            Assert.NotNull(model.GetComponentInChildren<ZSFX>(true));
            Assert.NotNull(model.GetComponentInChildren<AudioSource>(true));
            Assert.NotNull(model.GetComponentInChildren<LightFlicker>(true));
        }

        [Fact]
        public void HurtWhileTransformed_PlaysTheCreaturesHurtSound()
        {
            Game.WithRace("Loxkin");
            Game.Press(KeyCode.G);
            Game.Frames(2);
            World.HitPlayer(5f, 0f);
            Game.Frames(2);
            Assert.Equal(1, Live("sfx_lox_hurt(Clone)"));
        }

        [Fact]
        public void IsSafe_RefusesPrefabsWithNetworkCharacterItemProjectileOrDestructibleParts()
        {
            Game.NewWorld();
            // A plain object passes. Each of the five part types fails the check even on an
            // inactive child, so inactive children are inspected too.
            Assert.True(Fx.IsSafe(new GameObject("smoke")));
            foreach (System.Func<GameObject, Component> part in new System.Func<GameObject, Component>[]
            {
                go => go.AddComponent<ZNetView>(), go => go.AddComponent<Character>(), go => go.AddComponent<ItemDrop>(),
                go => go.AddComponent<Projectile>(), go => go.AddComponent<WearNTear>()
            })
            {
                GameObject prefab = new GameObject("prefab");
                GameObject child = new GameObject("part");
                child.transform.SetParent(prefab.transform, false);
                child.SetActive(false);
                part(child);
                Assert.False(Fx.IsSafe(prefab));
            }
        }

        static CreatureAttack Borrowed(string item, bool projectile)
        {
            return new CreatureAttack { ItemName = item, IsProjectile = projectile, Attack = new Attack() };
        }

        /// <summary>
        /// Pick is private, so the test calls it by reflection with the candidate list and the
        /// form's attack definition.
        /// </summary>
        static CreatureAttack Pick(List<CreatureAttack> list, AttackDef def)
        {
            MethodInfo pick = typeof(Creatures).GetMethod("Pick", BindingFlags.NonPublic | BindingFlags.Static);
            return (CreatureAttack)pick.Invoke(null, new object[] { list, def });
        }

        [Fact]
        public void Creatures_PickAHintedAttackOfTheWantedKindFirst_AndLeaveTauntsOutUnlessAsked()
        {
            CreatureAttack bite = Borrowed("beast_bite", false), claw = Borrowed("beast_claw", false);
            CreatureAttack spit = Borrowed("beast_spit", true), taunt = Borrowed("beast_taunt", false);
            List<CreatureAttack> list = new List<CreatureAttack> { taunt, bite, claw, spit };

            // Claw beats bite, which comes earlier in the list, because it matches the hint. A
            // projectile kind takes spit even though the hint names claw. A taunt hint alone does
            // not pick the taunt; only UseTaunt does.
            Assert.Same(claw, Pick(list, new AttackDef { Kind = AttackKind.Melee, Hints = new[] { "claw" } }));
            Assert.Same(spit, Pick(list, new AttackDef { Kind = AttackKind.Projectile, Hints = new[] { "claw" } }));
            Assert.Same(bite, Pick(list, new AttackDef { Kind = AttackKind.Stomp, Hints = new[] { "taunt" } }));
            Assert.Same(taunt, Pick(list, new AttackDef { Kind = AttackKind.Stomp, Hints = new[] { "taunt" }, UseTaunt = true }));
        }

        [Fact]
        public void MissingCreaturePrefab_LeavesTheFormWorkingWithoutAModel()
        {
            Player p = Game.WithRace("Loxkin");
            GameObject lox = ZNetScene.instance.GetPrefab("Lox");
            // The cached entry for Lox is dropped along with the prefab so that the transform
            // looks the prefab up again. The finally block restores the prefab and drops the entry
            // again so that later tests rebuild it.
            IDictionary cache = (IDictionary)typeof(Creatures).GetField("s_cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ZNetScene.instance.m_prefabs.Remove(lox);
            cache.Remove(FormId.Lox);
            try
            {
                Game.Press(KeyCode.G);
                Assert.Equal(FormId.Lox, NotRacesPlayer.Local.Form);
                Assert.NotNull(Game.Effect(p, "Lox form"));
                // The form's effect and health bonus still apply; only the puppet is missing, and
                // no player renderer is hidden.
                Assert.Equal(85f, p.GetMaxHealth());
                Assert.Null(Puppet(p));
                Assert.Equal(0, Hidden(p));
            }
            finally
            {
                ZNetScene.instance.m_prefabs.Add(lox);
                cache.Remove(FormId.Lox);
            }
        }
    }
}

/*
 * Reads a form's borrowed creature prefab and caches what the shapeshift needs from it: the visual
 * model, usable attacks, sound and hit effects, and footstep data. Get looks up the form, fetches
 * the prefab from the network scene and builds the entry, caching it per form. Build gathers
 * attack items from the humanoid setup and picks primary and secondary attacks with Pick. It also
 * prepares the animation clips so their events no longer need a receiver. CreatureAttack and
 * CreatureInfo hold the result, and GetAttack is how callers reach an attack by slot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NotRaces
{
    internal class CreatureAttack
    {
        public string ItemName;
        public ItemDrop.ItemData Item;
        public Attack Attack;
        public bool IsProjectile;

        /// <summary>
        /// Null for attacks not marked as projectiles, so callers read a null here as having no
        /// object to spawn.
        /// </summary>
        public GameObject Projectile
        {
            get { return IsProjectile && Attack != null ? Attack.m_attackProjectile : null; }
        }

        /// <summary>
        /// A chained attack starts at its first step, suffixed 0, and an attack with two or more
        /// random variants picks one at random. Example: base "attack" with three variants returns
        /// attack0, attack1 or attack2, since integer Random.Range excludes its upper bound. Null
        /// when there is no animation.
        /// </summary>
        public string PickAnimation()
        {
            if (Attack == null || string.IsNullOrEmpty(Attack.m_attackAnimation)) return null;
            string a = Attack.m_attackAnimation;
            if (Attack.m_attackChainLevels > 1) return a + "0";
            if (Attack.m_attackRandomAnimations >= 2) return a + UnityEngine.Random.Range(0, Attack.m_attackRandomAnimations).ToString();
            return a;
        }
    }

    internal class CreatureInfo
    {
        public GameObject Prefab;
        public GameObject Visual;
        public readonly List<CreatureAttack> Attacks = new List<CreatureAttack>();
        public CreatureAttack Primary;
        public CreatureAttack Secondary;
        public EffectList Alert;
        public EffectList Idle;
        /// <summary>
        /// Idle interval and chance keep these defaults unless the prefab's AI supplies positive
        /// values. FootlessDistance likewise keeps 1.5 unless the prefab gives more than 0.1.
        /// </summary>
        public float IdleInterval = 10f;
        public float IdleChance = 0.5f;
        public EffectList Hit;
        public EffectList Jump;
        public EffectList FlyLoop;
        public readonly List<FootStep.StepEffect> Steps = new List<FootStep.StepEffect>();
        public readonly List<string> Feet = new List<string>();
        public bool Footless;
        public float FootlessDistance = 1.5f;
        public bool HasStepEvents;

        /// <summary>
        /// Index 0 gives the primary attack; any other index, negative ones included, gives the
        /// secondary.
        /// </summary>
        public CreatureAttack GetAttack(int index) { return index == 0 ? Primary : Secondary; }
    }

    internal static class Creatures
    {
        /// <summary>
        /// Per-form cache whose entries are reused only while their prefab object still exists.
        /// </summary>
        private static readonly Dictionary<FormId, CreatureInfo> s_cache = new Dictionary<FormId, CreatureInfo>();
        /// <summary>
        /// Clips whose events have already been rewritten, so a clip shared by several controllers
        /// is written once.
        /// </summary>
        private static readonly HashSet<AnimationClip> s_preparedClips = new HashSet<AnimationClip>();

        internal static CreatureInfo Get(FormId id)
        {
            // c.Prefab uses Unity's destroyed-object test, so an entry whose prefab is gone gets
            // rebuilt.
            if (s_cache.TryGetValue(id, out CreatureInfo c) && c != null && c.Prefab) return c;
            FormDef form = Forms.Get(id);
            ZNetScene scene = ZNetScene.instance;
            if (form == null || scene == null) return null;
            GameObject prefab = null;
            try { prefab = scene.GetPrefab(form.Prefab); } catch (Exception e) { Util.LogOnce("getprefab-" + form.Prefab, e); }
            // A missing prefab is not cached, so later calls look again, while the warning is
            // logged only once.
            if (prefab == null)
            {
                Util.WarnOnce("noprefab-" + form.Prefab, "Creature prefab '" + form.Prefab + "' for the " + form.Name + " form was not found - the form works, but without its model.");
                return null;
            }
            CreatureInfo info;
            try { info = Build(prefab, form); }
            catch (Exception e) { Util.LogOnce("build-" + form.Prefab, e); info = new CreatureInfo { Prefab = prefab }; }
            s_cache[id] = info;
            return info;
        }

        private static CreatureInfo Build(GameObject prefab, FormDef form)
        {
            CreatureInfo info = new CreatureInfo { Prefab = prefab };
            // The model is the child named Visual, else the first animator below the root. An
            // animator on the root itself is not used.
            Transform visual = prefab.transform.Find("Visual");
            if (visual == null)
            {
                Animator a = prefab.GetComponentInChildren<Animator>(true);
                if (a != null && a.gameObject != prefab) visual = a.transform;
            }
            info.Visual = visual != null ? visual.gameObject : null;

            List<GameObject> items = new List<GameObject>();
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                // Default items, random weapons and every random set are merged without
                // duplicates, and this order decides Pick's fallbacks.
                AddItems(items, humanoid.m_defaultItems);
                AddItems(items, humanoid.m_randomWeapon);
                if (humanoid.m_randomSets != null)
                    foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
                        if (set != null) AddItems(items, set.m_items);
            }
            foreach (GameObject item in items)
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                ItemDrop.ItemData data = drop != null ? drop.m_itemData : null;
                Attack a = data != null && data.m_shared != null ? data.m_shared.m_attack : null;
                if (a == null) continue;
                // Items with neither an animation nor a projectile are left out.
                if (string.IsNullOrEmpty(a.m_attackAnimation) && a.m_attackProjectile == null) continue;
                // An attack counts as a projectile only if it has a projectile object and a
                // projectile attack type; other types stay non-projectile.
                bool projectile = a.m_attackProjectile != null && (a.m_attackType == Attack.AttackType.Projectile || a.m_attackType == Attack.AttackType.TriggerProjectile);
                // Names are lowercased for hint matching. Contains compares case-sensitively, so a
                // hint with capitals never matches.
                info.Attacks.Add(new CreatureAttack { ItemName = item.name.ToLowerInvariant(), Item = data, Attack = a, IsProjectile = projectile });
            }
            info.Primary = Pick(info.Attacks, form.Primary);
            info.Secondary = Pick(info.Attacks, form.Secondary);

            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                info.Alert = ai.m_alertedEffects;
                info.Idle = ai.m_idleSound;
                if (ai.m_idleSoundInterval > 0f) info.IdleInterval = ai.m_idleSoundInterval;
                if (ai.m_idleSoundChance > 0f) info.IdleChance = ai.m_idleSoundChance;
            }
            Character character = prefab.GetComponent<Character>();
            if (character != null)
            {
                info.Hit = character.m_hitEffects;
                info.Jump = character.m_jumpEffects;
                info.FlyLoop = character.m_flyingContinuousEffect;
            }
            FootStep foot = prefab.GetComponentInChildren<FootStep>(true);
            if (foot != null)
            {
                if (foot.m_effects != null) info.Steps.AddRange(foot.m_effects);
                if (foot.m_feet != null)
                    foreach (Transform f in foot.m_feet)
                        if (f != null) info.Feet.Add(f.name);
                info.Footless = foot.m_footlessFootsteps;
                if (foot.m_footlessTriggerDistance > 0.1f) info.FootlessDistance = foot.m_footlessTriggerDistance;
            }
            if (info.Visual != null)
            {
                Animator anim = info.Visual.GetComponentInChildren<Animator>(true);
                if (anim != null) info.HasStepEvents = PrepareClips(anim.runtimeAnimatorController);
            }

            StringBuilder list = new StringBuilder();
            foreach (CreatureAttack a in info.Attacks) list.Append(a.ItemName).Append(a.IsProjectile ? "(projectile)" : "").Append(' ');
            NotRacesPlugin.Log.LogInfo(form.Name + " form uses '" + prefab.name + "'. Visual: " + (info.Visual != null ? info.Visual.name : "missing") + ". "
                + string.Format("Attacks: {0}| primary={1} secondary={2} | ", list, info.Primary?.ItemName ?? "-", info.Secondary?.ItemName ?? "-")
                + string.Format("steps={0} feet={1} stepEvents={2} footless={3}", info.Steps.Count, info.Feet.Count, info.HasStepEvents, info.Footless));
            return info;
        }

        /// <summary>
        /// Sets every animation event in the controller's clips to DontRequireReceiver, so events
        /// with no handling component raise no errors. Returns whether any clip carries a FootStep
        /// event. A failure on one clip is logged and the rest continue.
        /// </summary>
        private static bool PrepareClips(RuntimeAnimatorController controller)
        {
            bool any = false;
            if (controller == null) return false;
            AnimationClip[] clips;
            try { clips = controller.animationClips; }
            catch { return false; }
            if (clips == null) return false;
            foreach (AnimationClip clip in clips)
            {
                if (clip == null) continue;
                try
                {
                    AnimationEvent[] evts = clip.events;
                    if (evts == null || evts.Length == 0) continue;
                    bool changed = false;
                    foreach (AnimationEvent e in evts)
                    {
                        if (e.functionName == "FootStep") any = true;
                        if (e.messageOptions != SendMessageOptions.DontRequireReceiver)
                        {
                            e.messageOptions = SendMessageOptions.DontRequireReceiver;
                            changed = true;
                        }
                    }
                    // clip.events hands back a copy, so the changes take effect only once assigned
                    // back.
                    if (changed && s_preparedClips.Add(clip)) clip.events = evts;
                }
                catch (Exception e) { Util.LogOnce("clip-" + clip.name, e); }
            }
            return any;
        }

        private static void AddItems(List<GameObject> list, GameObject[] items)
        {
            if (items == null) return;
            foreach (GameObject item in items)
                if (item != null && !list.Contains(item)) list.Add(item);
        }

        /// <summary>
        /// Item names containing taunt or idle count as taunts.
        /// </summary>
        private static bool IsTaunt(CreatureAttack a) { return a.ItemName.Contains("taunt") || a.ItemName.Contains("idle"); }

        /// <summary>
        /// Searches in four passes. First comes a hint match of the wanted kind, then the first
        /// non-taunt of that kind, then a hint match of either kind, then any non-taunt. Taunts are
        /// allowed in hint matches only when UseTaunt is set. Hints are tried in order, so with
        /// hints bite, claw and items claw, bite, the bite item wins. Returns null when nothing
        /// fits or no hints and no non-taunts exist.
        /// </summary>
        private static CreatureAttack Pick(List<CreatureAttack> list, AttackDef def)
        {
            if (def == null || list.Count == 0) return null;
            bool wantProjectile = def.Kind == AttackKind.Projectile;
            foreach (string hint in def.Hints)
            {
                foreach (CreatureAttack a in list)
                {
                    if (a.IsProjectile != wantProjectile) continue;
                    if (!def.UseTaunt && IsTaunt(a)) continue;
                    if (a.ItemName.Contains(hint)) return a;
                }
            }
            foreach (CreatureAttack a in list)
                if (a.IsProjectile == wantProjectile && !IsTaunt(a)) return a;
            foreach (string hint in def.Hints)
            {
                foreach (CreatureAttack a in list)
                {
                    if (!def.UseTaunt && IsTaunt(a)) continue;
                    if (a.ItemName.Contains(hint)) return a;
                }
            }
            foreach (CreatureAttack a in list)
                if (!IsTaunt(a)) return a;
            return null;
        }
    }
}

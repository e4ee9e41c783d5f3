/*
 * Spawns visual and sound effects from game prefabs and effect lists, and refuses any prefab that
 * carries networked, gameplay or physics components. Every spawn path goes through Spawn, which
 * checks the Headless flag and IsSafe, then instantiates, scales, parents and schedules
 * destruction. IsSafe's verdicts are cached per prefab in s_safe. Play and PlayLoop feed
 * effect-list entries into Spawn, and PlayPrefab does the same for a prefab looked up by name in
 * ZNetScene. MorphIn and MorphOut combine smoke, MorphFx particles, camera shake and sounds, and
 * GameSounds chooses the effect list used for the transformation sound and caches each lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NotRaces
{
    // Transformation effects. The game prefabs are never modified.
    internal static class Fx
    {
        /// <summary>
        /// Default lifetime in seconds for spawned effects. A lifetime of zero or less tells Spawn
        /// to skip timed destruction, and PlayLoop depends on that.
        /// </summary>
        internal const float MaxLifetime = 12f;
        // Rejects any prefab that would create real game objects when instantiated.
        internal static bool IsSafe(GameObject prefab)
        {
            if (prefab == null)
                return false;
            bool safe;
            // The cache means the eight component scans below run only once per prefab, even
            // though effects are replayed on every transformation.
            if (s_safe.TryGetValue(prefab, out safe))
                return safe;
            // The true argument makes each scan include inactive children as well, so a disabled
            // sub-object carrying a refused component still marks the prefab unsafe.
            safe = prefab.GetComponentInChildren<ZNetView>(true) == null &&
                   prefab.GetComponentInChildren<Aoe>(true) == null &&
                   prefab.GetComponentInChildren<IProjectile>(true) == null &&
                   prefab.GetComponentInChildren<Character>(true) == null &&
                   prefab.GetComponentInChildren<ItemDrop>(true) == null &&
                   prefab.GetComponentInChildren<SpawnAbility>(true) == null &&
                   prefab.GetComponentInChildren<Ragdoll>(true) == null &&
                   prefab.GetComponentInChildren<IDestructible>(true) == null;
            s_safe[prefab] = safe;
            return safe;
        }

        internal static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot,
            Transform parent = null, float scale = 1f, float lifetime = MaxLifetime)
        {
            // Null means nothing was spawned. That covers headless mode, refused prefabs and
            // exceptions during instantiation.
            if (NotRacesPlugin.Headless || !IsSafe(prefab))
                return null;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                // Scale multiplies the prefab's own local scale instead of replacing it. For
                // example, a prefab at 2 with scale 1.4 ends up at 2.8 per axis.
                if (!Mathf.Approximately(scale, 1f))
                    go.transform.localScale = prefab.transform.localScale * scale;
                if (parent != null)
                    go.transform.SetParent(parent, true);
                // With lifetime 0 the instance lives until its parent is destroyed or a caller
                // destroys it.
                if (lifetime > 0f)
                    UnityEngine.Object.Destroy(go, lifetime);
                return go;
            }
            catch (Exception e)
            {
                // The log key includes the prefab name, so each failing prefab is reported only
                // once.
                Util.LogOnce("fx-" + prefab.name, e);
                return null;
            }
        }

        /// <summary>
        /// Returns true as soon as one enabled entry has a prefab. GameSounds uses this to skip
        /// lists that would play nothing.
        /// </summary>
        internal static bool HasEffects(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null)
                return false;
            foreach (EffectList.EffectData d in list.m_effectPrefabs)
                if (d != null && d.m_enabled && d.m_prefab != null)
                    return true;
            return false;
        }
        // Plays an effect list one-shot at a position.
        internal static void Play(EffectList list, Vector3 pos, Quaternion rot,
            Transform parent = null, float scale = 1f, float lifetime = MaxLifetime)
        {
            if (NotRacesPlugin.Headless || list == null || list.m_effectPrefabs == null)
                return;
            foreach (EffectList.EffectData d in list.m_effectPrefabs)
            {
                if (d == null || !d.m_enabled || d.m_prefab == null)
                    continue;
                // The entry's random-rotation flag replaces the caller's rotation with a fresh
                // random one for that entry only.
                Quaternion r = d.m_randomRotation ? UnityEngine.Random.rotation : rot;
                // The entry's attach flag decides whether it follows parent or stays in world
                // space, and its scale flag decides whether the caller's scale applies or 1 is
                // used. Refused prefabs are skipped silently.
                Spawn(d.m_prefab, pos, r, d.m_attach ? parent : null, d.m_scale ? scale : 1f, lifetime);
            }
        }

        // Plays an effect list attached to a transform (killed with it). Returns the instances.
        internal static List<GameObject> PlayLoop(EffectList list, Transform parent)
        {
            // The returned list is never null. It is empty when headless, when there is nothing to
            // play, or when every spawn was refused.
            List<GameObject> result = new List<GameObject>();
            if (NotRacesPlugin.Headless || list == null || list.m_effectPrefabs == null || parent == null)
                return result;
            foreach (EffectList.EffectData d in list.m_effectPrefabs)
            {
                if (d == null || !d.m_enabled || d.m_prefab == null)
                    continue;
                // A lifetime of 0 gives these instances no timer. They end with parent or through
                // the returned list.
                GameObject go = Spawn(d.m_prefab, parent.position, parent.rotation, parent, 1f, 0f);
                if (go != null)
                    result.Add(go);
            }
            return result;
        }

        // Plays a named game prefab.
        internal static bool PlayPrefab(string name, Vector3 pos, Quaternion rot, float scale = 1f)
        {
            // Named lookup needs ZNetScene, so nothing plays before it exists.
            if (NotRacesPlugin.Headless || ZNetScene.instance == null)
                return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // Returns true only if the prefab exists and Spawn produced an instance. Smoke relies
            // on that to try its next name.
            return prefab != null && Spawn(prefab, pos, rot, null, scale, MaxLifetime) != null;
        }

        /// <summary>
        /// Tried in order; only the first name that actually spawns is used.
        /// </summary>
        private static readonly string[] s_smokeFx =
        {
            "vfx_odin_despawn", "vfx_spawn", "vfx_prespawn",
        };

        private static void Smoke(Vector3 pos, float scale)
        {
            foreach (string name in s_smokeFx)
                if (PlayPrefab(name, pos, Quaternion.identity, scale))
                    return;
        }

        internal static void MorphIn(Transform player, FormDef form)
        {
            if (player == null || form == null || NotRacesPlugin.Headless)
                return;
            Vector3 center = player.position + Vector3.up * 1f;
            // Size is the form's scale relative to its default scale, clamped to 0.6–2 before the
            // camera boost. For example, Scale 1.5 and DefScale 1 give 1.5, and a CamDistance of 3
            // then gives 1.95. The largest result is 2 × 1.6 = 3.2. Max(0.05) keeps the divisor
            // positive.
            float size = Mathf.Clamp(form.Scale / Mathf.Max(0.05f, form.DefScale), 0.6f, 2f);
            if (form.CamDistance >= 5f)
                size *= 1.6f;
            else if (form.CamDistance >= 2.5f)
                size *= 1.3f;
            // Both effect groups are gated separately by configuration, so either can be turned
            // off alone.
            if (NotRacesPlugin.TransformEffects.Value)
            {
                Smoke(center, 1.4f * size);
                MorphFx.Transformation(center, form.FxColor, form.FxColor2, size, false);
                Shake(center, 1.6f);
            }
            if (NotRacesPlugin.BeastSounds.Value)
            {
                // The power sound follows the player and is destroyed after 6 seconds. A null list
                // from GameSounds makes Play return without doing anything.
                Play(GameSounds.Power(form), player.position, player.rotation, player, 1f, 6f);
                CreatureInfo c = Creatures.Get(form.Id);
                if (c != null && c.Alert != null)
                    Play(c.Alert, center, player.rotation, player, 1f, MaxLifetime);
            }
        }

        internal static void MorphOut(Transform player, FormDef form)
        {
            if (player == null || NotRacesPlugin.Headless)
                return;
            // Unlike MorphIn, this accepts a null form and falls back to white.
            Vector3 center = player.position + Vector3.up * 1f;
            if (NotRacesPlugin.TransformEffects.Value)
            {
                Smoke(center, 1f);
                // Mixes halfway toward white. Pure red (1,0,0) becomes (1,0.5,0.5).
                Color c = form != null ? Color.Lerp(form.FxColor, Color.white, 0.5f) : Color.white;
                // The small flag and the fixed 0.7 scale make the reverse transformation a reduced
                // version of MorphIn's.
                MorphFx.Transformation(center, c, new Color(0.85f, 0.8f, 0.7f), 0.7f, true);
                Shake(center, 0.6f);
            }
        }

        private static void Shake(Vector3 pos, float strength)
        {
            // Exceptions from the camera are swallowed, so a failed shake cannot abort the effects
            // already started by the caller.
            try
            {
                if (GameCamera.instance != null)
                    GameCamera.instance.AddShake(pos, 20f, strength, false);
            }
            catch { }
        }

        // Prefab safety checks are done once per prefab.
        private static readonly Dictionary<GameObject, bool> s_safe = new Dictionary<GameObject, bool>();
    }

    // Finds the transformation sound, trying every known powerup. Searching them all
    // makes sure a sound is found even if one powerup is missing or was renamed by an update.
    internal static class GameSounds
    {
        /// <summary>
        /// Fallback names, tried in this order only after the form's own PowerEffects found nothing
        /// usable.
        /// </summary>
        private static readonly string[] s_allPowers =
        {
            "GP_Moder", "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Yagluth", "GP_Queen", "GP_Fader",
        };

        /// <summary>
        /// Holds null results too, so a missing status effect is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, EffectList> s_powers = new Dictionary<string, EffectList>();
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        private static EffectList GetPower(string name)
        {
            EffectList cached;
            if (s_powers.TryGetValue(name, out cached))
                return cached;
            ObjectDB odb = ObjectDB.instance;
            // Returns without caching while ObjectDB is absent, so a later call will try again.
            if (odb == null)
                return null;
            EffectList list = null;
            try
            {
                // The status effect is found by the stable hash of its name, and its start effects
                // supply the sound.
                StatusEffect se = odb.GetStatusEffect(name.GetStableHashCode());
                if (se != null)
                    list = se.m_startEffects;
            }
            catch (Exception e)
            {
                Util.LogOnce("gp-" + name, e);
            }
            s_powers[name] = list;
            return list;
        }

        /// <summary>
        /// Searches in three tiers: the form's own powers, then s_allPowers, then the local
        /// player's adrenaline or level-up effects. The first list that HasEffects accepts is
        /// returned, or null if none is found.
        /// </summary>
        internal static EffectList Power(FormDef form)
        {
            string used = null;
            EffectList list = null;
            if (form != null)
                foreach (string name in form.PowerEffects)
                {
                    EffectList candidate = GetPower(name);
                    if (Fx.HasEffects(candidate))
                    {
                        list = candidate;
                        used = name;
                        break;
                    }
                }
            if (list == null)
                foreach (string name in s_allPowers)
                {
                    EffectList candidate = GetPower(name);
                    if (Fx.HasEffects(candidate))
                    {
                        list = candidate;
                        used = name;
                        break;
                    }
                }
            if (list == null)
            {
                Player lp = Player.m_localPlayer;
                if (lp != null && Fx.HasEffects(lp.m_adrenalinePopEffects))
                {
                    list = lp.m_adrenalinePopEffects;
                    used = "adrenaline";
                }
                else if (lp != null && Fx.HasEffects(lp.m_skillLevelupEffects))
                {
                    list = lp.m_skillLevelupEffects;
                    used = "levelup";
                }
            }
            // Logs once per form name, using "-" for a null form. Later calls that pick a
            // different source are not logged again.
            string log = form != null ? form.Name : "-";
            if (s_logged.Add(log))
                NotRacesPlugin.Log.LogInfo("Transformation sound for " + log + ": " + (used ?? "none found"));
            return list;
        }
    }
}

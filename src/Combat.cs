/*
 * Turns a shapeshifted player's form attacks into game hits. Execute is the entry point. It
 * computes a damage multiplier and looks up the borrowed creature attack for the slot. Projectile
 * attacks then go through Shoot, which falls back to a sphere cast in RayHit when no projectile
 * object can be set up. Other attacks go through AreaHit, which strikes everything in a sphere and
 * reports its damage to characters back to the owner. Aura separately deals a flat elemental tick
 * to nearby enemies; it and AreaHit share one collider buffer and one set of already-hit objects,
 * both reset at the start of each query.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NotRaces
{
    internal static class Combat
    {
        /// <summary>
        /// Shared buffer for overlap queries. A query fills at most 256 entries, so colliders
        /// beyond that in a crowded sphere are not hit. Each loop nulls its slots after reading
        /// them so no collider reference lingers into the next query.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[256];
        /// <summary>
        /// Objects already struck in the current query, so a target with several colliders inside
        /// the sphere takes one hit. Cleared at the start of each query.
        /// </summary>
        private static readonly HashSet<GameObject> s_done = new HashSet<GameObject>();
        /// <summary>
        /// Cached layer masks. Zero means not yet built, so each property computes its mask on
        /// first use.
        /// </summary>
        private static int s_attackMask;
        private static int s_groundMask;
        private static int s_characterMask;

        internal static int AttackMask
        {
            get
            {
                if (s_attackMask == 0) s_attackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                return s_attackMask;
            }
        }

        internal static int GroundMask
        {
            get
            {
                // Unlike AttackMask, this mask includes terrain and leaves out the character
                // layers.
                if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return s_groundMask;
            }
        }

        /// <summary>
        /// Multiplies three factors: boss-progress scaling, the configured multiplier (floored at
        /// 0.01), and 1 plus half the unarmed skill factor. A werewolf form at night gets a further
        /// 1.25 when the moon bonus is on. Example: scale 1.2, config 1 and skill factor 0.4 give
        /// 1.2 × 1 × 1.2 = 1.44, or 1.8 at night. A failure reading the skill or the time of day
        /// just skips that factor.
        /// </summary>
        internal static float DamageMultiplier(Player p, FormDef form)
        {
            float m = Progression.DamageScale(Progression.Bosses()) * Mathf.Max(0.01f, NotRacesPlugin.DamageMultiplier.Value);
            try { m *= 1f + 0.5f * p.GetSkillFactor(Skills.SkillType.Unarmed); } catch { }
            if (form.Race == RaceId.Werewolf && NotRacesPlugin.WerewolfMoonBonus.Value)
            {
                try { if (EnvMan.IsNight()) m *= 1.25f; } catch { }
            }
            return m;
        }

        /// <summary>
        /// Builds a hit with every damage type scaled by mult, while push and stagger come unscaled
        /// from the definition. The hit raises the unarmed skill and can be blocked and dodged.
        /// Callers fill in the point, direction and collider.
        /// </summary>
        private static HitData MakeHit(Player p, AttackDef def, float mult, int toolTier)
        {
            HitData h = new HitData();
            h.m_damage.m_blunt = def.Blunt * mult;
            h.m_damage.m_slash = def.Slash * mult;
            h.m_damage.m_pierce = def.Pierce * mult;
            h.m_damage.m_fire = def.Fire * mult;
            h.m_damage.m_frost = def.Frost * mult;
            h.m_damage.m_poison = def.Poison * mult;
            h.m_damage.m_spirit = def.Spirit * mult;
            h.m_damage.m_chop = def.Chop * mult;
            h.m_damage.m_pickaxe = def.Pickaxe * mult;
            h.m_toolTier = (short)toolTier;
            h.m_pushForce = def.Push;
            h.m_staggerMultiplier = def.Stagger;
            h.m_backstabBonus = 2f;
            h.m_blockable = true;
            h.m_dodgeable = true;
            h.m_skill = Skills.SkillType.Unarmed;
            h.m_skillRaiseAmount = 1f;
            h.m_hitType = HitData.HitType.PlayerHit;
            h.SetAttacker(p);
            return h;
        }

        /// <summary>
        /// Other players count only when both sides have PvP on. Every other character counts only
        /// when the game's enemy check between the two says so.
        /// </summary>
        internal static bool IsValidTarget(Player p, Character target)
        {
            if (target == null || target == p || target.IsDead()) return false;
            if (target.IsPlayer()) return p.IsPVPEnabled() && target.IsPVPEnabled();
            return BaseAI.IsEnemy(p, target);
        }

        internal static int CharacterMask
        {
            get
            {
                if (s_characterMask == 0) s_characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                return s_characterMask;
            }
        }

        /// <summary>
        /// index selects the borrowed creature attack: 0 is primary, any other value secondary.
        /// Projectile attacks return right after shooting, so only area attacks report damage back
        /// to the owner.
        /// </summary>
        internal static void Execute(NotRacesPlayer owner, Player p, FormDef form, AttackDef def, int index)
        {
            if (p == null || form == null || def == null) return;
            float mult = DamageMultiplier(p, form);
            CreatureInfo info = Creatures.Get(form.Id);
            // info is null when the creature prefab is missing, and the attack then runs without
            // borrowed effects or projectile object.
            CreatureAttack ca = info != null ? info.GetAttack(index) : null;
            if (def.Kind == AttackKind.Projectile)
            {
                Shoot(p, form, def, ca, mult);
                return;
            }
            float characterDamage = AreaHit(p, form, def, ca, mult);
            if (characterDamage > 0f && owner != null) owner.OnHitCreatures(characterDamage);
        }

        /// <summary>
        /// Each call hits every valid character within AuraRadius of a point one metre above the
        /// player, once each. Damage is scaled only by boss progress and the configured multiplier,
        /// without the skill and moon factors that attacks get.
        /// </summary>
        internal static void Aura(Player p, FormDef form)
        {
            if (p == null || form == null || form.AuraRadius <= 0f) return;
            Vector3 c = p.transform.position + Vector3.up;
            float dmg = form.AuraDamage * Progression.DamageScale(Progression.Bosses()) * Mathf.Max(0.01f, NotRacesPlugin.DamageMultiplier.Value);
            int n = Physics.OverlapSphereNonAlloc(c, form.AuraRadius, s_hits, CharacterMask, QueryTriggerInteraction.UseGlobal);
            s_done.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = s_hits[i];
                s_hits[i] = null;
                if (col == null) continue;
                Character ch = col.GetComponentInParent<Character>();
                if (ch == null || s_done.Contains(ch.gameObject) || !IsValidTarget(p, ch)) continue;
                s_done.Add(ch.gameObject);
                HitData h = new HitData();
                // Fire, poison and lightning map to their own damage fields; any other aura type,
                // including the default, deals frost.
                if (form.AuraType == HitData.DamageType.Fire) h.m_damage.m_fire = dmg;
                else if (form.AuraType == HitData.DamageType.Poison) h.m_damage.m_poison = dmg;
                else if (form.AuraType == HitData.DamageType.Lightning) h.m_damage.m_lightning = dmg;
                else h.m_damage.m_frost = dmg;
                h.m_point = ch.GetCenterPoint();
                Vector3 away = ch.transform.position - p.transform.position; away.y = 0f;
                // A target standing on the player's spot gives no usable horizontal direction, so
                // the player's facing is used instead.
                h.m_dir = away.sqrMagnitude > 0.001f ? away.normalized : p.transform.forward;
                // No push and no stagger, and the hit can be neither blocked nor dodged.
                h.m_pushForce = 0f; h.m_staggerMultiplier = 0f;
                h.m_blockable = false; h.m_dodgeable = false;
                h.m_ranged = true;
                h.m_hitType = HitData.HitType.PlayerHit;
                h.SetAttacker(p);
                try { ch.Damage(h); } catch (Exception e) { Util.LogOnce("frost-aura", e); }
                MorphFx.Pulse(h.m_point, form.FxColor, form.FxColor2, 0.4f, 10, true);
            }
        }

        /// <summary>
        /// Returns the summed scaled damage dealt to characters, for frenzy and lifesteal. Regular
        /// attacks centre one metre up in front of the player, other kinds half a metre up.
        /// </summary>
        private static float AreaHit(Player p, FormDef form, AttackDef def, CreatureAttack ca, float mult)
        {
            Transform t = p.transform;
            Vector3 c = def.Kind == AttackKind.Melee
                ? t.position + t.forward * def.Range + Vector3.up * 1.0f
                : t.position + t.forward * def.Range + Vector3.up * 0.5f;
            // The tool tier follows bosses defeated only when the definition sets ToolTier;
            // otherwise it is 0.
            int tier = def.ToolTier ? Progression.ToolTier(Progression.Bosses()) : 0;
            int n = Physics.OverlapSphereNonAlloc(c, def.Radius, s_hits, AttackMask, QueryTriggerInteraction.UseGlobal);
            s_done.Clear();
            bool anyCharacter = false;
            bool anyHit = false;
            float characterDamage = 0f;
            for (int i = 0; i < n; i++)
            {
                Collider col = s_hits[i];
                s_hits[i] = null;
                if (col == null) continue;
                GameObject go = Projectile.FindHitObject(col);
                // FindHitObject maps a collider to the object that owns it. The player, anything
                // parented to them and objects already struck are skipped.
                if (go == null || go == p.gameObject || s_done.Contains(go) || go.transform.IsChildOf(t)) continue;
                IDestructible d = go.GetComponent<IDestructible>();
                // Colliders whose object cannot take damage are passed over.
                if (d == null) continue;
                Character ch = go.GetComponent<Character>();
                if (ch != null) { if (!IsValidTarget(p, ch)) continue; }
                else
                {
                    // With the building option off, anything with WearNTear or Piece is spared,
                    // while other non-character destructibles still take hits.
                    if (!NotRacesPlugin.AttacksHitBuildings.Value && (go.GetComponent<WearNTear>() != null || go.GetComponent<Piece>() != null)) continue;
                }
                s_done.Add(go);
                // The hit lands on the point of the collider's bounding box nearest the sphere
                // centre and points horizontally away from the player, or along the facing if that
                // point is under the player.
                Vector3 point = col.bounds.ClosestPoint(c);
                Vector3 dir = point - t.position; dir.y = 0f; if (dir.sqrMagnitude < 0.0001f) dir = t.forward;
                HitData h = MakeHit(p, def, mult, tier);
                h.m_point = point;
                h.m_dir = dir.normalized;
                h.m_hitCollider = col;
                // Chop and pickaxe are left out, so only damage that can hurt creatures counts
                // toward the character damage.
                float total = def.Blunt + def.Slash + def.Pierce + def.Fire + def.Frost + def.Poison + def.Spirit;
                try
                {
                    d.Damage(h);
                    anyHit = true;
                    if (ch != null)
                    {
                        anyCharacter = true;
                        // Adds the scaled damage before any resistances, once per character.
                        // Example: Blunt 10 and Slash 5 with mult 1.5 add 22.5 per character, 45
                        // for two. A Damage call that throws adds nothing.
                        characterDamage += total * mult;
                    }
                }
                catch (Exception e) { Util.LogOnce("damage-" + go.name, e); }
                // Hit effects of the borrowed attack and its item play at every struck object,
                // characters and buildings alike.
                if (ca != null)
                {
                    if (ca.Attack != null) Fx.Play(ca.Attack.m_hitEffect, point, Quaternion.identity);
                    if (ca.Item != null && ca.Item.m_shared != null) Fx.Play(ca.Item.m_shared.m_hitEffect, point, Quaternion.identity);
                }
            }
            if (anyCharacter)
            {
                // The skill rises once per swing that touched any character, not once per target.
                try { p.RaiseSkill(Skills.SkillType.Unarmed, 0.4f); } catch (Exception e) { Util.LogOnce("raiseskill", e); }
            }
            // Shake for leaps and other non-melee kinds, heavy pushes of 50 or more, or blunt
            // attacks that connected; leaps shake longer.
            if (def.Kind != AttackKind.Melee || def.Push >= 50f || (anyHit && def.Blunt > 0f))
            {
                try { if (GameCamera.instance != null) GameCamera.instance.AddShake(c, 20f, def.Kind == AttackKind.Melee ? 0.5f : 1.2f, false); } catch { }
            }
            return characterDamage;
        }

        private static void Shoot(Player p, FormDef form, AttackDef def, CreatureAttack ca, float mult)
        {
            Transform t = p.transform;
            // Mouth offsets scale with the configured size relative to the default. Example: Scale
            // 2 over DefScale 1 puts the default mouth (1.2, 1.6) 2.4 m ahead and 3.2 m plus
            // OffsetY up.
            float scale = form.DefScale > 0f ? form.Scale / form.DefScale : 1f;
            Vector3 c = t.position + t.forward * (form.Mouth.x * scale) + Vector3.up * (form.Mouth.y * scale + form.OffsetY);
            Vector3 dir;
            // Aim falls back to the look direction if it throws, and to the facing if it is nearly
            // zero.
            try { dir = p.GetAimDir(c); } catch { dir = p.GetLookDir(); }
            if (dir.sqrMagnitude < 0.01f) dir = t.forward;
            dir.Normalize();
            GameObject prefab = ca != null ? ca.Projectile : null;
            // Speed is the definition's own, else the borrowed attack's, else 25.
            float speed = def.ProjectileSpeed;
            if (speed <= 0f && ca != null && ca.Attack != null) speed = ca.Attack.m_projectileVel;
            if (speed <= 0f) speed = 25f;
            int count = Mathf.Max(1, def.Projectiles);
            // Pitch rotates around the horizontal axis across the aim. Aiming straight up or down
            // makes this cross product vanish, so the player's right is used instead.
            Vector3 pitchAxis = Vector3.Cross(Vector3.up, dir);
            if (pitchAxis.sqrMagnitude < 0.001f) pitchAxis = t.right;
            pitchAxis.Normalize();
            for (int i = 0; i < count; i++)
            {
                Vector3 d = dir;
                if (def.Spread > 0f)
                {
                    // Several projectiles fan evenly across ±Spread with ±2° of jitter, while a
                    // single one gets a random yaw in that range. Pitch varies within 35% of
                    // Spread. Example: three shots with Spread 10 aim near -10°, 0° and 10°, each
                    // pitched within ±3.5°.
                    float yaw = count > 1 ? Mathf.Lerp(-def.Spread, def.Spread, i / (float)(count - 1)) + UnityEngine.Random.Range(-2.0f, 2.0f) : UnityEngine.Random.Range(-def.Spread, def.Spread);
                    float pitch = UnityEngine.Random.Range(-def.Spread * 0.35f, def.Spread * 0.35f);
                    d = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, pitchAxis) * dir;
                }
                // Projectile hits always carry tool tier 0.
                HitData hit = MakeHit(p, def, mult, 0);
                hit.m_ranged = true;
                hit.m_point = c;
                hit.m_dir = d;
                bool spawned = false;
                if (prefab != null)
                {
                    try
                    {
                        GameObject proj = UnityEngine.Object.Instantiate(prefab, c, Quaternion.LookRotation(d));
                        IProjectile ip = proj.GetComponent<IProjectile>();
                        if (ip != null)
                        {
                            ItemDrop.ItemData item = ca.Item != null ? ca.Item.Clone() : null;
                            ip.Setup(p, d * speed, def.Noise, hit, item, null);
                            spawned = true;
                        }
                        else
                        {
                            // A spawned object without IProjectile is removed again, networked
                            // ones through their ZNetView and plain ones directly. The shot then
                            // falls back to a ray hit.
                            ZNetView nv = proj.GetComponent<ZNetView>();
                            if (nv != null && nv.IsValid()) nv.Destroy();
                            else UnityEngine.Object.Destroy(proj);
                        }
                    }
                    catch (Exception e) { Util.LogOnce("projectile-" + prefab.name, e); }
                }
                // Runs when there is no borrowed projectile, when the spawned object lacks
                // IProjectile, or when setup threw.
                if (!spawned) RayHit(p, c, d, hit, ca);
            }
        }

        /// <summary>
        /// Instant hit along a 0.4 m sphere cast up to 40 m, terrain included. The nearest hit that
        /// is not skipped ends the shot. A valid destructible takes the hit, while terrain, other
        /// solids and spared buildings just stop it. Characters that are not valid targets are
        /// passed through.
        /// </summary>
        private static void RayHit(Player p, Vector3 origin, Vector3 dir, HitData hit, CreatureAttack ca)
        {
            int mask = AttackMask | LayerMask.GetMask("terrain");
            RaycastHit[] hits = Physics.SphereCastAll(origin, 0.4f, dir, 40f, mask, QueryTriggerInteraction.Ignore);
            // SphereCastAll does not order its results, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit rh in hits)
            {
                if (rh.collider == null) continue;
                GameObject go = Projectile.FindHitObject(rh.collider);
                if (go == null || go == p.gameObject || go.transform.IsChildOf(p.transform)) continue;
                // A cast that starts inside a collider reports a zero point, so the nearest point
                // of the collider's bounds to the origin is used instead.
                Vector3 point = rh.point != Vector3.zero ? rh.point : rh.collider.bounds.ClosestPoint(origin);
                IDestructible d = go.GetComponent<IDestructible>();
                Character ch = go.GetComponent<Character>();
                bool stop = d == null;
                if (d != null)
                {
                    if (ch != null && !IsValidTarget(p, ch)) continue;
                    if (ch == null && !NotRacesPlugin.AttacksHitBuildings.Value && (go.GetComponent<WearNTear>() != null || go.GetComponent<Piece>() != null)) stop = true;
                    else
                    {
                        hit.m_point = point;
                        hit.m_hitCollider = rh.collider;
                        try { d.Damage(hit); } catch (Exception e) { Util.LogOnce("raydamage", e); }
                    }
                }
                if (ca != null)
                {
                    if (ca.Attack != null) Fx.Play(ca.Attack.m_hitEffect, point, Quaternion.identity);
                    if (ca.Item != null && ca.Item.m_shared != null) Fx.Play(ca.Item.m_shared.m_hitEffect, point, Quaternion.identity);
                }
                // stop covers non-destructibles and spared buildings, and d covers damaged
                // objects, so the loop ends at the first object that was not skipped.
                if (stop || d != null) break;
            }
        }
    }
}

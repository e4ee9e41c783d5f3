/*
 * Builds one SE_Stats template per race and per form, caches them in two static dictionaries, and
 * adds or removes them on a player's SEMan. Each effect is found by a stable hash of a prefix plus
 * the enum name, the same string the template is named with. Passive templates get their stats
 * once, at creation. Form templates are rewritten on every AddForm, with armor scaled by
 * Progression.HealthScale, so the cached object holds the last values applied. Because the
 * dictionaries are static, every player shares the same template objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NotRaces
{
    // All the modifications this mod makes are expressed as status effects, so they stack cleanly and can be
    // removed without leaving stale numbers on the player.
    internal static class StatusEffects
    {
        /// <summary>
        /// Filled lazily by GetPassiveTemplate, one entry per race id.
        /// </summary>
        private static readonly Dictionary<RaceId, SE_Stats> s_passive = new Dictionary<RaceId, SE_Stats>();
        /// <summary>
        /// Values are overwritten in place by AddForm, so a cached form template holds the last
        /// call's stats.
        /// </summary>
        private static readonly Dictionary<FormId, SE_Stats> s_forms = new Dictionary<FormId, SE_Stats>();

        // Stable hashes of the status effect names.
        internal static int PassiveHash(RaceId race) => ("NotRaces_Passive_" + race).GetStableHashCode();
        internal static int FormHash(FormId form) => ("NotRaces_Form_" + form).GetStableHashCode();

        private static SE_Stats NewStats(string name)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            // Keeps the runtime-created object out of scene saving and out of the hierarchy.
            se.hideFlags = HideFlags.HideAndDontSave;
            // Fresh instances get empty lists wherever a field is null, so code reading these
            // fields never sees null.
            if (se.m_startEffects == null) se.m_startEffects = new EffectList();
            if (se.m_stopEffects == null) se.m_stopEffects = new EffectList();
            if (se.m_tickEffect == null) se.m_tickEffect = new EffectList();
            if (se.m_mods == null) se.m_mods = new List<HitData.DamageModPair>();
            return se;
        }

        // Race passive: regen, carry, movement and resistance shifts permanently while you are that race.
        private static SE_Stats GetPassiveTemplate(RaceDef race)
        {
            // A null check on a Unity object is also true once the object is destroyed, so a
            // destroyed template is rebuilt here.
            if (!s_passive.TryGetValue(race.Id, out SE_Stats se) || se == null)
            {
                se = NewStats("NotRaces_Passive_" + race.Id);
                se.m_name = race.Name + " blood";
                se.m_tooltip = race.Tagline;
                // Example: SkillGain 0.25 gives RoundToInt(25) and the tooltip line "+25%"; a
                // value of 0 or below adds no line.
                if (race.SkillGain > 0f)
                    se.m_tooltip += string.Format("\nSkill gain <color=orange>+{0}%</color>",
                        Mathf.RoundToInt(race.SkillGain * 100f));
                se.m_speedModifier = race.Speed;
                se.m_addMaxCarryWeight = race.Carry;
                se.m_healthRegenMultiplier = race.HealthRegen;
                se.m_staminaRegenMultiplier = race.StaminaRegen;
                se.m_fallDamageModifier = race.FallDamage;
                se.m_runStaminaDrainModifier = race.RunStaminaDrain;
                // A new list, so changing the template's mods never changes race.Mods.
                se.m_mods = new List<HitData.DamageModPair>(race.Mods);
                if (race.ColdResistance) se.m_attributes |= StatusEffect.StatusAttribute.ColdResistance;
                s_passive[race.Id] = se;
            }
            // Runs on every call, so a missing icon is tried again until ItemIcon returns one.
            if (se.m_icon == null) se.m_icon = Util.ItemIcon(race.Icon);
            return se;
        }

        // Form: the big power/benefit set.
        private static SE_Stats GetFormTemplate(FormDef form)
        {
            if (!s_forms.TryGetValue(form.Id, out SE_Stats se) || se == null)
            {
                se = NewStats("NotRaces_Form_" + form.Id);
                se.m_name = form.Name + " form";
                se.m_tooltip = form.Blurb;
                if (!string.IsNullOrEmpty(form.PassiveName))
                    se.m_tooltip += "\n<color=orange>" + form.PassiveName + "</color>: " + form.PassiveText;
                s_forms[form.Id] = se;
            }
            if (se.m_icon == null) se.m_icon = Util.ItemIcon(form.Icon);
            return se;
        }

        // Keep exactly one passive status effect in line with the current race, replacing it on switch.
        internal static void EnsurePassive(Player p, RaceId race)
        {
            SEMan seman = p != null ? p.GetSEMan() : null;
            if (seman == null) return;

            // Only races listed in Races.All are checked, so switching leaves only the current
            // race's passive.
            foreach (RaceDef other in Races.All)
                if (other.Id != race)
                {
                    int h = PassiveHash(other.Id);
                    if (seman.HaveStatusEffect(h)) seman.RemoveStatusEffect(h, true);
                }

            RaceDef def = Races.Get(race);
            // An unknown race stops here after the removals; an existing passive is kept rather
            // than added twice.
            if (def == null || seman.HaveStatusEffect(PassiveHash(race))) return;
            SE_Stats template = GetPassiveTemplate(def);
            if (template != null) seman.AddStatusEffect(template, false);
        }

        internal static void AddForm(Player p, FormDef form, int bosses)
        {
            SEMan seman = p != null ? p.GetSEMan() : null;
            if (seman == null) return;

            // The same cached object is mutated below, so earlier callers holding it see the new
            // values.
            SE_Stats se = GetFormTemplate(form);
            float healthScale = Progression.HealthScale(bosses);
            se.m_ttl = 0f;
            se.m_speedModifier = form.Speed;
            se.m_runStaminaDrainModifier = form.RunStaminaDrain;
            se.m_jumpModifier = new Vector3(0f, form.JumpUp, form.JumpForward);
            se.m_addMaxCarryWeight = form.Carry;
            se.m_healthRegenMultiplier = form.HealthRegen;
            se.m_staminaRegenMultiplier = form.StaminaRegen;
            se.m_fallDamageModifier = form.FallDamage;
            // Example: with 4 bosses HealthScale is 0.5 + 1.0 = 1.5, so Armor 10 becomes 15; with
            // 0 bosses it is 5, and from 9 bosses the scale stays at 2.75.
            se.m_addArmor = form.Armor * healthScale;
            se.m_mods = new List<HitData.DamageModPair>(form.Mods);

            int key = FormHash(form.Id);
            // Any existing copy is removed first, so the effect is added again with the values
            // just set.
            if (seman.HaveStatusEffect(key)) seman.RemoveStatusEffect(key, true);
            seman.AddStatusEffect(se, true, 0, 0f);
        }

        internal static StatusEffect GetForm(Player p, FormId form)
        {
            SEMan seman = p != null ? p.GetSEMan() : null;
            return seman == null ? null : seman.GetStatusEffect(FormHash(form));
        }

        internal static void RemoveForm(Player p, FormId form)
        {
            SEMan seman = p != null ? p.GetSEMan() : null;
            // None has no effect to remove.
            if (seman == null || form == FormId.None) return;
            int key = FormHash(form);
            if (seman.HaveStatusEffect(key)) seman.RemoveStatusEffect(key, true);
        }

        internal static void RemoveAll(Player p)
        {
            SEMan seman = p != null ? p.GetSEMan() : null;
            if (seman == null) return;
            // An exception is logged once under this key and skips any removals still left.
            try
            {
                foreach (RaceDef r in Races.All)
                {
                    int key = PassiveHash(r.Id);
                    if (seman.HaveStatusEffect(key)) seman.RemoveStatusEffect(key, true);
                }
                foreach (FormDef f in Forms.All)
                {
                    int key = FormHash(f.Id);
                    if (seman.HaveStatusEffect(key)) seman.RemoveStatusEffect(key, true);
                }
            }
            catch (Exception ex) { Util.LogOnce("se-removeall", ex); }
        }
    }
}

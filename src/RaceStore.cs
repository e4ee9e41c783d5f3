/*
 * Keeps a player's race, preferred beast form and the forms already seen as strings in the
 * character's m_customData under three keys. Reads validate what they find: an unknown race reads
 * as None, and an unusable form falls back to the race's first unlocked form. Setting a race also
 * drops the stored form, so the new race starts from that fallback.
 */
using System;

namespace NotRaces
{
    /// <summary>Saves which race and beast form a player has, on the character.</summary>
    internal static class RaceStore
    {
        private const string KeyRace = "NotRaces_Race";
        private const string KeyForm = "NotRaces_Form";
        private const string KeySeen = "NotRaces_SeenForms";

        // ---------- race ----------

        internal static RaceId GetRace(Player p)
        {
            // A missing key, unparsable text, or an id with no entry in Races all give None.
            if (p == null || p.m_customData == null) return RaceId.None;
            string s;
            if (p.m_customData.TryGetValue(KeyRace, out s))
            {
                RaceId id;
                if (Enum.TryParse(s, out id) && Races.Get(id) != null) return id;
            }
            return RaceId.None;
        }

        internal static void SetRace(Player p, RaceId race)
        {
            if (p == null || p.m_customData == null) return;
            // Setting None deletes the key rather than storing the text "None".
            if (race == RaceId.None) p.m_customData.Remove(KeyRace);
            else p.m_customData[KeyRace] = race.ToString();
            // Always clears the stored form, since it may belong to the previous race.
            p.m_customData.Remove(KeyForm);
        }

        // ---------- beast form ----------

        /// <summary>The beast form a race is in, falling back to something unlocked.</summary>
        internal static FormId GetActiveForm(Player p, RaceDef race)
        {
            // The stored form is used only if it parses, belongs to this race and is unlocked.
            // Otherwise the first unlocked form in race order is chosen. If none is unlocked, the
            // first form is returned even though it is locked.
            if (race == null || race.Forms.Length == 0) return FormId.None;

            string s;
            FormId id;
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(KeyForm, out s)
                && Enum.TryParse(s, out id)
                && Array.IndexOf(race.Forms, id) >= 0)
            {
                FormDef fd = Forms.Get(id);
                if (fd != null && fd.IsUnlocked) return id;
            }

            foreach (FormId f in race.Forms)
            {
                FormDef fd = Forms.Get(f);
                if (fd != null && fd.IsUnlocked) return f;
            }
            return race.Forms[0];
        }

        /// <summary>The next unlocked beast form for a race, after the supplied one.</summary>
        internal static FormId NextUnlockedForm(RaceDef race, FormId current)
        {
            if (race == null || race.Forms.Length == 0) return FormId.None;
            // Cycles forward from the current form. With Forms [A,B,C] and current B, it checks C,
            // then A, then B. An unknown current counts as index 0, so Forms[1] is tried first and
            // Forms[0] last. If nothing is unlocked, current comes back unchanged.
            int index = Array.IndexOf(race.Forms, current);
            for (int i = 1; i <= race.Forms.Length; i++)
            {
                FormId candidate = race.Forms[((index < 0 ? 0 : index) + i) % race.Forms.Length];
                FormDef fd = Forms.Get(candidate);
                if (fd != null && fd.IsUnlocked) return candidate;
            }
            return current;
        }

        internal static void SetPreferredForm(Player p, FormId form)
        {
            if (p == null || p.m_customData == null) return;
            // Stored without checking race or unlock state; GetActiveForm validates the value when
            // it is read.
            p.m_customData[KeyForm] = form.ToString();
        }

        /// <summary>Returns true if this is the first time the player rolled this form.</summary>
        internal static bool MarkSeen(Player p, FormId form)
        {
            if (p == null || p.m_customData == null) return false;
            string seen;
            p.m_customData.TryGetValue(KeySeen, out seen);
            // Names are comma-wrapped so one form name that sits inside another cannot match. For
            // example, an empty value becomes ",Wolf,", and adding Bear gives ",Wolf,Bear,".
            string tag = "," + form.ToString() + ",";
            if (!string.IsNullOrEmpty(seen) && seen.Contains(tag)) return false;
            p.m_customData[KeySeen] = (string.IsNullOrEmpty(seen) ? "," : seen) + form.ToString() + ",";
            return true;
        }
    }
}

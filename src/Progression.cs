using System;
using System.Collections.Generic;
using UnityEngine;

namespace NotRaces
{
    // World progression read from the game itself: global keys and the local player's unique keys.
    internal static class Progression
    {
        private static readonly HashSet<string> s_keys = new HashSet<string>();
        private static float s_lastRefresh = -1000f;

        private static void Refresh()
        {
            // Refresh at most every three seconds.
            if (Time.time - s_lastRefresh < 3f && Time.time >= s_lastRefresh) return;
            s_lastRefresh = Time.time;

            // The set is rebuilt from scratch each time, so keys that vanish from the world or the
            // player also vanish here.
            s_keys.Clear();
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs != null)
                {
                    List<string> gk = zs.GetGlobalKeys();
                    if (gk != null)
                        foreach (string k in gk)
                            AddKey(k);
                }
            }
            catch (Exception ex) { Util.LogOnce("globalkeys", ex); }

            try
            {
                // Unique keys are per player, so the result depends on who is the local player at
                // refresh time.
                Player p = Player.m_localPlayer;
                if (p != null && p.m_uniques != null)
                    foreach (string u in p.m_uniques)
                        AddKey(u);
            }
            catch (Exception ex) { Util.LogOnce("uniquekeys", ex); }
        }

        // "defeated_bonemass 123" -> "defeated_bonemass"
        private static void AddKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            key = key.Trim().ToLowerInvariant();
            // Keeps only the part before the first space.
            int space = key.IndexOf(' ');
            if (space > 0) key = key.Substring(0, space);
            if (key.Length > 0) s_keys.Add(key);
        }

        /// <summary>
        /// Forces the next HasKey or Bosses call to rebuild the set right away instead of waiting
        /// out the three seconds.
        /// </summary>
        internal static void Invalidate() => s_lastRefresh = -1000f;
        internal static bool HasKey(string key)
        {
            // An empty or null requirement counts as always met.
            if (string.IsNullOrEmpty(key)) return true;
            Refresh();
            return s_keys.Contains(key.ToLowerInvariant());
        }

        // How many bosses are down (the main power level).
        internal static int Bosses()
        {
            Refresh();
            int n = 0;
            // A key counts once however many sources carry it, because the set drops duplicates.
            foreach (string k in s_keys)
                if (k.StartsWith("defeated_", StringComparison.Ordinal)) n++;
            return n;
        }

        // Damage scaling by the number of bosses defeated; everything past the last entry shares the last value.
        private static readonly float[] s_damage = { 1.0f, 1.4f, 1.9f, 2.6f, 3.4f, 4.2f, 5.0f, 5.8f, 6.6f, 7.4f };
        internal static float DamageScale(int bosses) =>
            s_damage[Mathf.Clamp(bosses, 0, s_damage.Length - 1)];
        /// <summary>
        /// Starts at 0.5 and adds 0.25 per boss, reaching the 2.75 cap at nine bosses; e.g. 3
        /// bosses -&gt; 1.25.
        /// </summary>
        internal static float HealthScale(int bosses) => Mathf.Clamp(0.5f + 0.25f * bosses, 0.5f, 2.75f);

        // Tool tier by the number of bosses defeated: 0 to 4.
        internal static int ToolTier(int bosses) => Mathf.Clamp(bosses, 0, 4);
    }
}

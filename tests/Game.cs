// Runs the plug-in in the stand-in world as the example does: the plug-in is made once per run
// (its patches are process-wide), each test gets a freshly booted world, and the game's messages
// are kept for the test to read.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NotRaces.Tests
{
    internal static class Game
    {
        internal const float FrameTime = 0.02f;
        internal static string LoadLog;
        internal static readonly List<string> Shown = new List<string>();

        /// <summary>
        /// A new world with the settings at their defaults, except that the menu does not open by
        /// itself unless asked, and the world's first frame run.
        /// </summary>
        internal static Player NewWorld(bool autoMenu = false)
        {
            if (NotRacesPlugin.Instance == null) Load();
            RaceMenu.Close();
            NotRacesPlugin.ShowMenuForNewCharacters.Value = autoMenu;
            NotRacesPlugin.AllowRaceChange.Value = true;
            NotRacesPlugin.AttacksHitBuildings.Value = false;
            NotRacesPlugin.WerewolfMoonBonus.Value = true;
            NotRacesPlugin.DamageMultiplier.Value = 1f;
            Shown.Clear();
            World.Output = Shown.Add;
            Player p = World.Boot();
            Progression.Invalidate();
            Frames(1);
            return p;
        }

        // As BepInEx does it, with a config file beside it that sets two values.
        static void Load()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            string cfg = Path.Combine("BepInEx", "config", "lanvoria.notraces.cfg");
            File.WriteAllText(cfg, "[1 - Controls]\nMenu scale = 1.5\n\n[4 - Visuals - Cultist]\nModel scale = 0.9\n");
            StringWriter log = new StringWriter();
            TextWriter stdout = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                GameObject manager = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(manager);
                manager.AddComponent<NotRacesPlugin>();
            }
            finally
            {
                System.Console.SetOut(stdout);
                File.Delete(cfg);
            }
            LoadLog = log.ToString();
        }

        internal static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Host.Step(FrameTime);
        }

        internal static void Wait(float seconds) { Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime))); }

        internal static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Frames(1);
            Input.SetKey(key, false);
            Frames(1);
        }

        internal static void Hold(KeyCode key, float seconds)
        {
            Input.SetKey(key, true);
            Wait(seconds);
            Input.SetKey(key, false);
            Frames(1);
        }

        internal static void Click(string label)
        {
            GUI.Click(label);
            Frames(2);
        }

        internal static bool OnScreen(string label) { return GUI.Drawn.Exists(d => d.Contains(label)); }
        internal static bool Said(string text) { return Shown.Exists(l => l.Contains(text)); }
        internal static void Type(string line) { Console.instance.TryRunCommand(line); }

        /// <summary>The local player with a bloodline chosen through the menu.</summary>
        internal static Player WithRace(string race)
        {
            Player p = NewWorld();
            Press(KeyCode.H);
            Click(race);
            Click(race == "Human" ? "Stay Human" : "Become a " + race);
            return p;
        }

        internal static StatusEffect Effect(Player p, string name)
        {
            return p.GetSEMan().GetStatusEffects().Find(se => se.m_name == name);
        }
    }
}

/*
 * Plugin entry point and shared helpers. Awake binds the configuration and lets Forms add its own
 * entries. It then applies each class marked with HarmonyPatch one at a time, so a failing patch
 * is logged and counted without stopping the rest. Every frame, Update and OnGUI hand control to
 * RaceMenu, and OnDestroy removes this plugin's patches. Util provides once-per-key error logging.
 * It also reads keys and named buttons, falling back when the game input layer throws, and formats
 * key names, shows player messages and caches item icons.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NotRaces
{
    [BepInPlugin(Guid, ModName, ModVersion)]
    public class NotRacesPlugin : BaseUnityPlugin
    {
        public const string Guid = "lanvoria.notraces";
        public const string ModName = "NotRaces";
        public const string ModVersion = "1.0.0";

        /// <summary>
        /// Both are set first in Awake; Util checks Log for null because its helpers can run before
        /// then.
        /// </summary>
        internal static NotRacesPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Holds the class names of patches that applied without error, filled during Awake.
        /// </summary>
        internal static readonly HashSet<string> AppliedPatches = new HashSet<string>();

        internal static ConfigEntry<KeyCode> MorphKey;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<bool> AllowRaceChange;
        internal static ConfigEntry<bool> ShowMenuForNewCharacters;
        internal static ConfigEntry<bool> WerewolfMoonBonus;
        internal static ConfigEntry<bool> AttacksHitBuildings;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> FlightStaminaMultiplier;
        internal static ConfigEntry<float> MenuScale;
        internal static ConfigEntry<bool> BeastSounds;
        internal static ConfigEntry<bool> TransformEffects;
        internal static ConfigEntry<bool> PassiveEffects;

        /// <summary>
        /// -1 means not checked yet, 1 headless, 0 rendering; the graphics device type is read once
        /// on first access.
        /// </summary>
        static int s_headless = -1;
        internal static bool Headless
        {
            get
            {
                if (s_headless < 0)
                    s_headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ? 1 : 0;
                return s_headless == 1;
            }
        }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config.Bind returns the existing value from the config file when present, otherwise
            // the given default.
            MorphKey = Config.Bind("1 - Controls", "Morph key", KeyCode.G,
                "Tap: transform / turn back. Hold: switch to your next beast form.");
            MenuKey = Config.Bind("1 - Controls", "Bloodline menu key", KeyCode.H,
                "Opens the bloodline (race) menu.");
            // AcceptableValueRange makes BepInEx clamp the stored value into 0.5 to 2.
            MenuScale = Config.Bind("1 - Controls", "Menu scale", 1f, new ConfigDescription("Extra size multiplier for the bloodline menu.",
                new AcceptableValueRange<float>(0.5f, 2f)));
            AllowRaceChange = Config.Bind("2 - General", "Allow bloodline change", true,
                "If false, a character can pick a bloodline only once. With devcommands enabled, 'notraces reset' still works.");
            ShowMenuForNewCharacters = Config.Bind("2 - General", "Show menu for new characters", true,
                "Open the bloodline menu automatically when a character without a bloodline enters the world.");
            WerewolfMoonBonus = Config.Bind("3 - Balance", "Werewolf moon bonus", true,
                "Werewolf beast forms deal +25% damage at night.");
            AttacksHitBuildings = Config.Bind("3 - Balance", "Beast attacks damage buildings", false,
                "If true, area attacks of beast forms also hit building pieces. Careful with your base!");
            DamageMultiplier = Config.Bind("3 - Balance", "Damage multiplier", 1f, new ConfigDescription("Multiplier for the damage of all beast form attacks.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            FlightStaminaMultiplier = Config.Bind("3 - Balance", "Flight stamina multiplier", 1f, new ConfigDescription("Multiplier for stamina used while flying as a dragon.",
                new AcceptableValueRange<float>(0f, 10f)));
            TransformEffects = Config.Bind("5 - Effects", "Transformation effect", true,
                "Light flash, particles, smoke and camera shake when someone transforms.");
            PassiveEffects = Config.Bind("5 - Effects", "Passive effects", true,
                "Small particle effects for beast passives (auras, regeneration, lifesteal).");
            BeastSounds = Config.Bind("5 - Effects", "Beast sounds", true,
                "Game sounds of the beasts: transformation, footsteps, growls, attacks and hurt sounds.");

            Forms.BindConfig(Config);

            _harmony = new Harmony(Guid);
            int ok = 0, failed = 0;
            // Patching class by class instead of all at once means one throwing class only raises
            // failed. With 15 patch classes and one failure, the log reads "15 patches applied"
            // minus one, i.e. "14 patches applied, 1 failed."
            foreach (Type t in typeof(NotRacesPlugin).Assembly.GetTypes())
            {
                // Passing false means only attributes on the type itself count, not inherited
                // ones.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { _harmony.CreateClassProcessor(t).Patch(); AppliedPatches.Add(t.Name); ok++; }
                catch (Exception e) { failed++; Log.LogError("Could not apply patch " + t.Name + ": " + e.Message); }
            }
            Log.LogInfo(string.Format("{0} {1} loaded - {2} patches applied", ModName, ModVersion, ok) + (failed > 0 ? ", " + failed + " failed" : "") + ".");
        }

        private void Update()
        {
            // Wrapped so a recurring exception is logged once rather than every frame.
            try { RaceMenu.Tick(); } catch (Exception e) { Util.LogOnce("menu-tick", e); }
        }

        private void OnGUI()
        {
            try { RaceMenu.Draw(); } catch (Exception e) { Util.LogOnce("menu-draw", e); }
        }

        private void OnDestroy()
        {
            // UnpatchAll with the Guid removes only the patches owned by this Harmony id.
            if (_harmony != null) _harmony.UnpatchAll(Guid);
        }
    }

    // ---------------------------------------------------------------- helpers

    internal static class Util
    {
        /// <summary>
        /// One set is shared by LogOnce and WarnOnce, so a key used by both only ever logs its
        /// first message; past 200 keys nothing further is logged at all.
        /// </summary>
        static readonly HashSet<string> s_logged = new HashSet<string>();

        internal static void LogOnce(string key, Exception e)
        {
            // HashSet.Add returns false for a key already seen, which is what suppresses repeats.
            if (s_logged.Count > 200 || !s_logged.Add(key)) return;
            if (NotRacesPlugin.Log != null) NotRacesPlugin.Log.LogError(string.Format("[{0}] {1}", key, e));
        }

        internal static void WarnOnce(string key, string msg)
        {
            if (s_logged.Count > 200 || !s_logged.Add(key)) return;
            if (NotRacesPlugin.Log != null) NotRacesPlugin.Log.LogWarning(msg);
        }

        internal static bool KeyDown(KeyCode key)
        {
            if (key == KeyCode.None) return false;
            // KeyCode.None never counts as pressed; if ZInput throws, Unity's Input is tried, and
            // false is returned if both throw.
            try { return ZInput.GetKeyDown(key); } catch { try { return Input.GetKeyDown(key); } catch { return false; } }
        }

        internal static bool Key(KeyCode key)
        {
            if (key == KeyCode.None) return false;
            try { return ZInput.GetKey(key); } catch { try { return Input.GetKey(key); } catch { return false; } }
        }

        // ZInput throws if a button name does not exist - so check the dictionary first.
        static ZInput s_buttonsFor;
        static readonly Dictionary<string, bool> s_knownButtons = new Dictionary<string, bool>();
        /// <summary>
        /// Once set by any exception, every later button query returns false for the rest of the
        /// session.
        /// </summary>
        static bool s_buttonsBroken;

        static bool ButtonKnown(string name)
        {
            if (s_buttonsBroken) return false;
            try
            {
                ZInput z = ZInput.instance;
                if (z == null) return false;
                if (!ReferenceEquals(s_buttonsFor, z)) { s_buttonsFor = z; s_knownButtons.Clear(); }
                // The first lookup of a name checks m_buttons; later lookups come from the
                // dictionary, including negative results.
                bool known;
                if (!s_knownButtons.TryGetValue(name, out known))
                {
                    known = z.m_buttons != null && z.m_buttons.ContainsKey(name);
                    s_knownButtons[name] = known;
                }
                return known;
            }
            catch { s_buttonsBroken = true; return false; }
        }

        internal static bool Button(string name)
        {
            if (!ButtonKnown(name)) return false;
            // An exception here also sets the broken flag, switching off all button reads.
            try { return ZInput.GetButton(name); } catch { s_buttonsBroken = true; return false; }
        }

        internal static bool ButtonDown(string name)
        {
            if (!ButtonKnown(name)) return false;
            try { return ZInput.GetButtonDown(name); } catch { s_buttonsBroken = true; return false; }
        }

        internal static string KeyName(KeyCode key)
        {
            // Alpha keys lose their prefix, so Alpha1 shows as "1"; other keys use the enum name,
            // such as "G".
            switch (key)
            {
                case KeyCode.None: return "-";
                case KeyCode.Mouse0: return "LMB";
                case KeyCode.Mouse1: return "RMB";
                case KeyCode.Mouse2: return "MMB";
                default:
                    string s = key.ToString();
                    if (s.StartsWith("Alpha")) s = s.Substring(5);
                    return s;
            }
        }

        internal static void Message(Player player, string text, bool center = false)
        {
            // A missing player or empty text shows nothing; center picks the centred message type
            // over the top-left one.
            if (player == null || string.IsNullOrEmpty(text)) return;
            try { player.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text); }
            catch (Exception e) { LogOnce("message", e); }
        }

        // --- item icons, cached
        static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();

        internal static Sprite ItemIcon(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return null;
            Sprite cached;
            // Unity's overloaded null check also catches destroyed sprites, so a stale cached icon
            // is looked up again.
            if (s_icons.TryGetValue(itemName, out cached) && cached != null) return cached;
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return null;
                GameObject prefab = db.GetItemPrefab(itemName);
                if (prefab == null) return null;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                Sprite icon = drop != null && drop.m_itemData != null ? drop.m_itemData.GetIcon() : null;
                // Only found icons are cached, so an item whose icon is missing is retried on the
                // next call.
                if (icon != null) s_icons[itemName] = icon;
                return icon;
            }
            catch { return null; }
        }
    }
}

/*
 * Harmony hooks that tie the mod's per-player state into the game's own methods. Nearly every hook
 * reads NotRacesPlayer.Local and acts only when its Player is the instance being patched, so other
 * characters keep native behaviour. While a beast form is active, the hooks capture the attack
 * presses before clearing the native inputs. They also hand motion to the flight code, add health
 * and camera height, and suppress stagger and pushback for immovable forms. Other hooks scale
 * skill gain by bloodline, block world input and the game menu while RaceMenu is open, and
 * register the console command once the terminal initialises.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NotRaces
{
    // ---- Bind a NotRacesPlayer component to the local player ----
    [HarmonyPatch(typeof(Player), "Awake")]
    static class Patch_PlayerAwake
    {
        /// <summary>
        /// The GetComponent check keeps a single NotRacesPlayer per player object; an exception is
        /// logged once under "player-awake" so it does not escape into the native Awake.
        /// </summary>
        static void Postfix(Player __instance)
        {
            try
            {
                if (__instance.GetComponent<NotRacesPlayer>() == null)
                    __instance.gameObject.AddComponent<NotRacesPlayer>();
            }
            catch (Exception e) { Util.LogOnce("player-awake", e); }
        }
    }

    // ---- Override the player's attack / block input while transformed ----
    [HarmonyPatch(typeof(Player), "SetControls")]
    static class Patch_SetControls
    {
        /// <summary>
        /// Runs before SetControls and rewrites its ref arguments, so the native method only sees
        /// what is left. When no form is active, both want flags are cleared and every input passes
        /// through untouched.
        /// </summary>
        static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool dodge)
        {
            NotRacesPlayer mod = NotRacesPlayer.Local;
            if (mod == null || mod.Player != __instance) return;

            if (mod.Form == FormId.None)
            {
                mod.WantPrimary = false;
                mod.WantSecondary = false;
                return;
            }

            // Tap and hold both count as wanting to attack; this is read before the inputs are
            // cleared so the form's own attacks still see the press.
            mod.WantPrimary = attack || attackHold;
            mod.WantSecondary = secondaryAttack || secondaryAttackHold;

            // swallow the native weapon attacks & blocking while transformed
            attack = attackHold = false;
            secondaryAttack = secondaryAttackHold = false;
            block = blockHold = false;

            // If the form has no definition, jump and dodge are only blocked while flying.
            FormDef def = Forms.Get(mod.Form);

            if (mod.IsFlying || (def != null && !def.CanJump)) jump = false;
            if (mod.IsFlying) crouch = false;                                    // no sneaking while flying
            if (mod.IsFlying || (def != null && !def.CanDodge)) dodge = false;
        }
    }

    // ---- Flight physics and safe fall ----
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    static class Patch_UpdateMotion
    {
        /// <summary>
        /// Returning true lets native UpdateMotion run. FlightFixedUpdate returns true when it
        /// moved the character itself, which turns into false here and skips native movement; an
        /// exception falls back to native movement.
        /// </summary>
        static bool Prefix(Character __instance, float dt)
        {
            NotRacesPlayer mod = NotRacesPlayer.Local;
            if (mod == null || !mod.IsFlying || mod.Player != __instance) return true;
            try { return !mod.FlightFixedUpdate(dt); }    // false = skip native movement
            catch (Exception e) { Util.LogOnce("flight", e); return true; }
        }

        /// <summary>
        /// Runs for the local player in any form or none, including frames where the prefix skipped
        /// the native body, since Harmony postfixes still run then.
        /// </summary>
        static void Postfix(Character __instance)
        {
            NotRacesPlayer mod = NotRacesPlayer.Local;
            if (mod == null || mod.Player != __instance) return;
            try { mod.SafeFallFixedUpdate(); } catch (Exception e) { Util.LogOnce("safefall", e); }
        }
    }

    // ---- Extra maximum health while transformed ----
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    static class Patch_TotalFood
    {
        /// <summary>
        /// hp is the health total GetTotalFoodValue reports; for example 100 from food plus an
        /// HpBonus of 50 yields 150 while transformed.
        /// </summary>
        static void Postfix(Player __instance, ref float hp)
        {
            NotRacesPlayer mod = NotRacesPlayer.Local;
            if (mod != null && mod.Player == __instance && mod.Form != FormId.None)
                hp += mod.HpBonus;
        }
    }

    // ---- Race bonus: faster skill gain ----
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    static class Patch_RaiseSkill
    {
        /// <summary>
        /// factor scales the amount added to the skill; a SkillGain of 0.25 turns a factor of 1
        /// into 1.25. Zero or negative SkillGain and other players are left unchanged.
        /// </summary>
        static void Prefix(Skills __instance, ref float factor)
        {
            Player p = __instance.m_player;
            if (p == null || p != Player.m_localPlayer) return;
            RaceDef r = Races.Get(RaceStore.GetRace(p));
            if (r != null && r.SkillGain > 0f) factor *= (1f + r.SkillGain);
        }
    }

    // ---- Keep the world from reacting to clicks / keys while the menu is open ----
    [HarmonyPatch(typeof(Player), "TakeInput")]
    static class Patch_PlayerTakeInput
    {
        /// <summary>
        /// Forcing the result to false stops the player from reacting to keys and clicks meant for
        /// the menu.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (RaceMenu.IsOpen) __result = false;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    static class Patch_ControllerTakeInput
    {
        static void Postfix(ref bool __result)
        {
            if (RaceMenu.IsOpen) __result = false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    static class Patch_MouseCapture
    {
        /// <summary>
        /// Runs after every capture update, so the cursor is freed again even if the camera just
        /// captured it.
        /// </summary>
        static void Postfix()
        {
            if (RaceMenu.IsOpen) RaceMenu.FreeCursor();
        }
    }

    // ---- Higher third-person camera for beast forms ----
    [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
    static class Patch_CameraOffset
    {
        /// <summary>
        /// Adds CamHeight world units straight up; a CamHeight of 1 raises the base offset by 1 on
        /// the Y axis.
        /// </summary>
        static void Postfix(Player player, ref Vector3 __result)
        {
            NotRacesPlayer mod = NotRacesPlayer.Local;
            if (mod == null || mod.Player != player || mod.Form == FormId.None) return;
            FormDef def = Forms.Get(mod.Form);
            if (def != null) __result += Vector3.up * def.CamHeight;
        }
    }

    // ---- Let the Escape key close the race menu ----
    [HarmonyPatch(typeof(Menu), "Update")]
    static class Patch_MenuUpdate
    {
        /// <summary>
        /// While the race menu is open, the native Menu.Update is skipped entirely, so Escape
        /// closes the race menu instead of reaching the game menu.
        /// </summary>
        static bool Prefix()
        {
            if (!RaceMenu.IsOpen) return true;
            if (Util.KeyDown(KeyCode.Escape)) RaceMenu.Close();
            return false;
        }
    }

    // ---- Register console command when the terminal is ready ----
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class Patch_InitTerminal
    {
        /// <summary>
        /// Register skips itself when the command already exists, so a repeated InitTerminal does
        /// not add it twice.
        /// </summary>
        static void Postfix()
        {
            try { Commands.Register(); } catch (Exception e) { Util.LogOnce("commands", e); }
        }
    }

    // ---- Immovable forms can not be staggered or pushed back ----
    static class Immovable
    {
        /// <summary>
        /// True only for the local player in a form whose definition sets Immovable; the four
        /// patches below all depend on this single check.
        /// </summary>
        internal static bool Active(Character c)
        {
            NotRacesPlayer mod = NotRacesPlayer.Local;
            if (mod == null || mod.Player != c || mod.Form == FormId.None) return false;
            FormDef def = Forms.Get(mod.Form);
            return def != null && def.Immovable;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    static class Patch_NoStagger
    {
        static bool Prefix(Character __instance) { return !Immovable.Active(__instance); }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    static class Patch_NoStaggerDamage
    {
        /// <summary>
        /// AddStaggerDamage returns a bool, so skipping it also requires writing __result; false is
        /// what callers receive instead of the native outcome.
        /// </summary>
        static bool Prefix(Character __instance, ref bool __result)
        {
            if (!Immovable.Active(__instance)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// ApplyPushback has two overloads, told apart by their argument types; each needs its own
    /// patch class so both are skipped.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyPushback", new Type[] { typeof(HitData) })]
    static class Patch_NoPushbackHit
    {
        static bool Prefix(Character __instance) { return !Immovable.Active(__instance); }
    }

    [HarmonyPatch(typeof(Character), "ApplyPushback", new Type[] { typeof(Vector3), typeof(float) })]
    static class Patch_NoPushback
    {
        static bool Prefix(Character __instance) { return !Immovable.Active(__instance); }
    }

    // ---- Console command: notraces [menu|reset] ----
    static class Commands
    {
        internal static void Register()
        {
            // Checking the command dictionary first keeps a second InitTerminal from creating a
            // duplicate "notraces" entry.
            if (Terminal.commands != null && Terminal.commands.ContainsKey("notraces")) return; // already done
            new Terminal.ConsoleCommand("notraces", "[menu|reset] - NotRaces: show your bloodline, open the menu or reset your bloodline", Run, false, false, false, false, false);
        }

        static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            NotRacesPlayer mod = NotRacesPlayer.Local;
            if (player == null || mod == null)
            {
                args.Context.AddString("NotRaces: join a world first.");
                return;
            }

            // args[0] is the command name itself; with no argument, sub is empty and the status
            // text below is printed.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (sub == "menu")
            {
                RaceMenu.Open();
                return;
            }
            if (sub == "reset")
            {
                // Reset is allowed when the config permits bloodline changes or when cheats are
                // on.
                if (!NotRacesPlugin.AllowRaceChange.Value && !Terminal.m_cheat)
                {
                    args.Context.AddString("NotRaces: changing bloodline is disabled on this game (needs devcommands).");
                    return;
                }
                mod.ChangeRace(RaceId.None);
                args.Context.AddString("NotRaces: bloodline cleared - press " + Util.KeyName(NotRacesPlugin.MenuKey.Value) + " to choose again.");
                return;
            }

            RaceDef race = Races.Get(RaceStore.GetRace(player));
            int bosses = Progression.Bosses();
            string form = mod.Form == FormId.None ? "none" : Forms.Get(mod.Form).Name;
            // The damage scale is formatted to one decimal, so a scale of 1.5 prints as "x1.5".
            args.Context.AddString("NotRaces " + NotRacesPlugin.ModVersion + ": bloodline = " + (race != null ? race.Name : "none")
                + ", " + string.Format("current form = {0}, bosses defeated = {1} (damage x{2:0.0}).", form, bosses, Progression.DamageScale(bosses)));
            args.Context.AddString("Usage: notraces menu | notraces reset");
        }
    }
}

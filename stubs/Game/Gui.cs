// Plain stand-in of the game's (Valheim's) screens and controls: the pause menu, the console and
// its commands, the HUD, the other windows (never open here), the cursor wrapper, the input
// buttons, the camera and the night. Written from the calls in src/.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionVisible;

    void Awake() { instance = this; }

    public void StaminaBarEmptyFlash() { World.Show("[Hud] The stamina bar flashes empty."); }
    public static bool IsPieceSelectionVisible() { return instance != null && instance.m_pieceSelectionVisible; }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    /// <summary>Native: Escape shows or hides the pause menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        m_visible = !m_visible;
        World.Show(m_visible ? "[Menu] The pause menu opens." : "[Menu] The pause menu closes.");
    }
}

// The game's other windows; none of them is ever open in the stand-in world.
public static class InventoryGui { public static bool IsVisible() { return false; } }
public static class TextInput { public static bool IsVisible() { return false; } }
public static class StoreGui { public static bool IsVisible() { return false; } }
public static class Minimap { public static bool IsOpen() { return false; } }

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        readonly ConsoleEvent m_action;

        // A new command registers itself under its name.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;

    public virtual void Awake() { InitTerminal(); }

    /// <summary>Native: the game's own commands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        if (!commands.ContainsKey("devcommands"))
            new ConsoleCommand("devcommands", "toggles cheats", args =>
            {
                m_cheat = !m_cheat;
                args.Context.AddString("Dev commands: " + m_cheat);
            });
        if (!commands.ContainsKey("setkey"))
            new ConsoleCommand("setkey", "[name] - sets a world key", args =>
            {
                if (args.Length < 2) { args.Context.AddString("Syntax: setkey [name]"); return; }
                ZoneSystem.instance.SetGlobalKey(args[1]);
                args.Context.AddString("Setting global key " + args[1]);
            }, true);
    }

    public void AddString(string text) { World.Show("[Console] " + text); }

    /// <summary>A typed line runs the command it names.</summary>
    public void TryRunCommand(string text)
    {
        string[] parts = text.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        ConsoleCommand cmd;
        if (!commands.TryGetValue(parts[0].ToLowerInvariant(), out cmd)) { AddString("Unknown command: " + parts[0]); return; }
        if (cmd.IsCheat && !m_cheat) { AddString("'" + parts[0] + "' needs devcommands."); return; }
        cmd.RunAction(new ConsoleEventArgs { Args = parts, Context = this });
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class Chat : Terminal
{
    /// <summary>
    /// instance is never set, because this class has no Awake of its own; the game's Chat records
    /// itself when it wakes.
    /// </summary>
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() { return m_focused; }
}

public static class ZCursor
{
    public static bool m_requested;

    public static void SetRequested(bool requested) { m_requested = requested; }
    public static CursorLockMode LockState { get { return Cursor.lockState; } set { Cursor.lockState = value; } }
    public static void Hide() { Cursor.visible = false; }
    public static void Show() { Cursor.visible = true; }
}

/// <summary>Named buttons mapped to keys; an unknown button name throws.</summary>
public class ZInput
{
    public static ZInput instance;
    public Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>();

    public static void Initialize()
    {
        instance = new ZInput();
        instance.m_buttons["Forward"] = KeyCode.W;
        instance.m_buttons["Backward"] = KeyCode.S;
        instance.m_buttons["Left"] = KeyCode.A;
        instance.m_buttons["Right"] = KeyCode.D;
        instance.m_buttons["Jump"] = KeyCode.Space;
        instance.m_buttons["Crouch"] = KeyCode.LeftControl;
        instance.m_buttons["Run"] = KeyCode.LeftShift;
        instance.m_buttons["Attack"] = KeyCode.Mouse0;
        instance.m_buttons["SecondaryAttack"] = KeyCode.Mouse1;
        instance.m_buttons["Block"] = KeyCode.Mouse2;
    }

    public static bool GetKeyDown(KeyCode key) { return Input.GetKeyDown(key); }
    public static bool GetKey(KeyCode key) { return Input.GetKey(key); }
    public static bool GetButton(string name) { return Input.GetKey(instance.m_buttons[name]); }
    public static bool GetButtonDown(string name) { return Input.GetKeyDown(instance.m_buttons[name]); }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 6f;
    public float m_shake;
    public Vector3 m_baseOffset;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        UpdateMouseCapture();
        m_shake = Mathf.Max(0f, m_shake - Time.deltaTime);
        if (Player.m_localPlayer != null) m_baseOffset = GetCameraBaseOffset(Player.m_localPlayer);
    }

    /// <summary>Native: the cursor is locked and hidden unless a game window is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Console.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    /// <summary>Native: the camera looks from above the player's head.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraBaseOffset(Player player)
    {
        // Gives a fixed height whatever the player is doing; the game measures this offset from
        // the player's eye.
        return new Vector3(0f, 1.6f, 0f);
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Player p = Player.m_localPlayer;
        // Shakes at full strength anywhere within range of the player; the game weakens the shake
        // with distance.
        if (p == null || Vector3.Distance(point, p.transform.position) <= range) m_shake = Mathf.Max(m_shake, strength);
    }
}

public static class EnvMan
{
    /// <summary>
    /// Night is a plain flag here; the game works it out from the time of day.
    /// </summary>
    public static bool s_night;

    public static bool IsNight() { return s_night; }
}

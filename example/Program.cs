// The host's part, and no more: creates NotRacesPlugin as BepInEx would, boots the stand-in world
// as the game would, then runs the user's actions from standard input, one a line, in frames of
// 0.02 s, and prints what the game shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NotRaces;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Every Host.Step advances the world by this much, and Wait turns seconds into whole frames of
    /// it.
    /// </summary>
    const float FrameTime = 0.02f;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Status leaves root objects with these names, and any whose name starts with Enemy, out of
    /// its effects line, so that line lists only what appears beyond the booted world.
    /// </summary>
    static readonly HashSet<string> s_worldObjects = new HashSet<string> { "_GameMain", "_GameCamera", "Ground", "Player", "Player(peer)" };

    static int Main()
    {
        // BepInEx makes its manager object and the plug-in before the game's world exists.
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<NotRacesPlugin>();
        World.Boot();
        // The world's first frame, as the game runs it while it loads.
        Host.Step(FrameTime);

        string line;
        // Reads until standard input ends; each action runs to completion, frames included, before
        // the next line is read.
        while ((line = System.Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed, so an input
            // script can carry notes.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            System.Console.WriteLine("> " + line);
            // Only malformed input shows the usage text: a bad number (FormatException), an
            // unknown key name (ArgumentException from Enum.Parse) or a missing argument
            // (IndexOutOfRangeException); any other exception ends the program.
            try { Run(line); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException) { Usage(); }
        }
        return 0;
    }

    static void Usage()
    {
        System.Console.WriteLine("Actions: wait S | press KEY | down KEY | up KEY | click LABEL | console LINE | enemy DIST | hit DAMAGE PUSH | peer | screen | status");
    }

    static void Run(string line)
    {
        // The verb is the first word; rest keeps everything after it, inner spaces included, for
        // click and console, while args splits it on spaces with empty pieces dropped: "hit 10
        // 20" gives verb hit and args 10 and 20.
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (verb)
        {
            // Numbers are read with the invariant culture, so a decimal point is expected whatever
            // the machine's locale.
            case "wait": Wait(float.Parse(args[0], Inv)); break;
            // Each Key call runs a frame, so press holds the key down for exactly one frame and
            // then runs one more frame with it released.
            case "press": Key(args[0], true); Key(args[0], false); break;
            case "down": Key(args[0], true); break;
            case "up": Key(args[0], false); break;
            case "click": Click(rest); break;
            // The command goes straight to the console object, whether or not its window is open,
            // and then one frame runs.
            case "console": Console.instance.TryRunCommand(rest); Wait(FrameTime); break;
            case "enemy": World.SpawnEnemy(float.Parse(args[0], Inv)); break;
            case "hit": World.HitPlayer(float.Parse(args[0], Inv), float.Parse(args[1], Inv)); break;
            case "peer": World.SpawnPeer(); Wait(FrameTime); break;
            case "screen": Screen(); break;
            case "status": Status(); break;
            default: Usage(); break;
        }
    }

    static void Wait(float seconds)
    {
        // Rounds to the nearest whole frame and runs at least one: wait 0.1 gives 5 frames, while
        // wait 0 or wait 0.001 gives 1.
        int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
        for (int i = 0; i < frames; i++) Host.Step(FrameTime);
    }

    // The key goes down or up, and one frame runs.
    static void Key(string name, bool down)
    {
        // Key names are matched case-insensitively against KeyCode, so "space" gives
        // KeyCode.Space; an unknown name throws ArgumentException, which Main turns into the usage
        // text.
        Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), name, true), down);
        Wait(FrameTime);
    }

    static void Click(string label)
    {
        // The whole rest of the line is the label and must match a drawn button exactly; when it
        // does not, no frame runs.
        if (!GUI.Buttons.Contains(label))
        {
            System.Console.WriteLine("No button '" + label + "' on screen.");
            return;
        }
        // The click is handled in one pass; the next one draws its result.
        GUI.Click(label);
        Wait(2 * FrameTime);
    }

    static void Screen()
    {
        if (GUI.Drawn.Count == 0) System.Console.WriteLine("  (nothing drawn)");
        // Text with line breaks is indented on every line, not only the first.
        foreach (string d in GUI.Drawn) System.Console.WriteLine("  " + d.Replace("\n", "\n  "));
    }

    static void Status()
    {
        Player p = Player.m_localPlayer;
        ZDO zdo = p.GetComponent<ZNetView>().GetZDO();
        string race;
        // The bloodline is read from the player's custom data, and the form from the player's ZDO
        // under the stable hash of its key; a missing bloodline prints none, and so does a stored
        // form of 0.
        if (!p.m_customData.TryGetValue("NotRaces_Race", out race)) race = "none";
        int form = zdo.GetInt("notraces_form".GetStableHashCode(), 0);
        // A nonzero form is cast to FormId for its name and also printed raw; a value with no name
        // in FormId prints as its number.
        Out("bloodline: {0}; form: {1} (stored {2})", race, form == 0 ? "none" : ((FormId)form).ToString(), form);
        Out("health {0:0.0}/{1:0.0}; stamina {2:0.0}/{3:0.0}; unarmed skill {4:0.0}", p.GetHealth(), p.GetMaxHealth(), p.m_stamina, p.m_maxStamina, p.GetSkillLevel(Skills.SkillType.Unarmed));
        Vector3 v = p.m_body.linearVelocity;
        // Level speed leaves out the vertical part: a velocity of (3, -4, 4) gives 5.0 m/s.
        Out("flying: {0}; height {1:0.00} m; velocity {2} ({3:0.0} m/s level); on ground: {4}", zdo.GetBool("notraces_fly".GetStableHashCode(), false) ? "yes" : "no",
            p.transform.position.y, v, new Vector2(v.x, v.z).magnitude, p.IsOnGround() ? "yes" : "no");
        Out("staggering: {0}; push-back {1:0.0} m/s", p.IsStaggering() ? "yes" : "no", p.m_pushForce.magnitude);
        GameCamera cam = GameCamera.instance;
        Out("camera distance {0:0.00} (max {1:0.00}); base offset height {2:0.00}; shake {3:0.00}", cam.m_distance, cam.m_maxDistance, cam.m_baseOffset.y, cam.m_shake);
        Out("cursor: {0}, {1}; pause menu: {2}", Cursor.lockState, Cursor.visible ? "shown" : "hidden", Menu.IsVisible() ? "open" : "closed");
        // Stat effects with positive armor get their armor appended, with up to two decimals.
        List<string> effects = p.GetSEMan().GetStatusEffects().Select(se => se.m_name + (se is SE_Stats st && st.m_addArmor > 0f ? string.Format(Inv, " (armor {0:0.##})", st.m_addArmor) : "")).ToList();
        Out("status effects: {0}", effects.Count > 0 ? string.Join(", ", effects) : "none");
        foreach (Character e in World.Enemies) Out("{0}: health {1:0.0}/{2:0.0}", e.name, e.GetHealth(), e.GetMaxHealth());
        Out("model: {0}", Model(p));
        if (World.Peer != null) Out("peer's copy: {0}", Model(World.Peer));
        List<string> shown = new List<string>();
        // The remaining roots are grouped by name and counted, and only the first object of each
        // group is described, so copies that differ still show as one entry.
        foreach (IGrouping<string, GameObject> g in Host.Roots().Where(r => !s_worldObjects.Contains(r.name) && !r.name.StartsWith("Enemy")).GroupBy(r => r.name))
        {
            GameObject first = g.First();
            Projectile proj = first.GetComponent<Projectile>();
            Light light = first.GetComponentInChildren<Light>(true);
            string detail = first.transform.childCount > 0 ? " [" + string.Join(", ", Enumerable.Range(0, first.transform.childCount).Select(i => first.transform.GetChild(i).name)) + "]" : "";
            // A light found anywhere under the object, inactive children included, reports its
            // intensity, or 0 when the light is disabled.
            if (light != null) detail += string.Format(Inv, " flash {0:0.00}", light.enabled ? light.intensity : 0f);
            if (proj != null && proj.m_damage != null)
                detail += string.Format(Inv, " frost {0:0.#} pierce {1:0.#} fire {2:0.#} blunt {3:0.#}, speed {4:0.#}", proj.m_damage.m_damage.m_frost,
                    proj.m_damage.m_damage.m_pierce, proj.m_damage.m_damage.m_fire, proj.m_damage.m_damage.m_blunt, proj.m_vel.magnitude);
            shown.Add(g.Key + " x" + g.Count() + detail);
        }
        Out("effects: {0}", shown.Count > 0 ? string.Join("; ", shown) : "none");
    }

    // The creature model under a player, or the player's own shape.
    static string Model(Player p)
    {
        // Renderers under the player's visual are counted with inactive ones included; a renderer
        // counts as hidden when forceRenderingOff is set.
        Renderer[] renderers = p.m_visual.GetComponentsInChildren<Renderer>(true);
        int hidden = renderers.Count(r => r.forceRenderingOff);
        int all = renderers.Length;
        // The first child whose name starts with NotRaces_ is taken as the creature model and the
        // loop stops there; with no such child, the player is in its own shape.
        for (int i = 0; i < p.transform.childCount; i++)
        {
            Transform t = p.transform.GetChild(i);
            if (!t.name.StartsWith("NotRaces_")) continue;
            Animator a = t.GetComponentInChildren<Animator>(true);
            string scripts = string.Join(", ", t.GetComponentsInChildren<MonoBehaviour>(true).Select(m => m.GetType().Name));
            // The held object is the model's first child, or - when it has none; with no Animator,
            // the speed reads 0 and the trigger reads not set.
            return string.Format(Inv, "{0} holding {1} (scripts: {2}); forward_speed {3:0.0}, attack trigger {4}; player renderers hidden {5}/{6}",
                t.name, t.childCount > 0 ? t.GetChild(0).name : "-", scripts, a != null ? a.GetFloat("forward_speed") : 0f,
                a != null && a.GetBool("attack") ? "set" : "not set", hidden, all);
        }
        return string.Format("own shape; player renderers hidden {0}/{1}", hidden, all);
    }

    static void Out(string format, params object[] args)
    {
        // Every status line is indented by two spaces and formatted with the invariant culture.
        System.Console.WriteLine("  " + string.Format(Inv, format, args));
    }
}

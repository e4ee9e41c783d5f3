/*
 * Draws a centred IMGUI window where the local player picks a race and reads its gifts, weaknesses
 * and beast forms. Tick runs each frame. It handles the menu key, closes the menu on death or
 * Escape, and keeps the cursor free while the menu is open. It also auto-opens the menu once for a
 * raceless character after three unbroken seconds in which no other game window blocks it. Draw
 * lazily builds textures and styles through EnsureStyles, then lays out the header, race list,
 * scrolling details and action buttons. The selection, the scroll position and a two-click switch
 * confirmation live in static fields shared by Tick, Open and the draw methods.
 */
using UnityEngine;

namespace NotRaces
{
    /// <summary>
    /// NotRaces main menu: choose a bloodline and read about powers.
    /// IMGUI drawn in a 1080p-scaled coordinate space. While open, the mouse is free so you
    /// can pick races and read.
    /// </summary>
    internal static class RaceMenu
    {
        /// <summary>
        /// Only Open, Close and the reset in Tick change this, and Draw renders nothing while it is
        /// false.
        /// </summary>
        internal static bool IsOpen { get; private set; }

        /// <summary>
        /// Static, so once the auto-open has fired it never fires again for the life of the
        /// process.
        /// </summary>
        private static bool s_autoShown;
        /// <summary>
        /// Seconds of continuous eligibility for the auto-open. It is zeroed whenever CanOpen fails
        /// or there is no player.
        /// </summary>
        private static float s_autoTimer;
        /// <summary>
        /// Unscaled-time deadline for the second click of a race switch. Zero means no switch is
        /// pending.
        /// </summary>
        private static float s_confirmUntil;
        /// <summary>
        /// Race the pending confirmation belongs to. It only counts while s_confirmUntil is still
        /// in the future.
        /// </summary>
        private static RaceId s_confirmRace;
        /// <summary>
        /// Race whose details are shown. Open replaces it with the saved race when the player has
        /// one.
        /// </summary>
        private static RaceId s_selected = RaceId.Werewolf;
        private static Vector2 s_scroll;

        // ---------- open/close ----------

        internal static void Open()
        {
            // Returns quietly with no local player or in headless mode, so IsOpen stays false.
            Player p = Player.m_localPlayer;
            if (p == null || NotRacesPlugin.Headless) return;
            RaceId current = RaceStore.GetRace(p);
            // A raceless player keeps the previous selection, so reopening lands on the race last
            // browsed.
            s_selected = current != RaceId.None ? current : s_selected;
            // Cancels any half-finished switch confirmation from an earlier session.
            s_confirmUntil = 0f;
            s_scroll = Vector2.zero;
            IsOpen = true;
            FreeCursor();
        }

        internal static void Close()
        {
            // Without this check, a second Close would relock the cursor under some other window.
            if (!IsOpen) return;
            IsOpen = false;
            // If inventory, map, chat or another game window is still up, the cursor is left free
            // so that window stays usable.
            if (OtherGuiOpen()) return;
            // Hand the cursor back to the game.
            try { ZCursor.SetRequested(false); } catch { }
            // Each ZCursor call falls back to Unity's Cursor API if it throws.
            try { ZCursor.LockState = CursorLockMode.Locked; } catch { Cursor.lockState = CursorLockMode.Locked; }
            try { ZCursor.Hide(); } catch { Cursor.visible = false; }
        }

        internal static void FreeCursor()
        {
            // Tries ZCursor first. The Unity Cursor checks below then force an unlocked, visible
            // pointer even if those calls threw. Tick repeats this every frame while the menu is
            // open.
            try { ZCursor.SetRequested(true); } catch { }
            try { ZCursor.LockState = CursorLockMode.None; } catch { }
            try { ZCursor.Show(); } catch { }

            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        private static bool OtherGuiOpen()
        {
            try
            {
                // Any exception here reads as "nothing open", which lets the menu open.
                return InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                    || TextInput.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen()
                    || (Chat.instance != null && Chat.instance.HasFocus()) || Hud.IsPieceSelectionVisible();
            }
            catch { return false; }
        }

        private static bool CanOpen(Player p)
        {
            // A dead player, a cutscene, the intro, teleporting or another open window all block
            // opening. If the cutscene checks throw, they are skipped and only the window check
            // decides.
            if (p == null || p.IsDead()) return false;
            try { if (p.InCutscene() || p.InIntro() || p.IsTeleporting()) return false; } catch { }
            return !OtherGuiOpen();
        }

        // ---------- tick ----------

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Without a player, in headless mode, or before the NotRacesPlayer exists, the menu is
            // forced shut without touching the cursor, and the auto-open countdown restarts.
            if (p == null || NotRacesPlugin.Headless || NotRacesPlayer.Local == null)
            {
                if (IsOpen) IsOpen = false;
                s_autoTimer = 0f;
                return;
            }

            if (IsOpen)
            {
                // The menu key toggles the menu closed, just as it opened it.
                if (p.IsDead() || Util.KeyDown(NotRacesPlugin.MenuKey.Value))
                {
                    Close();
                    return;
                }
                // Escape is handled here only when "Patch_MenuUpdate" is not among the applied
                // patches. Otherwise this check ignores Escape.
                if (!NotRacesPlugin.AppliedPatches.Contains("Patch_MenuUpdate") && Util.KeyDown(KeyCode.Escape))
                {
                    Close();
                    return;
                }
                // Reasserted every frame so the game cannot relock the cursor while the menu is
                // open.
                FreeCursor();
                return;
            }

            // The return means the auto-open timer does not also advance on the frame the key
            // opens the menu.
            if (Util.KeyDown(NotRacesPlugin.MenuKey.Value) && CanOpen(p))
            {
                Open();
                return;
            }

            // Auto-open only applies when the config enables it, the character has no race, and it
            // has not fired yet.
            if (!s_autoShown && NotRacesPlugin.ShowMenuForNewCharacters.Value
                && RaceStore.GetRace(p) == RaceId.None)
            {
                if (CanOpen(p))
                {
                    // At 60 fps deltaTime is about 0.0167, so roughly 180 consecutive eligible
                    // frames pass before the timer exceeds 3. Any blocked frame zeroes it again.
                    s_autoTimer += Time.deltaTime;
                    if (s_autoTimer > 3f)
                    {
                        s_autoShown = true;
                        Open();
                    }
                }
                else s_autoTimer = 0f;
            }
        }

        // ---------- styling ----------

        private const string Gold = "#d8a657";
        private const string Green = "#a6d189";
        private const string Red = "#e78284";
        private const string Ice = "#8fd3e8";
        private const string Grey = "#a89f91";

        private static Texture2D s_texWindow, s_texBorder, s_texButton, s_texButtonHover, s_texButtonActive,
            s_texSelected, s_texLine, s_texPanel, s_texAccent, s_texAccentHover, s_texDisabled;

        private static GUIStyle s_title, s_subtitle, s_header, s_body, s_small;
        private static GUIStyle s_raceButton, s_raceButtonSelected, s_bigButton, s_smallButton, s_disabledButton;
        private static GUIStyle s_tagline, s_toggleOn, s_toggleOff;

        private static Font s_font;
        private static bool s_stylesReady;

        /// <summary>
        /// A 1x1 single-colour texture, stretched by DrawTexture as a flat fill. HideAndDontSave
        /// keeps it hidden and stops unused-asset cleanup from unloading it.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// The alpha argument replaces whatever alpha the string carried. For example, Hex(Gold,
        /// 0.35f) is the gold colour at 35% opacity.
        /// </summary>
        private static Color Hex(string hex, float alpha = 1f)
        {
            Color c;
            ColorUtility.TryParseHtmlString(hex, out c);
            c.a = alpha;
            return c;
        }

        /// <summary>
        /// Name order beats font order: every loaded font is checked against the first wanted name
        /// before the second is tried. Next comes any font whose name contains "Averia". If nothing
        /// matches or the lookup throws, the result is null and the styles keep the skin's font.
        /// </summary>
        private static Font FindFont()
        {
            try
            {
                string[] wanted = { "AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular", "AveriaSerifLibre", "Norsebold", "Norse" };
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                foreach (string name in wanted)
                    foreach (Font f in fonts)
                        if (f != null && string.Equals(f.name, name, System.StringComparison.OrdinalIgnoreCase))
                            return f;
                foreach (Font f in fonts)
                    if (f != null && f.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return f;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Copies the base style and sets one colour on all four states, so hovering or pressing
        /// never changes the text colour.
        /// </summary>
        private static GUIStyle Style(GUIStyle baseStyle, int size, string color, FontStyle fontStyle = FontStyle.Normal)
        {
            GUIStyle s = new GUIStyle(baseStyle);
            s.fontSize = size;
            s.fontStyle = fontStyle;
            s.richText = true;
            s.wordWrap = true;
            if (s_font != null) s.font = s_font;
            Color c = Hex(color);
            s.normal.textColor = c;
            s.hover.textColor = c;
            s.active.textColor = c;
            s.focused.textColor = c;
            return s;
        }

        private static GUIStyle ButtonStyle(int size, Texture2D normal, Texture2D hover, Texture2D active,
            string textColor, TextAnchor anchor)
        {
            // Rich text is on for all styles, so labels can embed the color tags built by Colored.
            GUIStyle s = Style(GUI.skin.button, size, textColor, FontStyle.Bold);
            s.alignment = anchor;
            // Buttons stay single-line unless the label has its own line break, as the race
            // entries do.
            s.wordWrap = false;
            s.normal.background = normal;
            s.hover.background = hover;
            s.active.background = active;
            s.focused.background = normal;
            s.onNormal.background = normal;
            s.onHover.background = hover;
            s.onActive.background = active;
            // A zero border stops 9-slicing, which has no meaning for 1x1 flat textures.
            s.border = new RectOffset(0, 0, 0, 0);
            s.padding = new RectOffset(12, 12, 6, 6);
            s.margin = new RectOffset(0, 0, 3, 3);
            return s;
        }

        private static void EnsureStyles()
        {
            // The texture check rebuilds everything if the window texture was destroyed, because a
            // destroyed Unity object compares equal to null. It reads GUI.skin, so it must run
            // inside the GUI pass, as Draw does.
            if (s_stylesReady && s_texWindow != null) return;

            s_font = FindFont();
            s_texWindow = Tex(Hex("#17120d", 0.96f));
            s_texPanel = Tex(Hex("#0f0c09", 0.75f));
            s_texBorder = Tex(Hex(Gold, 0.9f));
            s_texLine = Tex(Hex(Gold, 0.35f));
            s_texButton = Tex(Hex("#2a2118", 0.95f));
            s_texButtonHover = Tex(Hex("#3b2e20", 0.95f));
            s_texButtonActive = Tex(Hex("#4d3b26", 0.95f));
            s_texSelected = Tex(Hex("#5a4325", 0.95f));
            s_texAccent = Tex(Hex("#8a5a1c", 0.98f));
            s_texAccentHover = Tex(Hex("#a86e22", 0.98f));
            s_texDisabled = Tex(Hex("#2b2723", 0.9f));

            s_title = Style(GUI.skin.label, 30, Gold, FontStyle.Bold);
            s_title.wordWrap = false;
            s_subtitle = Style(GUI.skin.label, 15, Grey, FontStyle.Normal);
            s_subtitle.wordWrap = false;
            s_header = Style(GUI.skin.label, 15, Gold, FontStyle.Bold);
            s_header.margin = new RectOffset(0, 0, 10, 2);
            s_body = Style(GUI.skin.label, 15, "#eadfcc");
            s_body.margin = new RectOffset(0, 0, 1, 1);
            s_small = Style(GUI.skin.label, 13, Grey);
            s_tagline = Style(GUI.skin.label, 16, "#d9ccb6", FontStyle.Italic);

            s_raceButton = ButtonStyle(17, s_texButton, s_texButtonHover, s_texButtonActive, "#eadfcc", TextAnchor.MiddleLeft);
            // The 64-pixel left padding clears the 48-pixel icon that Draw places 8 pixels in from
            // the button edge.
            s_raceButton.padding = new RectOffset(64, 10, 6, 6);
            // The same texture is used for every state, so the selected entry shows no hover or
            // press feedback.
            s_raceButtonSelected = ButtonStyle(17, s_texSelected, s_texSelected, s_texSelected, Gold, TextAnchor.MiddleLeft);
            s_raceButtonSelected.padding = new RectOffset(64, 10, 6, 6);
            s_bigButton = ButtonStyle(17, s_texAccent, s_texAccentHover, s_texButtonActive, "#fff4e0", TextAnchor.MiddleCenter);
            s_smallButton = ButtonStyle(15, s_texButton, s_texButtonHover, s_texButtonActive, "#eadfcc", TextAnchor.MiddleCenter);
            s_disabledButton = ButtonStyle(15, s_texDisabled, s_texDisabled, s_texDisabled, Grey, TextAnchor.MiddleCenter);
            s_toggleOn = ButtonStyle(14, s_texSelected, s_texSelected, s_texSelected, Gold, TextAnchor.MiddleCenter);
            s_toggleOff = ButtonStyle(14, s_texButton, s_texButtonHover, s_texButtonActive, "#eadfcc", TextAnchor.MiddleCenter);

            s_stylesReady = true;
        }

        private static void DrawSprite(Rect r, Sprite sprite)
        {
            // Converts the sprite's pixel rectangle in its atlas into 0–1 texture coordinates. For
            // example, a 64x64 sprite at (128,0) in a 512x256 texture gives (0.25, 0, 0.125,
            // 0.25).
            if (sprite == null || sprite.texture == null) return;
            Texture2D tex = sprite.texture;
            Rect uv = sprite.textureRect;
            Rect coords = new Rect(uv.x / tex.width, uv.y / tex.height, uv.width / tex.width, uv.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, coords, true);
        }

        private static void Frame(Rect r, Texture2D tex, float t)
        {
            // Draws four strips of thickness t inside the rectangle's edges, and they overlap at
            // the corners.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tex);
        }

        private static void Line()
        {
            // Reserves a full-width, 1-pixel-high row, draws the rule 4 pixels down inside it,
            // then adds 8 pixels of spacing.
            Rect r = GUILayoutUtility.GetRect(10f, 1f, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(new Rect(r.x, r.y + 4f, r.width, 1f), s_texLine);
            GUILayout.Space(8f);
        }

        private static string Colored(string color, string text)
        {
            // The text is inserted as-is, so any rich-text tags inside it are also interpreted.
            return "<color=" + color + ">" + text + "</color>";
        }

        // ---------- GUI ----------

        internal static void Draw()
        {
            if (!IsOpen || NotRacesPlugin.Headless) return;
            Player p = Player.m_localPlayer;
            NotRacesPlayer mod = NotRacesPlayer.Local;
            if (p == null || mod == null) return;

            EnsureStyles();

            // At 1440p the scale is 1.333 times MenuScale. A 600-pixel-tall screen gives 0.556,
            // which is clamped up to 0.7.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 3f) * NotRacesPlugin.MenuScale.Value;
            Matrix4x4 oldMatrix = GUI.matrix;
            int oldDepth = GUI.depth;
            // In IMGUI a lower depth draws on top, so -1000 puts the menu over GUI drawn at higher
            // depths.
            GUI.depth = -1000;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            // Screen size in scaled units, so the layout works in a 1080p-like space. For example,
            // 2560x1440 at scale 1.333 becomes 1920x1080.
            float sw = Screen.width / scale;
            float sh = Screen.height / scale;

            // The window is capped at 980x620 and keeps at least a 20-unit margin on each side of
            // small screens.
            float w = Mathf.Min(980f, sw - 40f);
            float h = Mathf.Min(620f, sh - 40f);
            Rect win = new Rect((sw - w) * 0.5f, (sh - h) * 0.5f, w, h);

            GUI.DrawTexture(win, s_texWindow);
            Frame(win, s_texBorder, 2f);
            // A faint inner hairline 5 units inside the gold border.
            Frame(new Rect(win.x + 5f, win.y + 5f, win.width - 10f, win.height - 10f), s_texLine, 1f);

            // Read on every GUI event, so a race change made by a button shows up on the next
            // event.
            RaceId playerRace = RaceStore.GetRace(p);
            int bosses = Progression.Bosses();

            GUILayout.BeginArea(new Rect(win.x + 22f, win.y + 16f, win.width - 44f, win.height - 32f));

            // Header.
            GUILayout.BeginHorizontal();
            GUILayout.Label("NOTRACES", s_title);
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical();
            GUILayout.Space(10f);
            GUILayout.Label(
                playerRace != RaceId.None
                    ? "Your bloodline: " + Colored(Gold, Races.Get(playerRace).Name)
                    : "Choose your bloodline",
                s_subtitle);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            Line();

            GUILayout.BeginHorizontal();

            // The details are laid out in Unity's Layout event, so a race clicked in a later event
            // shows from the next one; changing the rows mid-event makes IMGUI throw.
            RaceDef shown = Races.Get(s_selected);

            // Race list.
            GUILayout.BeginVertical(GUILayout.Width(230f));
            foreach (RaceDef rd in Races.All)
            {
                GUIStyle style = rd.Id == s_selected ? s_raceButtonSelected : s_raceButton;
                string label = rd.Name + (rd.Id == playerRace
                    ? "\n<size=13>" + Colored(Green, "your bloodline") + "</size>"
                    : "");
                // A height of 58 fits the race name plus the second "your bloodline" line.
                Rect rect = GUILayoutUtility.GetRect(new GUIContent(label), style, GUILayout.Height(58f), GUILayout.ExpandWidth(true));
                if (GUI.Button(rect, label, style))
                {
                    // Picking a race cancels any pending confirmation and scrolls the details back
                    // to the top.
                    s_selected = rd.Id;
                    s_confirmUntil = 0f;
                    s_scroll = Vector2.zero;
                }
                // Drawn after the button so the icon sits on top of it, inside the left padding.
                DrawSprite(new Rect(rect.x + 8f, rect.y + 5f, 48f, 48f), Util.ItemIcon(rd.Icon));
            }

            GUILayout.FlexibleSpace();
            // The boss count and the resulting damage multiplier come from Progression and are
            // formatted to one decimal.
            GUILayout.Label(
                string.Format("Bosses defeated: {0}\nBeast damage x{1:0.0}", Colored(Gold, bosses.ToString()), Progression.DamageScale(bosses)),
                s_small);
            GUILayout.Label(Colored(Gold, Util.KeyName(NotRacesPlugin.MorphKey.Value)) + " transform   "
                + Colored(Gold, Util.KeyName(NotRacesPlugin.MenuKey.Value)) + " this menu", s_small);
            GUILayout.EndVertical();

            GUILayout.Space(18f);

            // Details + buttons.
            GUILayout.BeginVertical();
            // No background style, and neither scrollbar is forced on, so the vertical bar appears
            // only when the details overflow.
            s_scroll = GUILayout.BeginScrollView(s_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar,
                GUILayout.ExpandHeight(true));

            DrawDetails(p, shown, playerRace);

            GUILayout.EndScrollView();
            GUILayout.Space(6f);
            // The buttons sit outside the scroll view, so they stay visible however long the
            // details are.
            DrawButtons(p, mod, shown, playerRace);
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();

            GUILayout.EndArea();

            // Restoring the matrix and depth stops the scaling and draw order leaking into GUI
            // drawn afterwards.
            GUI.matrix = oldMatrix;
            GUI.depth = oldDepth;
        }

        private static void DrawDetails(Player p, RaceDef rd, RaceId current)
        {
            if (rd == null) return;

            GUILayout.Label(rd.Name.ToUpperInvariant(), s_title);
            GUILayout.Label(rd.Tagline, s_tagline);

            // Gifts.
            GUILayout.Label("BLOOD GIFTS  " + Colored(Grey, "- always active"), s_header);
            foreach (string gift in rd.Gifts)
                GUILayout.Label("  " + Colored(Green, "+") + "  " + gift, s_body);

            // Weakness.
            GUILayout.Label("WEAKNESS", s_header);
            // A weakness written literally as "None" gets a dash marker instead of "!".
            foreach (string weak in rd.Weakness)
                GUILayout.Label("  " + Colored(Red, weak == "None" ? "-" : "!") + "  " + weak, s_body);

            // Any race with an empty Forms array shows this human text and stops here.
            if (rd.Forms.Length == 0)
            {
                GUILayout.Label("BEAST FORM", s_header);
                GUILayout.Label("  Humans have no beast form. They rely on steel, wits and a good shield.", s_body);
                return;
            }

            string morph = Util.KeyName(NotRacesPlugin.MorphKey.Value);
            // The switch hint only appears when the race has more than one form.
            GUILayout.Label("BEAST FORMS  " + Colored(Grey, rd.Forms.Length > 1
                ? "- tap " + morph + " to transform, hold " + morph + " to switch form. You stay transformed as long as you like."
                : "- tap " + morph + " to transform. You stay transformed as long as you like."), s_header);

            // Uses RaceStore's fallback, so the highlighted form is always one the store would
            // actually use.
            FormId active = RaceStore.GetActiveForm(p, rd);
            for (int i = 0; i < rd.Forms.Length; i++)
            {
                FormDef fd = Forms.Get(rd.Forms[i]);
                if (fd == null) continue;

                GUILayout.Space(4f);
                GUILayout.BeginHorizontal();
                // Space for the icon is reserved during layout. The sprite is painted further
                // down, only in the Repaint event, once the rectangle holds its laid-out position.
                Rect iconRect = GUILayoutUtility.GetRect(40f, 40f, GUILayout.Width(40f), GUILayout.Height(40f));
                GUILayout.BeginVertical();
                GUILayout.Space(6f);
                // A locked form with no UnlockText shows "(locked)".
                string unlockLabel = fd.IsUnlocked ? "" : "   " + Colored(Red, "(" + (fd.UnlockText ?? "locked") + ")");
                GUILayout.Label(Colored(Ice, fd.Name.ToUpperInvariant()) + unlockLabel, s_header);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                // The form toggle appears only on the player's own race, when it has several forms
                // and this one is unlocked.
                if (rd.Forms.Length > 1 && rd.Id == current && fd.IsUnlocked)
                {
                    bool isActive = active == fd.Id;
                    if (GUILayout.Button(isActive ? "Active form" : "Use this form",
                        isActive ? s_toggleOn : s_toggleOff, GUILayout.Width(150f), GUILayout.Height(30f)))
                    {
                        // Clicking the form that is already active does nothing.
                        if (!isActive && NotRacesPlayer.Local != null) NotRacesPlayer.Local.SelectForm(fd.Id);
                    }
                }
                GUILayout.EndHorizontal();

                if (Event.current.type == EventType.Repaint)
                    DrawSprite(iconRect, Util.ItemIcon(fd.Icon));

                GUILayout.Label("  " + Colored(Grey, fd.Blurb), s_body);
                if (!string.IsNullOrEmpty(fd.PassiveName))
                    GUILayout.Label("  " + Colored(Gold, "Passive - " + fd.PassiveName + ":") + " " + fd.PassiveText, s_body);
                foreach (string feature in fd.Features)
                    GUILayout.Label("  " + Colored(Ice, "*") + "  " + feature, s_body);
                // A form without a primary or secondary attack simply omits that line.
                if (fd.Primary != null)
                    GUILayout.Label("  " + Colored(Ice, "*") + "  " + AttackLine("Left mouse", fd.Primary), s_body);
                if (fd.Secondary != null)
                    GUILayout.Label("  " + Colored(Ice, "*") + "  " + AttackLine("Right mouse", fd.Secondary), s_body);
            }
        }

        private static string AttackLine(string button, AttackDef a)
        {
            // With an empty Note, Kind Leap, one projectile, no Chop or Pickaxe, and Stamina 24.6,
            // this gives "Left mouse - Name (leap forward, 25 stamina)". A Note replaces the kind
            // description, and stamina is always listed.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(Colored(Gold, button)).Append(" - ").Append(a.Name);
            System.Collections.Generic.List<string> details = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(a.Note)) details.Add(a.Note);
            else if (a.Kind == AttackKind.Leap) details.Add("leap forward");
            else if (a.Kind == AttackKind.Stomp) details.Add("hits all around you");
            if (a.Projectiles > 1) details.Add(a.Projectiles + " projectiles");
            if (a.Chop > 0 || a.Pickaxe > 0) details.Add("breaks trees and rocks");
            details.Add(Mathf.RoundToInt(a.Stamina) + " stamina");
            sb.Append(Colored(Grey, " (" + string.Join(", ", details.ToArray()) + ")"));
            return sb.ToString();
        }

        private static void DrawButtons(Player p, NotRacesPlayer mod, RaceDef rd, RaceId current)
        {
            GUILayout.BeginHorizontal();

            if (rd != null)
            {
                bool isCurrent = rd.Id == current;
                // Choosing is always allowed for a raceless player. Otherwise it depends on
                // AllowRaceChange.
                bool allowed = current == RaceId.None || NotRacesPlugin.AllowRaceChange.Value;
                string verb = rd.Id == RaceId.Human ? "Stay Human" : "Become a " + rd.Name;

                if (isCurrent)
                {
                    GUILayout.Button("This is your bloodline", s_disabledButton, GUILayout.Height(42f), GUILayout.Width(300f));
                }
                else if (!allowed)
                {
                    GUILayout.Button("Your bloodline is already chosen", s_disabledButton, GUILayout.Height(42f), GUILayout.Width(300f));
                }
                else
                {
                    // Confirmation only applies to switching from an existing race, and only for
                    // the same race within its deadline.
                    bool confirming = current != RaceId.None && s_confirmRace == rd.Id && Time.unscaledTime < s_confirmUntil;
                    if (GUILayout.Button(confirming ? "Click again to confirm" : (current != RaceId.None ? "Switch: " : "") + verb,
                        s_bigButton, GUILayout.Height(42f), GUILayout.Width(300f)))
                    {
                        // The first switch click arms a 4-second window. For example, a click at
                        // 10 s sets the deadline to 14 s; a click at 12 s applies the switch,
                        // while at 15 s the label has reverted and the next click re-arms. A
                        // raceless player's single click applies at once.
                        if (current != RaceId.None && !confirming)
                        {
                            s_confirmRace = rd.Id;
                            s_confirmUntil = Time.unscaledTime + 4f;
                        }
                        else
                        {
                            // ChangeRace comes first so the race is applied before the menu and
                            // cursor are released.
                            mod.ChangeRace(rd.Id);
                            Close();
                        }
                    }
                }
            }

            GUILayout.FlexibleSpace();

            // For a raceless player the button reads "Decide later", and closing shows a reminder
            // naming the menu key.
            if (GUILayout.Button(current == RaceId.None ? "Decide later" : "Close", s_smallButton, GUILayout.Height(42f), GUILayout.Width(150f)))
            {
                Close();
                if (current == RaceId.None)
                    Util.Message(p, "Press " + Util.KeyName(NotRacesPlugin.MenuKey.Value)
                        + " whenever you want to choose your bloodline.", false);
            }
            GUILayout.EndHorizontal();
        }
    }
}

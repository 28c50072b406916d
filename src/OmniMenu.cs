/*
 * Draws and runs a middle-mouse quick menu for picking the tool's mode with Unity's immediate-mode
 * GUI. Show loads embedded PNG art and a font through Load on first use. If that load fails, or
 * the game is headless, Show cycles the mode instead. Update closes the menu when the player dies,
 * stops holding the tool or another screen opens. Each OnGUI call recomputes the scale S and
 * offset O, so every position is written in background-art pixels and mapped to the screen through
 * R. Cards list only enabled modes in plugin order; hovering a card picks which details are shown,
 * and clicking a card selects it through SetMode.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace OmniTool;

/// <summary>Middle-mouse quick menu.</summary>
internal static class OmniMenu
{
    /// <summary>
    /// Indexed by the integer value of a Mode, in the same order as Names; Load fills all five
    /// slots.
    /// </summary>
    private static readonly Texture2D[] _icons = new Texture2D[5];
    internal static readonly string[] Names = { "Transfer", "Inventory Assistant", "Repair", "Destroy", "Build" };

    internal static bool Open;
    /// <summary>
    /// Starts 10 seconds in the past so Busy is false before the menu has ever closed.
    /// </summary>
    internal static float ClosedAt = -10f;
    private static float _openedAt;
    private static bool _loaded;
    private static bool _failed;
    private static Texture2D _bg, _btn, _btnSel, _btnPlain, _blade, _chkOn, _chkOff;
    private static Font _font;

    private const float ArtW = 1672, ArtH = 941; // background asset size
    private static float S; // pixels per art pixel
    private static Vector2 O;
    private static readonly GUIStyle _st = new();

    private static readonly Color Gold = new(1f, 0.886f, 0.627f);
    private static readonly Color Title = new(1f, 0.84f, 0.55f);
    private static readonly Color Body = new(0.925f, 0.886f, 0.808f);
    private static readonly Color Hint = new(0.9f, 0.745f, 0.47f);

    /// <summary>
    /// Stays true for 0.35 s after closing. For example, if the menu closes at 5.0 s, Busy is still
    /// true at 5.2 s and false at 5.4 s.
    /// </summary>
    internal static bool Busy => Open || Time.unscaledTime - ClosedAt < 0.35f;

    internal static void Show()
    {
        // Without art there is no menu, so a middle-click falls back to switching mode directly.
        if (!Load()) { OmniToolPlugin.CycleMode(); return; }
        Open = true;
        _openedAt = Time.unscaledTime;
    }

    internal static void Close()
    {
        // Only an open menu stamps ClosedAt, so repeated Close calls do not extend the Busy
        // window.
        if (Open) ClosedAt = Time.unscaledTime;
        Open = false;
    }

    internal static void Update()
    {
        if (!Open) return;
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead() || !OmniToolPlugin.Holding(p) || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
            Close();
    }

    internal static Font GetFont() => _font;

    internal static bool EnsureLoaded() => Load();

    /// <summary>
    /// Reads the embedded resource "OmniTool.gui.&lt;name&gt;.png" and throws if it is absent.
    /// LoadImage replaces the 2x2 placeholder with the image's real size, and DontUnloadUnusedAsset
    /// keeps Unity's unused-asset sweep from freeing the texture.
    /// </summary>
    internal static Texture2D Tex(string name)
    {
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("OmniTool.gui." + name + ".png")
                         ?? throw new System.Exception("missing resource " + name);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        t.LoadImage(ms.ToArray());
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    /// <summary>
    /// Tries only once. Any missing texture throws and sets _failed, which blocks retries, while
    /// textures loaded before the failure stay assigned.
    /// </summary>
    private static bool Load()
    {
        if (_loaded) return true;
        if (_failed || OmniToolPlugin.Headless) return false;
        try
        {
            _bg = Tex("menu_bg");
            _btn = Tex("btn");
            _btnSel = Tex("btn_sel");
            _btnPlain = Tex("btn_plain");
            _blade = Tex("blade");
            _chkOn = Tex("chk_on");
            _chkOff = Tex("chk_off");
            _icons[0] = Tex("ico_transfer");
            _icons[1] = Tex("ico_assistant");
            _icons[2] = Tex("ico_repair");
            _icons[3] = Tex("ico_destroy");
            _icons[4] = Tex("ico_build");
            _font = FindFont();
            _loaded = true;
        }
        catch (System.Exception e)
        {
            _failed = true;
            OmniToolPlugin.Log.LogWarning("Omni Tool menu art failed to load, middle-click will just switch mode: " + e.Message);
        }
        return _loaded;
    }

    /// <summary>
    /// Prefers a loaded font whose name contains both "Averia" and "Bold", then any "Averia" font,
    /// then a size-32 OS font from the list. An exception yields null, which Text tolerates.
    /// </summary>
    private static Font FindFont()
    {
        try
        {
            var all = Resources.FindObjectsOfTypeAll<Font>();
            Font f = all.FirstOrDefault(x => x != null && x.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                                             x.name.IndexOf("Bold", System.StringComparison.OrdinalIgnoreCase) >= 0)
                     ?? all.FirstOrDefault(x => x != null && x.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (f != null) return f;
            return Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Palatino Linotype", "Book Antiqua", "Times New Roman" }, 32);
        }
        catch { return null; }
    }

    /// <summary>
    /// Converts art coordinates to screen coordinates. For example, with S=0.5 and O=(100,50),
    /// R(490,372,672,67) becomes (345,236,336,33.5).
    /// </summary>
    private static Rect R(float x, float y, float w, float h) => new(O.x + x * S, O.y + y * S, w * S, h * S);

    private static void Text(Rect r, string s, float size, Color c, TextAnchor a, bool wrap = false, bool shadow = true,
        FontStyle fs = FontStyle.Bold)
    {
        _st.font = _font;
        // Font size scales with the menu but never drops below 8 px.
        _st.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * S));
        _st.alignment = a;
        _st.wordWrap = wrap;
        _st.richText = false;
        // Bold or italic is applied only to dynamic fonts; a null or static font falls back to
        // Normal.
        _st.fontStyle = _font != null && _font.dynamic ? fs : FontStyle.Normal;
        _st.clipping = TextClipping.Overflow;
        if (shadow)
        {
            _st.normal.textColor = new Color(0.08f, 0.03f, 0f, 0.9f);
            // The shadow sits 2 art pixels down and right, at least 1 screen pixel. It is drawn
            // first so the coloured text covers it.
            float o = Mathf.Max(1f, 2f * S);
            GUI.Label(new Rect(r.x + o, r.y + o, r.width, r.height), s, _st);
        }
        _st.normal.textColor = c;
        GUI.Label(r, s, _st);
    }

    /// <summary>
    /// The region (cx, cy, cw, ch) in texture pixels is stretched to fill r, and the texture's
    /// padding spills outside r. For example, a 336 px wide r with cw=672 gives k=0.5, so the
    /// texture is shifted 3 px left.
    /// </summary>
    private static void Sprite(Texture2D t, Rect r, float cx, float cy, float cw, float ch, float alpha = 1f)
    {
        float k = r.width / cw, l = r.height / ch;
        Color old = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.DrawTexture(new Rect(r.x - cx * k, r.y - cy * l, t.width * k, t.height * l), t, ScaleMode.StretchToFill, true);
        GUI.color = old;
    }

    private static bool Click(Rect r)
    {
        Event e = Event.current;
        // Consuming the event stops later Click checks and the background catch in the same pass
        // from reacting to the same press.
        if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition)) { e.Use(); return true; }
        return false;
    }

    /// <summary>
    /// Index 3, and any value not listed, reads the Destroy setting.
    /// </summary>
    private static bool Enabled(int i) => i switch
    {
        0 => OmniToolPlugin.EnTransfer.Value,
        1 => OmniToolPlugin.EnAssistant.Value,
        2 => OmniToolPlugin.EnRepair.Value,
        4 => OmniToolPlugin.EnBuild.Value,
        _ => OmniToolPlugin.EnDestroy.Value,
    };

    private static void Select(Mode m, bool close)
    {
        OmniToolPlugin.SetMode(m);
        // Closes only when the caller asks for it and the player's setting allows it.
        if (close && OmniToolPlugin.MenuCloseOnSelect.Value) Close();
    }

    /// <summary>
    /// Walks the plugin order from the current mode in direction dir, wrapping around, and selects
    /// the first enabled mode. If no mode is enabled, nothing changes.
    /// </summary>
    internal static void Step(int dir)
    {
        Mode[] order = OmniToolPlugin.Order;
        int cur = System.Array.IndexOf(order, OmniToolPlugin.CurMode);
        for (int n = order.Length, i = 1; i <= n; i++)
        {
            // The double modulo keeps the index non-negative. For example, with n=5, cur=0 and
            // dir=-1, i=1 gives ((-1 % 5) + 5) % 5 = 4.
            Mode m = order[(((cur + dir * i) % n) + n) % n];
            if (Enabled((int)m)) { OmniToolPlugin.SetMode(m); return; }
        }
    }

    internal static void OnGUI()
    {
        if (!Open || !_loaded) return;
        Event ev = Event.current;

        // Esc or a second middle-click closes the menu.
        if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); Close(); return; }
        // The 0.2 s guard stops the middle-click that opened the menu from closing it at once.
        if (ev.type == EventType.MouseDown && ev.button == 2 && Time.unscaledTime - _openedAt > 0.2f)
        {
            ev.Use();
            Close();
            return;
        }

        // Fits the art within 72% of the screen width and 82% of the height, then applies the
        // clamped user scale. For example, at 1920x1080 and scale 1, min(1382.4/1672, 885.6/941)
        // is about 0.827.
        S = Mathf.Min(Screen.width * 0.72f / ArtW, Screen.height * 0.82f / ArtH) *
            Mathf.Clamp(OmniToolPlugin.MenuScale.Value, 0.3f, 2f);
        // Centres the scaled art on the screen.
        O = new Vector2((Screen.width - ArtW * S) / 2f, (Screen.height - ArtH * S) / 2f);

        int oldDepth = GUI.depth;
        GUI.depth = -1000; // everything else the mod draws stays behind the menu

        GUI.DrawTexture(R(0, 0, ArtW, ArtH), _bg, ScaleMode.StretchToFill, true);

        Vector2 mp = Event.current.mousePosition;
        // Integer values of the enabled modes, in plugin order; these are the only cards drawn.
        var show = OmniToolPlugin.Order.Select(m => (int)m).Where(Enabled).ToList();

        // mode list cards
        const float listTop = 372, listBot = 747, gap = 10;
        // The cards share the 375 art px from listTop down to listBot,
        // capped at 118 each. With 5 cards that gives (375 - 40) / 5 = 67, and with 3 cards it
        // gives 118. cnt is at least 1, so no enabled modes never divides by zero.
        int cnt = Mathf.Max(1, show.Count);
        float height = Mathf.Min(118f, (listBot - listTop - gap * (cnt - 1)) / cnt);
        int hover = -1;
        for (int idx = 0; idx < show.Count; idx++)
        {
            int m = show[idx];
            float cy = listTop + idx * (height + gap);
            Rect r = R(490, cy, 672, height);
            bool on = OmniToolPlugin.CurMode == (Mode)m;
            bool h = r.Contains(mp);
            if (h) hover = m;
            // The selected card uses the highlighted art. An unselected card under the mouse gets
            // a 45% highlight overlay instead.
            if (on) Sprite(_btnSel, r, 8, 10, 670, 122);
            else
            {
                Sprite(_btn, r, 6, 5, 672, 109);
                if (h) Sprite(_btnSel, r, 8, 10, 670, 122, 0.45f);
            }
            Texture2D ic = _icons[m];
            // The icon is 62% of the card's height, keeps its aspect ratio, and is centred on art
            // x 600.
            float ih = height * 0.62f, iw = ic.width * ih / ic.height;
            GUI.DrawTexture(R(600 - iw / 2f, cy + height / 2f - ih / 2f, iw, ih), ic, ScaleMode.StretchToFill, true);
            Text(R(715, cy, 440, height), Names[m], height * 0.42f, Gold, TextAnchor.MiddleLeft);
            if (Click(r)) Select((Mode)m, true);
        }

        // details pane
        GUI.DrawTexture(R(490, 340, _blade.width, _blade.height), _blade, ScaleMode.StretchToFill, true);
        // A hovered card previews its details; otherwise the current mode's details are shown.
        int detail = hover >= 0 ? hover : (int)OmniToolPlugin.CurMode;
        Text(R(1192, 356, 364, 43), Names[detail], 30, Title, TextAnchor.MiddleCenter);
        DrawDetails(detail, detail == (int)OmniToolPlugin.CurMode);

        // current mode indicator + paging
        Text(R(726, 788, 456, 69), Names[(int)OmniToolPlugin.CurMode], 36, Gold, TextAnchor.MiddleCenter);
        // The arrow areas page through enabled modes only, via Step.
        if (Click(R(634, 790, 73, 67))) Step(-1);
        if (Click(R(1201, 790, 74, 67))) Step(1);

        // close button
        if (Click(R(1462, 170, 78, 78))) Close();

        // clicks on the background don't follow through to the world
        if (Event.current.type == EventType.MouseDown && R(0, 0, ArtW, ArtH).Contains(Event.current.mousePosition))
            Event.current.Use();

        // Restores the previous depth so other GUI drawn later keeps its own order.
        GUI.depth = oldDepth;
    }

    /// <summary>
    /// Writes the description and controls text for mode i, then either a selection hint or that
    /// mode's settings. After both text blocks, y sits at 414+92+94=600 art px, where the toggles
    /// begin.
    /// </summary>
    private static void DrawDetails(int i, bool current)
    {
        const float X = 1208, W = 340;
        float y = 414;
        string info, how;
        switch (i)
        {
            case 0:
                info = "Chest to chest, or saved presets that sort items into storages and smelters by name.";
                how = "Right-click chest: pick source\nLeft-click chest: move into it\nRight-click empty space: presets\nLeft-click empty space: run preset";
                break;
            case 1:
                info = "Keep only what you want. Extra items are dropped or destroyed by your rules.";
                how = "Left-click: open the rules\nRight-click: run the rules";
                break;
            case 2:
                info = "Repairs damaged pieces inside the workbench's build radius. Stand at a workbench.";
                how = "Left-click: repair the whole area\nRight-click: repair the aimed piece";
                break;
            case 4:
                info = "Works like the hammer: build, repair and remove pieces with the normal build menu.";
                how = "Right-click: build menu\nLeft-click: place\nTap middle-click: remove\nHold middle-click: this menu";
                break;
            default:
                info = "Removes a piece with a full refund, like the hammer. Only inside the workbench's radius.";
                how = "Left-click: destroy the aimed piece";
                break;
        }
        Text(R(X, y, W, 84), info, 20, Body, TextAnchor.UpperLeft, wrap: true, shadow: true, FontStyle.Normal);
        y += 92;
        Text(R(X, y, W, 90), how, 19, Hint, TextAnchor.UpperLeft, wrap: true, shadow: true, FontStyle.Normal);
        y += 94;

        // Settings are editable only for the current mode, so other modes only show a hint.
        if (!current)
        {
            Text(R(X, 700, W, 28), "Click to select", 18, Hint, TextAnchor.MiddleCenter, fs: FontStyle.Italic);
            return;
        }

        switch (i)
        {
            case 1:
                AutoApplyToggle(ref y, X, W);
                // The drop toggle appears only while auto-run is on. Otherwise y skips one 42 px
                // row so the layout stays fixed.
                if (OmniToolPlugin.AutoApply.Value)
                    Toggle(ref y, X, W, "Auto-runs may also drop", OmniToolPlugin.AutoDrops);
                else y += 42;
                Rect rules = R(X + 20, 678, 296, 50);
                Sprite(_btnPlain, rules, 6f, 5f, 672f, 109f);
                if (rules.Contains(Event.current.mousePosition)) Sprite(_btnSel, rules, 8f, 10f, 670f, 122f, 0.45f);
                Text(rules, "Edit Rules", 22, Gold, TextAnchor.MiddleCenter);
                // The menu closes before the assistant window opens.
                if (Click(rules)) { Close(); OmniToolPlugin.OpenAssistant(); }
                break;
            case 0:
                Rect adv = R(X + 20, 678, 296, 50);
                Sprite(_btnPlain, adv, 6f, 5f, 672f, 109f);
                if (adv.Contains(Event.current.mousePosition)) Sprite(_btnSel, adv, 8f, 10f, 670f, 122f, 0.45f);
                Text(adv, "Advanced Transfer", 22, Gold, TextAnchor.MiddleCenter);
                if (Click(adv)) { Close(); AdvTransfer.Show(); }
                break;
            case 3:
                Toggle(ref y, X, W, "Click twice to confirm", OmniToolPlugin.ConfirmDestroy);
                break;
        }
    }

    private static void AutoApplyToggle(ref float y, float x, float w) =>
        Toggle(ref y, x, w, "Run after every pickup", OmniToolPlugin.AutoApply);

    /// <summary>
    /// The whole row, starting 4 art px above the box and spanning the full width, is clickable and
    /// flips the config value. Each toggle moves y down 42 art px.
    /// </summary>
    private static void Toggle(ref float y, float x, float w, string label, ConfigEntry<bool> e)
    {
        Rect box = R(x, y, 34, 31), row = R(x, y - 4, w, 39);
        GUI.DrawTexture(box, e.Value ? _chkOn : _chkOff, ScaleMode.StretchToFill, true);
        Text(R(x + 44, y, w - 44, 31), label, 20, Body, TextAnchor.MiddleLeft, fs: FontStyle.Normal);
        if (Click(row)) e.Value = !e.Value;
        y += 42;
    }
}

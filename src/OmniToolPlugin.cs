using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace OmniTool;

/// <summary>The tool's modes, in the order of OmniMenu.Names and its icons.</summary>
public enum Mode { Transfer, Assistant, Repair, Destroy, Build }

[BepInPlugin("omnitool", "Omni Tool", "1.0.0")]
public class OmniToolPlugin : BaseUnityPlugin
{
    internal const string PrefabName = "OmniTool";
    private const string Workbench = "Workbench";
    // In Build mode a middle tap is the hammer's remove; held this long (seconds) it opens the quick menu.
    private const float HoldForMenu = 0.4f;

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> EnTransfer, EnAssistant, EnRepair, EnDestroy, EnBuild, MenuCloseOnSelect, AutoApply, AutoDrops, ConfirmDestroy;
    internal static ConfigEntry<float> MenuScale;
    internal static bool Headless;
    internal static readonly Mode[] Order = { Mode.Transfer, Mode.Assistant, Mode.Repair, Mode.Destroy, Mode.Build };
    internal static Mode CurMode;
    private static PieceTable _pieces; // the hammer's, carried only in Build mode
    private static GameObject _prefabs; // inactive, so the tool's prefab stays out of the world
    private static float _middleSince = -1;
    private static Piece _confirm; // the piece that a first Destroy click named

    private void Awake()
    {
        Log = Logger;
        Model.Bind(Config);
        EnTransfer = Config.Bind("Modes", "Transfer", true, "Offer the Transfer mode.");
        EnAssistant = Config.Bind("Modes", "InventoryAssistant", true, "Offer the Inventory Assistant mode.");
        EnRepair = Config.Bind("Modes", "Repair", true, "Offer the Repair mode.");
        EnDestroy = Config.Bind("Modes", "Destroy", true, "Offer the Destroy mode.");
        EnBuild = Config.Bind("Modes", "Build", true, "Offer the Build mode.");
        MenuCloseOnSelect = Config.Bind("Menu", "CloseOnSelect", true, "Close the quick menu when a mode is picked.");
        MenuScale = Config.Bind("Menu", "Scale", 1f, "Size of the quick menu (0.3 to 2).");
        AutoApply = Config.Bind("Assistant", "RunAfterPickup", false, "Run the Inventory Assistant's rules after every pickup.");
        AutoDrops = Config.Bind("Assistant", "AutoRunsDrop", false, "Let those runs drop too (off: they only destroy).");
        ConfirmDestroy = Config.Bind("Destroy", "ConfirmDestroy", true, "Destroy needs a second click on the same piece.");
        AdvTransfer.Bind(Config);
        Assistant.Bind(Config);
        Headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        new Harmony("omnitool").PatchAll(typeof(OmniToolPlugin).Assembly);
        Terminal.AddCommand("omnitool_pose", a => Terminal.Print(Model.Pose(a)));
    }

    private void Update()
    {
        // A middle press in Build mode (ModeButton) held long enough opens the menu; let go sooner, it was a tap.
        if (_middleSince >= 0 && !Controls_Patch._secondary) _middleSince = -1;
        else if (_middleSince >= 0 && Time.unscaledTime - _middleSince >= HoldForMenu) { _middleSince = -1; OmniMenu.Show(); }
        OmniMenu.Update();
    }

    private void OnGUI()
    {
        OmniMenu.OnGUI();
        AdvTransfer.OnGUI();
        Assistant.OnGUI();
    }

    internal static void SetMode(Mode m)
    {
        CurMode = m;
        CarryPieces();
        if (Player.m_localPlayer) Player.m_localPlayer.Message("Omni Tool: " + OmniMenu.Names[(int)m]);
    }

    // Build mode carries the hammer's pieces, so the game's own placement runs; the other modes carry none.
    private static void CarryPieces()
    {
        GameObject tool = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;
        if (tool) tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = CurMode == Mode.Build ? _pieces : null;
    }

    internal static void CycleMode() => OmniMenu.Step(1);

    internal static bool Holding(Player p)
    {
        ItemDrop.ItemData item = p.GetRightItem();
        return item != null && item.m_dropPrefab && item.m_dropPrefab.name == PrefabName;
    }

    internal static void ModeButton()
    {
        if (CurMode == Mode.Build) _middleSince = Time.unscaledTime;
        else OmniMenu.Show();
    }

    internal static void Primary()
    {
        Player p = Player.m_localPlayer;
        switch (CurMode)
        {
            case Mode.Transfer: AdvTransfer.Primary(p); break;
            case Mode.Assistant: OpenAssistant(); break;
            case Mode.Repair: RepairArea(p); break;
            case Mode.Destroy: DestroyAimed(p); break;
        }
    }

    internal static void Secondary()
    {
        Player p = Player.m_localPlayer;
        switch (CurMode)
        {
            case Mode.Transfer: AdvTransfer.Secondary(p); break;
            case Mode.Assistant: Assistant.Run(p, false); break;
            case Mode.Repair: RepairAimed(p); break;
        }
    }

    internal static void OpenAssistant() => Assistant.Show();

    internal static T Aimed<T>(Player p) where T : Component
    {
        GameObject hover = p.GetHoverObject();
        return hover ? hover.GetComponent<T>() : null;
    }

    // The workbench whose build radius holds the player (the game's own check); else the player is told.
    private static CraftingStation Station(Player p)
    {
        CraftingStation s = CraftingStation.HaveBuildStationInRange(Workbench, p.transform.position);
        if (!s) p.Message("Stand at a workbench.");
        return s;
    }

    private static bool Inside(CraftingStation s, Component c) => Vector3.Distance(s.transform.position, c.transform.position) <= s.m_rangeBuild;

    private static void RepairArea(Player p)
    {
        CraftingStation s = Station(p);
        if (!s) return;
        int n = FindObjectsOfType<WearNTear>().Count(w => Inside(s, w) && w.Repair());
        p.Message(n > 0 ? "Repaired " + n + " pieces." : "Nothing here needed repair.");
    }

    private static void RepairAimed(Player p)
    {
        CraftingStation s = Station(p);
        if (!s) return;
        WearNTear w = Aimed<WearNTear>(p);
        p.Message(w && Inside(s, w) && w.Repair() ? "Repaired " + w.name + "." : "Nothing to repair there.");
    }

    // With ConfirmDestroy the first click only names the piece; a second click on that piece removes it.
    private static void DestroyAimed(Player p)
    {
        CraftingStation s = Station(p);
        if (!s) return;
        Piece piece = Aimed<Piece>(p);
        if (!piece || !Inside(s, piece) || !piece.CanBeRemoved()) { p.Message("Nothing there can be destroyed."); return; }
        if (ConfirmDestroy.Value && _confirm != piece) { _confirm = piece; p.Message("Click again to destroy " + piece.m_name + " (" + piece.name + ")."); return; }
        _confirm = null;
        piece.GetComponent<WearNTear>().Remove();
        p.Message("Destroyed " + piece.name + ".");
    }

    /// <summary>Where the database has the Hammer and not yet the tool: the tool is a clone of the hammer's
    /// prefab with its own name and model, made by a recipe with the hammer's resources and station.</summary>
    internal static void Register(ObjectDB db)
    {
        GameObject hammer = db.GetItemPrefab("Hammer");
        if (!hammer || db.GetItemPrefab(PrefabName)) return;
        if (!_prefabs)
        {
            _prefabs = new GameObject("OmniToolPrefabs");
            _prefabs.SetActive(false);
            DontDestroyOnLoad(_prefabs);
        }
        GameObject tool = Instantiate(hammer, _prefabs.transform);
        tool.name = PrefabName;
        ItemDrop drop = tool.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "Omni Tool";
        drop.m_itemData.m_shared.m_description = "One tool for chests, inventory, repairs, removal and building. Middle-click picks the mode.";
        drop.m_itemData.m_dropPrefab = tool;
        _pieces = drop.m_itemData.m_shared.m_buildPieces;
        Model.Swap(tool);
        db.m_items.Add(tool);
        Recipe basis = db.m_recipes.FirstOrDefault(r => r.m_item == hammer.GetComponent<ItemDrop>());
        db.m_recipes.Add(new Recipe { name = "Recipe_" + PrefabName, m_item = drop, m_resources = basis?.m_resources, m_craftingStation = basis?.m_craftingStation });
        CarryPieces();
        Log.LogInfo("Omni Tool registered.");
    }
}

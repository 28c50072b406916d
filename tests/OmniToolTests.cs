/*
 * Each test rebuilds the world with Start, then feeds input lines to Host.Run and checks
 * inventories, piece health, saved config strings and the labels GUI.Drawn recorded in the last
 * frame. The plug-in's modes, overlays and config values are static and live across tests, so
 * Start resets them and the assembly attribute stops tests from running in parallel. Run captures
 * the console, so a test can match on the messages a sequence of lines produced.
 */
using System;
using System.IO;
using System.Linq;
using OmniTool;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the plug-in with the example's input lines. The quick menu's cards lie at x 900, y 480 to
// 740 by 65, its right arrow at (1292, 832); the windows' rows at y 255, 291 and on.
public class OmniToolTests
{
    // A new world, the tool in that mode, every overlay closed and its busy time past.
    static void Start(Mode mode)
    {
        Host.Start();
        OmniMenu.Close();
        // Overlays are static flags, so a window left open by an earlier test would otherwise
        // swallow this test's clicks.
        AdvTransfer.Open = Assistant.Open = false;
        // Config values outlive the world, and several tests change them, so each test starts from
        // these defaults.
        OmniToolPlugin.EnAssistant.Value = OmniToolPlugin.ConfirmDestroy.Value = true;
        OmniToolPlugin.AutoApply.Value = OmniToolPlugin.AutoDrops.Value = false;
        OmniToolPlugin.SetMode(mode);
        Run("aim", "aim");
    }

    // What the lines printed: the player's messages, the console and the log.
    static string Run(params string[] lines)
    {
        // Console.Out is restored in finally so that a line that throws does not leave the next
        // test writing into this StringWriter.
        StringWriter printed = new();
        TextWriter was = Console.Out;
        Console.SetOut(printed);
        try { foreach (string line in lines) Host.Run(line); }
        finally { Console.SetOut(was); }
        return printed.ToString();
    }

    static Inventory Own => Host.Player.GetInventory();
    static Inventory Chest(string name) => GameObject.Find(name).GetComponent<Container>().GetInventory();
    static float Health(string name) => GameObject.Find(name).GetComponent<WearNTear>().m_health;
    /// <summary>
    /// Sums stack sizes of active drops only; the item prefabs sit under the inactive Prefabs root,
    /// so FindObjectsOfType leaves them out and only items dropped into the world count.
    /// </summary>
    static int OnGround(string item) => Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == item).Sum(d => d.m_itemData.m_stack);
    static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.001f;

    [Fact]
    public void ObjectDB_registers_the_tool_once_with_the_model_fitted_to_both_parts()
    {
        Start(Mode.Transfer);
        ObjectDB db = ObjectDB.instance;
        // A second registration must add neither a second tool nor a second recipe, as the Single
        // checks below demand.
        db.CopyOtherDB(db);
        GameObject tool = Assert.Single(db.m_items, i => i.name == "OmniTool");
        Recipe recipe = Assert.Single(db.m_recipes, r => r.m_item.gameObject == tool);
        // m_recipes[0] is the Hammer's recipe from World, 3 Wood and 2 Stone, so the tool costs
        // the same.
        Assert.Equal(db.m_recipes[0].m_resources, recipe.m_resources);
        Assert.Equal("Omni Tool", tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // The Hammer keeps its name, so the tool is a separate item and not the Hammer renamed.
        Assert.Equal("Hammer", db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        OmniModel[] models = tool.GetComponentsInChildren<OmniModel>(true);
        // Both models are found only with includeInactive; the first is the held one, the second
        // the ground one.
        Assert.Equal(new[] { true, false }, models.Select(m => m.held));
        // The 0.6 m hammer part over the model's 1 m gives 0.6; the model's +X lies along the part's 0.2 m
        // side (z), and on the ground part, whose mesh is turned 90 degrees about x, its length lies along z.
        Assert.Equal(0.6f, models[0].baseScale, 3);
        Assert.True(Near(new Vector3(0, 0, 1), models[0].baseRot * new Vector3(1, 0, 0)));
        Assert.True(Near(new Vector3(0, 0, 1), models[1].baseRot * new Vector3(0, 1, 0)));
        // Only the tool's own model renderers stay on; every renderer of the copied hammer parts
        // is turned off.
        Assert.All(tool.GetComponentsInChildren<MeshRenderer>(true), r => Assert.Equal(r.GetComponent<OmniModel>() != null, r.enabled));
    }

    [Fact]
    public void Pose_command_sets_a_whole_or_partial_pose_and_reports_it()
    {
        Start(Mode.Transfer);
        OmniModel held = ObjectDB.instance.GetItemPrefab("OmniTool").GetComponentsInChildren<OmniModel>(true)[0];
        Run("omnitool_pose held 0 90 0 1.5");
        // Scale 1.5 times the fitted baseScale of 0.6 gives a local scale of 0.9.
        Assert.Equal(0.9f, held.transform.localScale.x, 3);
        // A partial pose sets only the given values: rotation x becomes 10 and the rest keep their
        // defaults, scale 1.
        Assert.Contains("Ground pose: rotation (10.00, 0.00, 0.00), scale 1,", Run("omnitool_pose ground 10"));
        // With no arguments the command reports the held pose, which kept the 90 and 1.5 set
        // above.
        Assert.Contains("Held pose: rotation (0.00, 90.00, 0.00), scale 1.5, offset (0.00, 0.00, 0.00)", Run("omnitool_pose"));
        // Puts both poses back to zero rotation and scale 1 for the tests that follow.
        Run("omnitool_pose held 0 0 0 1", "omnitool_pose ground 0");
    }

    [Fact]
    public void Quick_menu_opens_on_middle_selects_a_card_pages_past_a_disabled_mode_and_stays_busy_after_esc()
    {
        Start(Mode.Transfer);
        Run("middle");
        Assert.True(OmniMenu.Open);
        Assert.Contains(GUI.Drawn, d => d.text == "Inventory Assistant");
        // Cards at y 480, 545, 610, 675 and 740, so y 610 is the third card, Repair.
        Run("click 900 610");
        Assert.Equal(Mode.Repair, OmniToolPlugin.CurMode);
        Assert.False(OmniMenu.Open);
        OmniToolPlugin.EnAssistant.Value = false;
        OmniToolPlugin.SetMode(Mode.Transfer);
        // With the Assistant off, one page to the right from Transfer still lands on Repair, so
        // the disabled mode is skipped.
        Run("aim", "aim", "middle", "click 1292 832");
        Assert.Equal(Mode.Repair, OmniToolPlugin.CurMode);
        // The left click right after esc does nothing: wall1 keeps 40 health until the next click.
        Run("esc", "left");
        Assert.False(OmniMenu.Open);
        Assert.Equal(40, Health("wall1"));
        Run("left");
        Assert.Equal(100, Health("wall1"));
    }

    [Fact]
    public void Build_mode_places_with_the_hammer_pieces_and_opens_the_menu_on_a_hold_not_a_tap()
    {
        Start(Mode.Build);
        // The placed piece is named after the hammer's wood_wall prefab with a count, here 1.
        Assert.Contains("Placed wood_wall1", Run("left"));
        Run("aim wall1", "middle");
        // A middle tap on an aimed piece removes it in Build mode, and only a held middle opens
        // the menu.
        Assert.Null(GameObject.Find("wall1"));
        Assert.False(OmniMenu.Open);
        Run("hold middle 1");
        Assert.True(OmniMenu.Open);
        OmniMenu.Close();
        OmniToolPlugin.SetMode(Mode.Transfer);
        Run("aim", "aim", "left");
        // Left in Transfer mode must not place a piece, so no wood_wall2 appears.
        Assert.Null(GameObject.Find("wood_wall2"));
    }

    [Fact]
    public void Open_menu_holds_the_player_input_and_the_game_menu_and_frees_the_cursor()
    {
        Start(Mode.Repair);
        // The left click goes to the open menu and repairs nothing, so wall1 stays at 40.
        Run("middle", "left");
        Assert.False(Host.Player.GetComponent<PlayerController>().TakeInput());
        Assert.False(Host.Player.TakeInput());
        Assert.Equal(CursorLockMode.None, ZCursor.LockState);
        Assert.True(ZCursor.Visible);
        Assert.Equal(40, Health("wall1"));
        // The first esc only closes the quick menu; the game menu opens only on the second.
        Run("esc");
        Assert.False(Menu.IsVisible());
        Run("esc");
        Assert.True(Menu.IsVisible());
    }

    [Fact]
    public void Transfer_moves_the_source_chest_into_the_aimed_chest_once_a_source_is_picked()
    {
        Start(Mode.Transfer);
        Assert.Contains("pick the source", Run("aim chest2", "left"));
        // Right on chest1 picks it as the source, so left on that same chest is refused.
        Assert.Contains("That is the source chest", Run("aim chest1", "right", "left"));
        // 20 Wood and 10 Stone from chest1 make 30; chest2's Stone goes from 5 to 15.
        Assert.Contains("Moved 30 items into chest2", Run("aim chest2", "left"));
        Assert.Empty(Chest("chest1").GetAllItems());
        Assert.Equal(15, Chest("chest2").CountItems("Stone"));
    }

    [Fact]
    public void Preset_moves_its_items_into_storages_that_hold_them_and_ore_into_the_smelter_up_to_its_capacity()
    {
        Start(Mode.Transfer);
        // A preset is saved as name=items; Ores lists Stone and CopperOre.
        AdvTransfer.Saved.Value = "Ores=Stone, CopperOre";
        Assert.Contains("No preset selected", Run("left"));
        // The player's 20 Stone go to chest1, which held Stone, giving 30; of 15 CopperOre the
        // smelter takes 10, its queue size here, so 20 plus 10 make 30 moved and 5 stay.
        Assert.Contains("Preset Ores: moved 30 items", Run("right", "click 900 255", "esc", "left"));
        Assert.Equal(0, Own.CountItems("Stone"));
        Assert.Equal(30, Chest("chest1").CountItems("Stone"));
        Assert.Equal(5, Own.CountItems("CopperOre"));
        Assert.Equal(10, GameObject.Find("smelter").GetComponent<Smelter>().GetQueueSize());
    }

    [Fact]
    public void Presets_window_saves_selects_and_deletes_presets()
    {
        Start(Mode.Transfer);
        AdvTransfer.Saved.Value = "";
        // Name field at y 675, items field at 715, save at (800, 780).
        Run("right", "click 1000 675", "type Wood", "click 1000 715", "type Wood", "click 800 780");
        // The name field still holds Wood after saving, so typing s makes a second preset, Woods.
        Run("click 1000 675", "type s", "click 800 780");
        Assert.Equal("Wood=Wood;Woods=Wood", AdvTransfer.Saved.Value);
        Run("click 900 255", "aim");
        Assert.Contains(GUI.Drawn, d => d.text == "> Wood: Wood");
        // The button at x 1215 on the first row deletes that preset.
        Run("click 1215 255");
        Assert.Equal("Woods=Wood", AdvTransfer.Saved.Value);
        Run("esc");
        Assert.False(AdvTransfer.Open);
    }

    [Fact]
    public void Rules_drop_or_destroy_what_is_above_the_keep_count_and_leave_an_item_with_an_empty_keep()
    {
        Start(Mode.Assistant);
        // Rules are name,keep,action; an empty keep leaves Stone alone.
        Assistant.Saved.Value = "Wood,10,drop;Resin,0,destroy;Stone,,destroy";
        // 30 Wood kept to 10 drops 20; Resin kept to 0 destroys all 10.
        Assert.Contains("Assistant: dropped 20 Wood, destroyed 10 Resin.", Run("right"));
        Assert.Equal(10, Own.CountItems("Wood"));
        Assert.Equal(20, OnGround("Wood"));
        Assert.Equal(0, Own.CountItems("Resin"));
        Assert.Equal(20, Own.CountItems("Stone"));
    }

    [Fact]
    public void Pickup_runs_the_rules_only_with_AutoApply_and_drops_only_with_AutoDrops()
    {
        Start(Mode.Transfer);
        Assistant.Saved.Value = "Wood,10,drop;Resin,0,destroy";
        // Without AutoApply a pickup runs no rules: 10 Resin plus 5 gives 15.
        Run("pickup Resin 5");
        Assert.Equal(15, Own.CountItems("Resin"));
        OmniToolPlugin.AutoApply.Value = true;
        Run("pickup Resin 5");
        Assert.Equal(0, Own.CountItems("Resin"));
        // With AutoApply alone the destroy rule runs but the Wood drop does not.
        Assert.Equal(30, Own.CountItems("Wood"));
        OmniToolPlugin.AutoDrops.Value = true;
        Run("pickup Wood 5");
        Assert.Equal(10, Own.CountItems("Wood"));
        // 30 Wood plus 5 is 35; keeping 10 drops 25.
        Assert.Equal(25, OnGround("Wood"));
    }

    [Fact]
    public void Rules_window_adds_edits_and_removes_rows()
    {
        Start(Mode.Assistant);
        Assistant.Saved.Value = "";
        // Each click at (700, 800) adds a row; the name and keep fields of the first row take Wood
        // and 10, and the click at x 1100 on the second row, y 291, leaves it with destroy while
        // the first row keeps drop.
        Run("left", "click 700 800", "click 700 800", "click 700 255", "type Wood", "click 1000 255", "type 10", "click 1100 291");
        Assert.Equal("Wood,10,drop;,,destroy", Assistant.Saved.Value);
        // The button at x 1280 on the first row removes that rule.
        Run("click 1280 255");
        Assert.Equal(",,destroy", Assistant.Saved.Value);
        Run("esc");
        Assert.False(Assistant.Open);
    }

    [Fact]
    public void Repair_left_repairs_the_damaged_pieces_inside_the_workbench_radius_and_needs_a_workbench()
    {
        Start(Mode.Repair);
        // wall1 at 40 and floor1 at 70 are repaired; wall2 is already at 100 and wall3, 40 away at
        // x 40, lies outside the workbench radius.
        Assert.Contains("Repaired 2 pieces", Run("left"));
        Assert.Equal(new[] { 100f, 100f, 100f, 30f }, new[] { "wall1", "wall2", "floor1", "wall3" }.Select(Health));
        Host.Player.transform.position = new Vector3(100, 0, 0);
        // At x 100 the player is out of the workbench's reach, so nothing is repaired.
        Assert.Contains("Stand at a workbench", Run("left"));
    }

    [Fact]
    public void Repair_right_repairs_only_the_aimed_piece_inside_the_radius()
    {
        Start(Mode.Repair);
        Assert.Contains("Nothing to repair there", Run("aim wall3", "right"));
        Assert.Contains("Repaired wall1", Run("aim wall1", "right"));
        Assert.Equal(70, Health("floor1"));
        Assert.Equal(30, Health("wall3"));
    }

    [Fact]
    public void Destroy_removes_the_aimed_piece_inside_the_radius_with_a_full_refund_after_a_confirming_click()
    {
        Start(Mode.Destroy);
        // Aiming at another piece moves the pending confirmation to it, so wall1 is only armed
        // again and survives.
        Run("aim wall1", "left", "aim wall2", "left", "aim wall1", "left");
        Assert.NotNull(GameObject.Find("wall1"));
        Run("left");
        Assert.Null(GameObject.Find("wall1"));
        // The refund is the wall's full cost, 4 Wood and 1 Stone.
        Assert.Equal(4, OnGround("Wood"));
        Assert.Equal(1, OnGround("Stone"));
        OmniToolPlugin.ConfirmDestroy.Value = false;
        // Without confirmation one click removes wall2, while wall3 outside the radius stays.
        Run("aim wall3", "left", "aim wall2", "left");
        Assert.NotNull(GameObject.Find("wall3"));
        Assert.Null(GameObject.Find("wall2"));
    }
}

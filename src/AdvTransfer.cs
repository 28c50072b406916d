using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace OmniTool;

/// <summary>Transfer mode: chest to chest, and the Advanced Transfer window of presets that sort items into
/// storages and smelters by name.</summary>
internal static class AdvTransfer
{
    private const float Radius = 10f; // how near the player a storage or smelter must stand for a preset
    internal static bool Open;
    internal static ConfigEntry<string> Saved;
    private static Container _source;
    private static string _selected, _name = "", _items = "";

    internal static void Bind(ConfigFile c) =>
        Saved = c.Bind("Transfer", "Presets", "", "Saved presets, as Name=Item,Item;Name=Item (made in the Advanced Transfer window).");

    internal static void Show() => Open = true;

    // "Ores=CopperOre,TinOre;Build=Wood,Stone" gives [Ores, CopperOre,TinOre] and [Build, Wood,Stone].
    private static List<string[]> Presets() =>
        Saved.Value.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')).ToList();

    private static void Save(List<string[]> presets) => Saved.Value = string.Join(";", presets.Select(p => p[0] + "=" + p[1]));

    internal static void Secondary(Player p)
    {
        Container chest = OmniToolPlugin.Aimed<Container>(p);
        if (!chest) { Show(); return; }
        _source = chest;
        p.Message("Source: " + chest.name + ".");
    }

    internal static void Primary(Player p)
    {
        Container chest = OmniToolPlugin.Aimed<Container>(p);
        if (!chest) RunPreset(p);
        else if (!_source) p.Message("Right-click a chest first to pick the source.");
        else if (_source == chest) p.Message("That is the source chest.");
        else p.Message("Moved " + Move(_source.GetInventory(), chest.GetInventory(), _ => true) + " items into " + chest.name + ".");
    }

    // Moves what fits of each item whose name passes take; returns how many moved.
    private static int Move(Inventory from, Inventory to, System.Func<string, bool> take)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in from.GetAllItems().GroupBy(i => i.m_shared.m_name).Select(g => g.First()).Where(i => take(i.m_shared.m_name)).ToList())
        {
            int n = to.AddItem(item, from.CountItems(item.m_shared.m_name));
            from.RemoveItem(item.m_shared.m_name, n);
            moved += n;
        }
        return moved;
    }

    // The selected preset's items go from the player into nearby storages that already hold them, then as
    // ore into nearby smelters that take them, up to their capacity.
    private static void RunPreset(Player p)
    {
        string[] preset = Presets().FirstOrDefault(x => x[0] == _selected);
        if (preset == null) { p.Message("No preset selected: right-click empty space to pick one."); return; }
        HashSet<string> names = new(preset[1].Split(',').Select(s => s.Trim()));
        Inventory own = p.GetInventory();
        bool Near(Component c) => Vector3.Distance(c.transform.position, p.transform.position) <= Radius;
        int moved = 0;
        foreach (Container c in Object.FindObjectsOfType<Container>().Where(Near))
            moved += Move(own, c.GetInventory(), n => names.Contains(n) && c.GetInventory().CountItems(n) > 0);
        foreach (Smelter s in Object.FindObjectsOfType<Smelter>().Where(Near))
            foreach (string ore in names.Where(s.IsItemAllowed))
                for (; own.CountItems(ore) > 0 && s.GetQueueSize() < s.m_maxOre; moved++)
                {
                    own.RemoveItem(ore, 1);
                    s.QueueOre(ore);
                }
        p.Message("Preset " + preset[0] + ": moved " + moved + " items.");
    }

    internal static void OnGUI()
    {
        if (!Open) return;
        Event e = Event.current;
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); Open = false; return; }
        GUI.Label(new Rect(660, 200, 600, 640), "Advanced Transfer");
        List<string[]> presets = Presets();
        for (int i = 0; i < presets.Count; i++)
        {
            float y = 240 + i * 36;
            string[] preset = presets[i];
            if (GUI.Button(new Rect(680, y, 500, 30), (preset[0] == _selected ? "> " : "") + preset[0] + ": " + preset[1])) _selected = preset[0];
            if (GUI.Button(new Rect(1190, y, 50, 30), "x")) { presets.RemoveAt(i); Save(presets); break; }
        }
        GUI.Label(new Rect(680, 660, 80, 30), "Name");
        _name = GUI.TextField(new Rect(770, 660, 470, 30), _name);
        GUI.Label(new Rect(680, 700, 80, 30), "Items");
        _items = GUI.TextField(new Rect(770, 700, 470, 30), _items);
        // Saving under a name that is there already replaces that preset.
        if (GUI.Button(new Rect(680, 760, 270, 40), "Save") && _name.Trim() != "")
        {
            presets.RemoveAll(x => x[0] == _name);
            presets.Add(new[] { _name, _items });
            Save(presets);
            _selected = _name;
        }
        if (GUI.Button(new Rect(970, 760, 270, 40), "Close")) Open = false;
    }
}

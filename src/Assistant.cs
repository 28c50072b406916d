using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace OmniTool;

/// <summary>Inventory Assistant: rules that keep so many of an item and drop or destroy the rest, and the
/// window that edits them.</summary>
internal static class Assistant
{
    internal static bool Open;
    internal static ConfigEntry<string> Saved;
    private static List<string[]> _rows; // the window's rules: item name, keep, "drop" or "destroy"

    internal static void Bind(ConfigFile c) =>
        Saved = c.Bind("Assistant", "Rules", "", "Rules, as Item,Keep,drop|destroy;... (made in the rules window).");

    // "Wood,10,drop;Resin,0,destroy" gives [Wood, 10, drop] and [Resin, 0, destroy].
    private static List<string[]> Rules() =>
        Saved.Value.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(',')).ToList();

    internal static void Show()
    {
        _rows = Rules();
        Open = true;
    }

    /// <summary>Of each rule's item, what is above its keep count is dropped at the player or destroyed. A keep
    /// field that is no number leaves the item alone. An automatic run drops only with AutoDrops on; otherwise
    /// its drop rules are left out.</summary>
    internal static void Run(Player p, bool automatic)
    {
        List<string[]> rules = Rules();
        if (rules.Count == 0) { if (!automatic) p.Message("No rules yet: left-click to make them."); return; }
        Inventory own = p.GetInventory();
        List<string> done = new();
        foreach (string[] rule in rules)
        {
            bool drop = rule[2] == "drop";
            if (!int.TryParse(rule[1], out int keep) || drop && automatic && !OmniToolPlugin.AutoDrops.Value) continue;
            int extra = own.CountItems(rule[0]) - keep;
            if (extra <= 0) continue;
            ItemDrop.ItemData item = own.GetAllItems().First(i => i.m_shared.m_name == rule[0]);
            own.RemoveItem(rule[0], extra);
            if (drop) ItemDrop.DropItem(item, extra, p.transform.position);
            done.Add((drop ? "dropped " : "destroyed ") + extra + " " + rule[0]);
        }
        if (done.Count > 0) p.Message("Assistant: " + string.Join(", ", done) + ".");
        else if (!automatic) p.Message("Assistant: nothing to drop or destroy.");
    }

    internal static void OnGUI()
    {
        if (!Open) return;
        Event e = Event.current;
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); Open = false; return; }
        GUI.Label(new Rect(560, 200, 800, 640), "Inventory Assistant rules");
        for (int i = 0; i < _rows.Count; i++)
        {
            string[] row = _rows[i];
            float y = 240 + i * 36;
            row[0] = GUI.TextField(new Rect(580, y, 360, 30), row[0]);
            row[1] = GUI.TextField(new Rect(950, y, 100, 30), row[1]);
            if (GUI.Button(new Rect(1060, y, 160, 30), row[2] == "drop" ? "Drop" : "Destroy")) row[2] = row[2] == "drop" ? "destroy" : "drop";
            if (GUI.Button(new Rect(1230, y, 110, 30), "Remove")) { _rows.RemoveAt(i); break; }
        }
        if (GUI.Button(new Rect(580, 780, 370, 40), "Add")) _rows.Add(new[] { "", "", "drop" });
        if (GUI.Button(new Rect(970, 780, 370, 40), "Close")) Open = false;
        // Every edit is saved at once.
        Saved.Value = string.Join(";", _rows.Select(r => string.Join(",", r)));
    }
}

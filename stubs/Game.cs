// Stand-in for the game's own classes: only the members that the plug-in and the example call, with plain
// data and the game's obvious behaviour. Patched methods keep their names and parameter names, and are never
// inlined, so that Harmony's patches always run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private void Awake() => instance = this;
    [MethodImpl(NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items.AddRange(other.m_items.Except(m_items).ToList());
        m_recipes.AddRange(other.m_recipes.Except(m_recipes).ToList());
    }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources;
    public CraftingStation m_craftingStation;
}

public class PieceTable { public List<GameObject> m_pieces = new(); }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        // Another stack of the same item: the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public class SharedData
        {
            public string m_name, m_description;
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
            public SharedData Clone() => (SharedData)MemberwiseClone();
        }
    }
    // Instantiate copies the item's data, shared part too, as the engine copies serialized fields.
    protected internal override Component Copy()
    {
        ItemDrop d = (ItemDrop)base.Copy();
        d.m_itemData = m_itemData.Clone();
        d.m_itemData.m_shared = m_itemData.m_shared.Clone();
        return d;
    }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        ItemDrop d = Instantiate(item.m_dropPrefab).GetComponent<ItemDrop>();
        d.transform.position = position; d.m_itemData.m_stack = amount;
        return d;
    }
}

// A few slots; an item first tops up the stacks of its name, then takes empty slots.
public class Inventory
{
    readonly int m_slots;
    readonly List<ItemDrop.ItemData> m_inventory = new();
    public Inventory(int slots) => m_slots = slots;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    IEnumerable<ItemDrop.ItemData> Stacks(string name) => m_inventory.Where(i => i.m_shared.m_name == name);
    public int CountItems(string name) => Stacks(name).Sum(i => i.m_stack);
    // Adds what fits of amount and returns how much that was.
    public int AddItem(ItemDrop.ItemData item, int amount)
    {
        int left = amount, max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData s in Stacks(item.m_shared.m_name))
        {
            int n = Math.Min(left, max - s.m_stack);
            s.m_stack += n; left -= n;
        }
        for (; left > 0 && m_inventory.Count < m_slots; left -= max)
        {
            ItemDrop.ItemData s = item.Clone();
            s.m_stack = Math.Min(left, max);
            m_inventory.Add(s);
        }
        return amount - Math.Max(0, left);
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData s in Stacks(name).Reverse().ToList())
        {
            int n = Math.Min(amount, s.m_stack);
            s.m_stack -= n; amount -= n;
            if (s.m_stack == 0) m_inventory.Remove(s);
        }
    }
}

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new(6);
    public Inventory GetInventory() => m_inventory;
}

public class Smelter : MonoBehaviour
{
    public List<string> m_ores = new(), m_queue = new();
    public int m_maxOre = 10;
    public bool IsItemAllowed(string name) => m_ores.Contains(name);
    public int GetQueueSize() => m_queue.Count;
    public void QueueOre(string name) => m_queue.Add(name);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
    public float m_rangeBuild = 20;
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        FindObjectsOfType<CraftingStation>().FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount; }
    public string m_name;
    public Requirement[] m_resources;
    public bool m_canBeRemoved = true;
    public bool CanBeRemoved() => m_canBeRemoved;
    // Every resource comes back in full, where the piece stood.
    public void DropResources() { foreach (Requirement r in m_resources) ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, transform.position); }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100, m_maxHealth = 100;
    public bool Repair()
    {
        if (m_health >= m_maxHealth) return false;
        m_health = m_maxHealth; return true;
    }
    public void Remove() { GetComponent<Piece>().DropResources(); Destroy(gameObject); }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Inventory m_inventory = new(8);
    public ItemDrop.ItemData m_rightItem;
    public GameObject m_hovering;
    bool m_attackHeld, m_secondaryHeld, m_blockHeld;
    int m_placed;
    private void Awake() => m_localPlayer = this;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsDead() => false;
    public void Message(string text) => Console.WriteLine("Message: " + text);
    [MethodImpl(NoInlining)] public bool TakeInput() => !InventoryGui.IsVisible();

    // This frame's held buttons. With build pieces on the held item, a press is the hammer's: block shows the
    // build menu, attack places its first piece in front of the player, secondary attack removes the aimed piece.
    [MethodImpl(NoInlining)]
    public void SetControls(bool attackHold, bool secondaryAttackHold, bool blockHold)
    {
        bool attack = attackHold && !m_attackHeld, secondary = secondaryAttackHold && !m_secondaryHeld, block = blockHold && !m_blockHeld;
        m_attackHeld = attackHold; m_secondaryHeld = secondaryAttackHold; m_blockHeld = blockHold;
        List<GameObject> pieces = m_rightItem?.m_shared.m_buildPieces?.m_pieces;
        if (pieces == null) return;
        if (block) Message("Build menu: " + string.Join(", ", pieces.Select(p => p.name)));
        if (attack)
        {
            GameObject built = Instantiate(pieces[0]);
            built.name = pieces[0].name + ++m_placed;
            built.transform.position = transform.position + new Vector3(0, 0, 2);
            Message("Placed " + built.name);
        }
        WearNTear aimed = m_hovering ? m_hovering.GetComponent<WearNTear>() : null;
        if (secondary && aimed && aimed.GetComponent<Piece>().CanBeRemoved()) { aimed.Remove(); Message("Removed " + aimed.name); }
    }
    [MethodImpl(NoInlining)]
    public bool Pickup(GameObject go)
    {
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData;
        int n = m_inventory.AddItem(item, item.m_stack);
        if (n == item.m_stack) Destroy(go); else item.m_stack -= n;
        return n > 0;
    }
}

// Hands the buttons that the host holds (left, right, middle mouse) to the player, none while either takes no input.
public class PlayerController : MonoBehaviour
{
    public static readonly bool[] m_held = new bool[3];
    [MethodImpl(NoInlining)] public bool TakeInput() => !Menu.IsVisible();
    private void Update()
    {
        Player p = GetComponent<Player>();
        bool take = TakeInput() && p.TakeInput();
        p.SetControls(take && m_held[0], take && m_held[2], take && m_held[1]);
    }
}

// The cursor is free while a game menu is up, else locked and hidden.
public class GameCamera : MonoBehaviour
{
    private void Update() => UpdateMouseCapture();
    [MethodImpl(NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.Visible = Menu.IsVisible() || InventoryGui.IsVisible();
        ZCursor.LockState = ZCursor.Visible ? CursorLockMode.None : CursorLockMode.Locked;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool Visible;
    public static void Show() => Visible = true;
}

// The pause menu: Esc opens and closes it.
public class Menu : MonoBehaviour
{
    static bool s_visible;
    public static bool IsVisible() => s_visible;
    private void Awake() => s_visible = false;
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) s_visible = !s_visible; }
}

// The inventory screen and the map, which nothing here opens.
public static class InventoryGui { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }

// The console: a line runs the command that its first word names.
public static class Terminal
{
    static readonly Dictionary<string, Action<string[]>> s_commands = new();
    public static void AddCommand(string name, Action<string[]> run) => s_commands[name] = run;
    public static void Print(string text) => Console.WriteLine(text);
    public static void Run(string line)
    {
        string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (s_commands.TryGetValue(args[0], out Action<string[]> run)) run(args);
        else Print("Unknown command: " + line);
    }
}

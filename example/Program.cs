/*
 * Drives the plug-in from standard input. Start loads the plug-in once, loads the world, adds the
 * crafted OmniTool to the player's inventory and equips it. Each trimmed input line then goes to
 * Run, which turns its first word into one or more Engine.Frame calls: mouse presses through the
 * shared PlayerController.m_held flags, GUI events, pickups, or printouts of the GUI labels and
 * the world state. Start must run first, since it sets Player.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

Host.Start();
// The loop ends when ReadLine returns null at the end of input.
for (string line; (line = Console.ReadLine()) != null;) Host.Run(line.Trim());

// The host's part: loads the plug-in as BepInEx does, loads the world, gives the player the crafted tool,
// and turns each input line into a frame of input (a press into two: down, then up).
public static class Host
{
    static GameObject _bepInEx;
    /// <summary>
    /// Kept between lines: click moves it, and every later key or middle-press event carries it.
    /// </summary>
    static Vector2 _mouse = new(960, 540);
    public static Player Player;

    public static void Start()
    {
        // Guarded so that a second Start never adds a second plug-in component.
        if (!_bepInEx)
        {
            _bepInEx = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(_bepInEx);
            _bepInEx.AddComponent<OmniTool.OmniToolPlugin>();
        }
        Player = World.Load();
        Inventory own = Player.GetInventory();
        // Looks the tool up through its recipe and throws if no recipe makes an item named
        // OmniTool.
        own.AddItem(ObjectDB.instance.m_recipes.First(r => r.m_item.name == "OmniTool").m_item.m_itemData, 1);
        Player.EquipItem(own.GetAllItems().Last());
        Engine.Frame();
    }

    public static void Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float Number(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        Event Key(char c, KeyCode k) => new() { type = EventType.KeyDown, character = c, keyCode = k, mousePosition = _mouse };
        switch (a.FirstOrDefault())
        {
            case null: return;
            case "left": Press(0, 1); break;
            case "right": Press(1, 1); break;
            case "middle": Press(2, 1); break;
            // The seconds are the third word, and a partial frame counts as whole: with 0.5 s and
            // a frame time of 0.1 s, the middle button is held for 5 frames.
            case "hold": Press(2, (int)Math.Ceiling(Number(2) / Engine.FrameTime)); break;
            // With no name, or a name that GameObject.Find does not match, the player aims at
            // nothing.
            case "aim": Player.m_hovering = a.Length > 1 ? GameObject.Find(a[1]) : null; Engine.Frame(); break;
            case "click": _mouse = new(Number(1), Number(2)); Engine.Frame(new Event { type = EventType.MouseDown, mousePosition = _mouse }); break;
            // Each typed character is sent in its own frame.
            case "type": foreach (char c in line.Substring(5)) Engine.Frame(Key(c, KeyCode.None)); break;
            case "esc": Engine.Frame(Key('\0', KeyCode.Escape)); break;
            case "pickup":
                ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(a[1]).GetComponent<ItemDrop>().m_itemData;
                // Drops the stack at the player's feet and picks it straight up, so the pickup
                // path runs.
                Player.Pickup(ItemDrop.DropItem(item, (int)Number(2), Player.transform.position).gameObject);
                Engine.Frame();
                break;
            case "screen":
                Engine.Frame();
                // A label drawn twice in a row is a text and its shadow: it is printed once.
                foreach ((Rect r, string text) in GUI.Drawn.Where((d, i) => i == 0 || GUI.Drawn[i - 1].text != d.text))
                    Console.WriteLine($"[{r.x:0} {r.y:0} {r.width:0}x{r.height:0}] {text.Replace("\n", " / ")}");
                break;
            case "show":
                string Items(Inventory i) => string.Join(", ", i.GetAllItems().Select(x => x.m_stack + " " + x.m_shared.m_name));
                Console.WriteLine("Player: " + Items(Player.GetInventory()));
                foreach (Container c in Object.FindObjectsOfType<Container>()) Console.WriteLine(c.name + ": " + Items(c.GetInventory()));
                foreach (ItemDrop d in Object.FindObjectsOfType<ItemDrop>()) Console.WriteLine("On the ground: " + d.m_itemData.m_stack + " " + d.m_itemData.m_shared.m_name);
                foreach (Smelter s in Object.FindObjectsOfType<Smelter>()) Console.WriteLine(s.name + " queue: " + s.GetQueueSize() + " " + s.m_queue.FirstOrDefault());
                foreach (WearNTear w in Object.FindObjectsOfType<WearNTear>()) Console.WriteLine(w.name + ": health " + w.m_health + "/" + w.m_maxHealth);
                break;
            // Any other word is passed to the console as a whole line.
            default: Terminal.Run(line); Engine.Frame(); break;
        }
    }

    // Held for that many frames, then let go; the first frame of a middle press reaches the GUI too, where a
    // middle-click closes the quick menu.
    static void Press(int button, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            PlayerController.m_held[button] = true;
            Engine.Frame(i == 0 && button == 2 ? new Event { type = EventType.MouseDown, button = 2, mousePosition = _mouse } : null);
        }
        // SetControls acts only on the frame the button goes down, so a long hold fires once; this
        // release frame lets the next press register.
        PlayerController.m_held[button] = false;
        Engine.Frame();
    }
}

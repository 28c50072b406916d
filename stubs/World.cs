// Stand-in for the game's data, loaded by the example and the tests: the ObjectDB with the Hammer and its
// recipe, items, a workbench, two chests, a smelter, pieces inside the workbench's radius and one outside it,
// and the player. Prefabs lie under an inactive root, out of the world. Every object has a unique name.
using System.Linq;
using UnityEngine;

public static class World
{
    public static Player Load()
    {
        Engine.LoadScene();
        GameObject prefabs = new("Prefabs");
        prefabs.SetActive(false);
        GameObject Add(string name, float x, float z, Transform parent = null)
        {
            GameObject g = new(name);
            g.transform.SetParent(parent);
            g.transform.position = new Vector3(x, 0, z);
            return g;
        }
        ItemDrop Item(string name, int maxStack)
        {
            ItemDrop d = Add(name, 0, 0, prefabs.transform).AddComponent<ItemDrop>();
            d.m_itemData.m_shared = new() { m_name = name, m_maxStackSize = maxStack };
            d.m_itemData.m_dropPrefab = d.gameObject;
            return d;
        }
        ItemDrop wood = Item("Wood", 50), stone = Item("Stone", 50), ore = Item("CopperOre", 50), resin = Item("Resin", 50), hammer = Item("Hammer", 1);
        Piece.Requirement[] Cost(int woods, int stones) => new[] { new Piece.Requirement { m_resItem = wood, m_amount = woods }, new Piece.Requirement { m_resItem = stone, m_amount = stones } };
        GameObject Wall(string name, float x, float z, float health, Transform parent = null)
        {
            GameObject g = Add(name, x, z, parent);
            Piece p = g.AddComponent<Piece>();
            p.m_name = "Wood wall"; p.m_resources = Cost(4, 1);
            g.AddComponent<WearNTear>().m_health = health;
            return g;
        }
        hammer.m_itemData.m_shared.m_buildPieces = new PieceTable { m_pieces = { Wall("wood_wall", 0, 0, 100, prefabs.transform) } };
        // A hammer part, its mesh on a child turned by rotation: 0.6 long along y, from -0.18 to 0.42.
        void Part(string name, Vector3 rotation)
        {
            GameObject mesh = Add(name + "_mesh", 0, 0, Add(name, 0, 0, hammer.transform).transform);
            mesh.transform.localRotation = Quaternion.Euler(rotation);
            Mesh m = new() { vertices = new[] { new Vector3(-.06f, -.18f, -.1f), new Vector3(.06f, .42f, .1f) } };
            m.RecalculateBounds();
            mesh.AddComponent<MeshFilter>().sharedMesh = m;
            mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        }
        Part("attach", Vector3.zero);
        Part("model", new Vector3(90, 0, 0));

        CraftingStation bench = Add("workbench", 0, 0).AddComponent<CraftingStation>();
        bench.m_name = "Workbench";
        GameObject main = Add("_GameMain", 0, 0);
        main.SetActive(false);
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(new[] { wood, stone, ore, resin, hammer }.Select(i => i.gameObject));
        db.m_recipes.Add(new Recipe { name = "Recipe_Hammer", m_item = hammer, m_craftingStation = bench, m_resources = Cost(3, 2) });
        main.AddComponent<Menu>();
        main.AddComponent<GameCamera>();
        main.SetActive(true);

        Inventory chest1 = Add("chest1", 2, 2).AddComponent<Container>().GetInventory(), chest2 = Add("chest2", 4, 4).AddComponent<Container>().GetInventory();
        chest1.AddItem(wood.m_itemData, 20); chest1.AddItem(stone.m_itemData, 10); chest2.AddItem(stone.m_itemData, 5);
        Add("smelter", 3, -2).AddComponent<Smelter>().m_ores.Add("CopperOre");
        Wall("wall1", 3, 0, 40); Wall("wall2", 5, 2, 100); Wall("floor1", 2, -3, 70); Wall("wall3", 40, 0, 30);
        GameObject body = Add("Player", 1, 1);
        Player player = body.AddComponent<Player>();
        body.AddComponent<PlayerController>();
        Inventory own = player.GetInventory();
        own.AddItem(wood.m_itemData, 30); own.AddItem(stone.m_itemData, 20); own.AddItem(ore.m_itemData, 15); own.AddItem(resin.m_itemData, 10);
        return player;
    }
}

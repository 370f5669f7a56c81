// A stand-in for the game's start, not Valheim's own: the world a mod is loaded into, the same for the example and the
// tests (flat Meadows ground, a hoe, stones, roadside plants and a crop, a local player with a camera), and the
// player's hands in it.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    public const float FrameTime = 0.05f;
    public const long HostID = 1001L;
    static GameObject main, prefabs;

    public static Terminal Console { get; private set; }

    /// A solo world, or a client's with the host as its peer.
    public static void Start(bool server = true, string language = "English")
    {
        Localization.instance = new Localization { m_language = language };
        WorldGenerator.instance = new WorldGenerator();
        prefabs = new GameObject("prefabs");
        prefabs.SetActive(false);
        main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>().m_isServer = server;
        var scene = main.AddComponent<ZNetScene>();
        foreach (var name in new[] { "Pickable_Dandelion", "Pickable_Thistle", "Bush01", "Bush02_en", "Bush01_heath" })
            Box(Prefab(name, "Default", typeof(ZNetView)), false);
        Box(Prefab("sapling_carrot", "piece_nonsolid", typeof(ZNetView), typeof(Plant)), true);
        foreach (Transform prefab in prefabs.transform.children.ToArray())
            if (prefab.GetComponent<ZNetView>() != null) scene.m_prefabs.Add(prefab.gameObject);
        var db = main.AddComponent<ObjectDB>();
        var hoe = Prefab("Hoe", "item", typeof(ItemDrop));
        hoe.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new PieceTable();
        hoe.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.AddRange(new[]
            { Piece("path", TerrainModifier.PaintType.Dirt), Piece("cultivate", TerrainModifier.PaintType.Cultivate), Piece("paved_road", TerrainModifier.PaintType.Paved) });
        var stone = Prefab("Stone", "item", typeof(ItemDrop));
        var model = new GameObject("model");
        model.transform.SetParent(stone.transform, false);
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "stone" };
        db.m_items.AddRange(new[] { hoe, stone });
        main.AddComponent<EnvMan>();
        main.AddComponent<Heightmap>();
        main.AddComponent<ClutterSystem>();
        Console = main.AddComponent<Terminal>();
        main.SetActive(true);
        if (!server) ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = HostID });

        var terrain = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
        var ground = terrain.AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, -50f, 0f);
        ground.size = new Vector3(100000f, 100f, 100000f);
        Player.m_localPlayer = Spawn<Player>("Player", Vector3.zero);
        new GameObject("Main Camera").AddComponent<Camera>().transform.SetParent(Player.m_localPlayer.transform, false);
        Frame();
    }

    static GameObject Prefab(string name, string layer, params Type[] components)
    {
        var prefab = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        prefab.transform.SetParent(prefabs.transform, false);
        foreach (var type in components) prefab.Add(type);
        return prefab;
    }

    static void Box(GameObject prefab, bool trigger)
    {
        var box = prefab.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.5f, 0f);
        box.isTrigger = trigger;
    }

    static GameObject Piece(string name, TerrainModifier.PaintType paint)
    {
        var piece = Prefab(name, "piece", typeof(Piece), typeof(TerrainOp));
        piece.GetComponent<Piece>().m_name = "$piece_" + name;
        piece.GetComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_level = true, m_paintType = paint, m_paintRadius = 2f };
        return piece;
    }

    /// A networked thing of this world, made here and owned here, awake at the position.
    public static T Spawn<T>(string name, Vector3 position, params Type[] more) where T : Component
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var made = go.AddComponent<T>();
        foreach (var type in more) go.Add(type);
        go.SetActive(true);
        return made;
    }

    /// A cart at the position, its two wheels half a metre up and 0.8 m to each side.
    public static Vagon Cart(Vector3 position)
    {
        var go = new GameObject("Cart") { layer = LayerMask.NameToLayer("vehicle") };
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        foreach (var side in new[] { -0.8f, 0.8f })
        {
            var wheel = new GameObject("Wheel");
            wheel.transform.SetParent(go.transform, false);
            wheel.transform.localPosition = new Vector3(side, 0.5f, 0f);
            wheel.AddComponent<Rigidbody>();
        }
        var cart = go.AddComponent<Vagon>();
        go.SetActive(true);
        return cart;
    }

    public static void Frame() { MonoBehaviour.Frame(FrameTime); }

    public static void Wait(float seconds)
    {
        for (var t = 0f; t < seconds; t += FrameTime) Frame();
    }

    /// The player runs to x, z; the seconds it took.
    public static float Walk(float x, float z)
    {
        var player = Player.m_localPlayer;
        player.m_moveTarget = new Vector3(x, player.transform.position.y, z);
        var seconds = 0f;
        for (var frames = 0; player.m_moveTarget != null && frames < 100000; frames++, seconds += FrameTime) Frame();
        return seconds;
    }

    /// The player places the hoe's piece of that prefab name where he stands.
    public static bool Build(string name)
    {
        var player = Player.m_localPlayer;
        var piece = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
            .Find(p => p != null && p.name == name)?.GetComponent<Piece>();
        if (piece == null) return false;
        player.PlacePiece(piece, player.transform.position, Quaternion.identity, true);
        Frame();
        return true;
    }

    public static void Type(string line) { Console.TryRunCommand(line); }

    /// The world closes: ZNet and everything of the scene go, what was kept across scenes stays.
    public static void Close()
    {
        foreach (var go in GameObject.all.ToArray())
            if (!go.kept && go.transform.parent == null) Object.Destroy(go);
        Player.m_localPlayer = null;
    }
}

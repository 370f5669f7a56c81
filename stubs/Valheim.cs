// A stand-in for Valheim's own classes, not the game: flat ground with a paint mask, weather, grass, items and
// pieces, creatures, carts, crops and the console, with the members the mod calls and patches. A patched method is
// marked NoInlining, or .NET would inline it past the patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// Flat ground at height 0, and a paint mask of one metre cells: r dirt, g cultivated, b paved.
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    static Heightmap s_map;
    readonly Dictionary<(int, int), Color> m_paint = new Dictionary<(int, int), Color>();

    void Awake() { s_map = this; }
    void OnDestroy() { if (s_map == this) s_map = null; }

    /// <summary>
    /// Returns the one live heightmap for every point, wherever it lies. The game instead picks the
    /// heightmap by the point's position among many terrain chunks, and can give null where none
    /// covers the point.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point) { return s_map; }

    public bool GetWorldHeight(Vector3 point, out float height) { height = 0f; return true; }

    public Color GetPaintMask(Vector3 point)
    {
        return m_paint.TryGetValue((Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.z)), out var c) ? c : new Color();
    }

    public bool IsCleared(Vector3 point) { var c = GetPaintMask(point); return c.r > 0.5f || c.g > 0.5f || c.b > 0.5f; }
    public bool IsCultivated(Vector3 point) { return GetPaintMask(point).g > 0.5f; }

    /// Moves each mask cell within the radius toward the paint by the strength, less toward the edge.
    public void Paint(Vector3 point, TerrainModifier.PaintType type, float radius, float strength)
    {
        var span = (int)Math.Ceiling(radius);
        int cx = Mathf.RoundToInt(point.x), cz = Mathf.RoundToInt(point.z);
        for (var x = cx - span; x <= cx + span; x++)
            for (var z = cz - span; z <= cz + span; z++)
            {
                var d = (float)Math.Sqrt((x - point.x) * (x - point.x) + (z - point.z) * (z - point.z));
                if (d >= radius) continue;
                var t = strength * (1f - d / radius) * (1f - d / radius);
                m_paint.TryGetValue((x, z), out var c);
                float r = type == TerrainModifier.PaintType.Dirt ? 1 : 0, g = type == TerrainModifier.PaintType.Cultivate ? 1 : 0,
                    b = type == TerrainModifier.PaintType.Paved ? 1 : 0;
                m_paint[(x, z)] = new Color(Mathf.Lerp(c.r, r, t), Mathf.Lerp(c.g, g, t), Mathf.Lerp(c.b, b, t), 1f);
            }
    }
}

public class TerrainModifier
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}

/// Paints the ground on waking, then is gone.
public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public bool m_paintCurve;
        public float m_rotation;
        public int m_sides;
        public bool m_halfOffset;
    }

    public Settings m_settings = new Settings();

    void Awake()
    {
        if (m_settings.m_paintCleared && Heightmap.FindHeightmap(transform.position) is Heightmap map)
            map.Paint(transform.position, m_settings.m_paintType, m_settings.m_paintRadius, m_settings.m_paintStrength);
        Destroy(gameObject);
    }
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    /// <summary>
    /// Gives the same set biome for every point. The game works the biome out from the point's
    /// position in the world.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) { return m_biome; }
}

public sealed class EnvSetup
{
    public string m_name = "Clear";
    public bool m_isWet;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public EnvSetup m_currentEnv = new EnvSetup();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
    public int GetDay() { return (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec); }
}

/// Places grass on a grid of 1/8 m where the ground is not cleared, and counts what it placed.
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public int m_resets;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void ResetGrass(Vector3 center, float radius) { m_resets++; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GenerateVegPatch(Vector3 center, float size)
    {
        var placed = 0;
        for (var x = -size / 2f; x < size / 2f; x += 0.125f)
            for (var z = -size / 2f; z < size / 2f; z += 0.125f)
            {
                var point = center + new Vector3(x, 0f, z);
                var hmap = Heightmap.FindHeightmap(point);
                if (hmap != null && !hmap.IsCleared(point)) placed++;
            }
        return placed;
    }
}

public sealed class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public PieceTable m_buildPieces; }
        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }
}

public sealed class SEMan
{
    public Character m_character;
    public SEMan(Character character) { m_character = character; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, bool minZero = true) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { }
}

/// Runs to its move target at its run speed times GetRunSpeedFactor(); stands on whatever is under its feet.
public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    static readonly int s_groundMask = LayerMask.GetMask("terrain", "piece", "static_solid");
    public ZNetView m_nview;
    public SEMan m_seman;
    public float m_runSpeed = 7f;
    public float m_radius = 0.5f;
    public bool m_tamed;
    public bool m_haveRider;
    public bool m_sneaking;
    public Vector3? m_moveTarget;
    protected Vector3 m_currentVel;
    Collider m_lastGroundCollider;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return s_characters; }

    protected virtual void Update()
    {
        m_currentVel = Vector3.zero;
        if (m_moveTarget is Vector3 target)
        {
            var way = target - transform.position;
            way.y = 0f;
            var step = m_runSpeed * GetRunSpeedFactor() * Time.deltaTime;
            if (way.magnitude <= step) { transform.position = target; m_moveTarget = null; }
            else transform.position += way.normalized * step;
            if (Time.deltaTime > 0f) m_currentVel = way.normalized * (step / Time.deltaTime);
        }
        var up = transform.position + Vector3.up * 0.5f;
        m_lastGroundCollider = Physics.Raycast(up, Vector3.down, out var hit, 1f, s_groundMask, QueryTriggerInteraction.Ignore) ? hit.collider : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetRunSpeedFactor() { return 1f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetJogSpeedFactor() { return 1f; }

    public Vector3 GetVelocity() { return m_currentVel; }
    public float GetRadius() { return m_radius; }
    public bool IsTamed() { return m_tamed; }
    public bool HaveRider() { return m_haveRider; }
    public bool IsSneaking() { return m_sneaking; }
    /// <summary>
    /// These five give a fixed false here. The game answers them from the character's health, the
    /// water level and whether it is in an interior.
    /// </summary>
    public bool IsDead() { return false; }
    public bool IsOnGround() { return m_lastGroundCollider != null; }
    public bool InWater() { return false; }
    public bool IsSwimming() { return false; }
    public bool InInterior() { return false; }
    public Collider GetLastGroundCollider() { return m_lastGroundCollider; }
}

/// The player: running drains stamina and standing still brings it back, each through the status effects.
public class Player : Character
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_staminaRegen = 6f;

    protected override void Update()
    {
        base.Update();
        if (m_currentVel.sqrMagnitude > 0f)
        {
            var drain = m_runStaminaDrain * Time.deltaTime;
            m_seman.ModifyRunStaminaDrain(drain, ref drain, true);
            m_stamina = Math.Max(0f, m_stamina - drain);
        }
        else
        {
            var multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina = Math.Min(100f, m_stamina + m_staminaRegen * multiplier * Time.deltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetRunSpeedFactor() { return 1f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetJogSpeedFactor() { return 1f; }

    public bool IsAttached() { return false; }
    public bool IsDebugFlying() { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        Instantiate(piece.gameObject, pos, rot);
        return true;
    }
}

/// A cart: it moves by its body's velocity, its wheels with it, and sets its mass each frame as the game does.
public class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public float m_baseMass = 20f;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        var wheels = new List<Rigidbody>();
        foreach (var child in transform.children) if (child.GetComponent<Rigidbody>() is Rigidbody r) wheels.Add(r);
        m_wheels = wheels.ToArray();
        m_instances.Add(this);
    }

    void OnDestroy() { m_instances.Remove(this); }

    void Update()
    {
        transform.position += m_body.linearVelocity * Time.deltaTime;
        SetMass(m_baseMass);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetMass(float mass) { m_body.mass = mass; }
}

/// A crop: planted when it wakes, grown after its grow time.
public class Plant : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_growTime = 3000f;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_plantTime) == 0L) zdo.Set(ZDOVars.s_plantTime, TimeSpan.FromSeconds(ZNet.instance.GetTimeSeconds()).Ticks + 1);
    }

    public float GetGrowTime() { return m_growTime; }
}

/// The console: a typed line runs its command; `devcommands` turns cheats on.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public sealed class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command; Description = description; Action = action;
            commands[command] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_cheat;
    public readonly List<string> m_lines = new List<string>();

    void Awake()
    {
        m_cheat = false;
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void InitTerminal()
    {
        new ConsoleCommand("devcommands", "toggle cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public bool IsCheatsEnabled() { return m_cheat; }

    public void AddString(string text)
    {
        m_lines.Add(text);
        Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        var args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out var command)) command.Action(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command " + args[0]);
    }
}

public sealed class Localization
{
    public static Localization instance;
    public string m_language = "English";
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string GetSelectedLanguage() { return m_language; }
    void AddWord(string key, string text) { m_words[key] = text; }
    /// <summary>
    /// Translates a text only when the whole text is one "$" key that is known; anything else comes
    /// back as it is. The game replaces each "$" word inside a longer text.
    /// </summary>
    public string Localize(string text) { return text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out var word) ? word : text; }
}

public static class Utils
{
    public static Camera GetMainCamera() { return Camera.main; }

    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

/*
 * Keeps every client on the host's trail settings, turns world points into packed whole-number
 * cells on a flat world or on a planet found by reflection, and measures where things stand so the
 * cells they cross can be sent to the host. Rules answers from the host's own config on the server
 * and from the last received package on a client, and Walkers.Update reads it every sample before
 * doing anything. Each sample, the local player, owned creatures and owned cart wheels pass
 * through Surface.ToGrid into a Tracker per instance id, which fills the pending cell weights.
 * Every four seconds Send hands those to Host.Add on the server or routes them to the host. Grid,
 * Stages, Soils and Roads hold the cell packing and the thresholds and factors the rest reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Trails;

/// <summary>The host's rules, held by every client.</summary>
/// <remarks>
/// The charge has always been decided on the machine of whoever is standing somewhere,
/// so a client without the mod never felt anything and a creature is settled by its
/// owner, never by a server – the host's settings are meaningless until they are also
/// his players' own.
/// </remarks>
internal static class Rules
{
    /// <summary>
    /// Hello goes from a client to the host to ask for the rules; the rules RPC carries them back.
    /// </summary>
    internal const string HelloRpc = "welvotra_trails_hello";
    internal const string RulesRpc = "welvotra_trails_rules";
    /// <summary>
    /// Written first in every rules package; Read turns trails off when it differs, so any change
    /// to the field order in Send and Read needs a new number here.
    /// </summary>
    private const int Version = 5;

    /// <summary>
    /// False until a rules package has been read; while it is false a client's Enabled is false,
    /// whatever the other fields hold.
    /// </summary>
    private static bool received;
    private static bool enabled, tamed, wild, carts, crops, mud;
    private static int runBonus, staminaSaving, roadStep;

    /// <summary>
    /// Throttle for asking the host: the earliest time of the next hello, and how many have been
    /// sent so far (at most six).
    /// </summary>
    private static float nextHello;
    private static int hellos;

    /// <summary>
    /// False while there is no ZNet, so before a session every property reads the client fields.
    /// </summary>
    internal static bool Server => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>
    /// Only Enabled is gated on received; the other properties return whatever a client last
    /// stored, which is harmless while Enabled is false.
    /// </summary>
    internal static bool Enabled => Server ? Plugin.Enabled.Value : received && enabled;
    internal static int RunBonus => Server ? Plugin.RunBonus.Value : runBonus;
    internal static int StaminaSaving => Server ? Plugin.StaminaSaving.Value : staminaSaving;
    internal static int RoadStep => Server ? Plugin.RoadBonus.Value : roadStep;
    internal static bool Tamed => Server ? Plugin.Tamed.Value : tamed;
    internal static bool Wild => Server ? Plugin.Wild.Value : wild;
    internal static bool Carts => Server ? Plugin.Carts.Value : carts;
    internal static bool Crops => Server ? Plugin.CropTrampling.Value : crops;
    internal static bool Mud => Server ? Plugin.Mud.Value : mud;

    internal static bool Received => Server || received;

    /// <summary>
    /// Both handlers are registered on every machine, but only the server answers a hello, replying
    /// to just the asker, and only a client reads a rules package.
    /// </summary>
    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<ZPackage>(HelloRpc, delegate(long sender, ZPackage _)
        {
            if (Server) Send(sender);
        });
        rpc.Register<ZPackage>(RulesRpc, delegate(long _, ZPackage pkg)
        {
            if (!Server) Read(pkg);
        });
    }

    /// <summary>
    /// The cached values are kept, but Enabled reads false until a new package arrives, and the
    /// hello counter starts over so the next session asks again.
    /// </summary>
    internal static void Reset()
    {
        received = false;
        nextHello = 0f;
        hellos = 0;
    }

    /// <summary>
    /// Asks every ten seconds, only once a local player exists, until an answer is read: the first
    /// call sends at once, and the sixth hello also logs that the host is silent, after which
    /// hellos stays at six and no more are sent.
    /// </summary>
    internal static void Update()
    {
        if (Server || received || ZRoutedRpc.instance == null || Player.m_localPlayer == null || Time.time < nextHello || hellos >= 6)
            return;

        nextHello = Time.time + 10f;
        if (++hellos == 6)
            Plugin.Log("the host does not answer: no Trails there, trails are off");
        ZRoutedRpc.instance.InvokeRoutedRPC(HelloRpc, new ZPackage());
    }

    /// <summary>
    /// Pushes the new settings to everyone at once, with target 0, but only when some peer is
    /// connected.
    /// </summary>
    internal static void Changed()
    {
        if (Server && ZRoutedRpc.instance != null && ZNet.instance.GetPeers().Count > 0)
            Send(0L);
    }

    /// <summary>
    /// The write order here is the wire format: version, enabled, run, stamina, tamed, carts, road
    /// step, crops, mud, wild, and Read must read in exactly this order.
    /// </summary>
    private static void Send(long target)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(Version);
        pkg.Write(Plugin.Enabled.Value);
        pkg.Write(Plugin.RunBonus.Value);
        pkg.Write(Plugin.StaminaSaving.Value);
        pkg.Write(Plugin.Tamed.Value);
        pkg.Write(Plugin.Carts.Value);
        pkg.Write(Plugin.RoadBonus.Value);
        pkg.Write(Plugin.CropTrampling.Value);
        pkg.Write(Plugin.Mud.Value);
        pkg.Write(Plugin.Wild.Value);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, RulesRpc, pkg);
    }

    /// <summary>
    /// Values are clamped on arrival: run and stamina to 0..100, the road step to 0..50, so a host
    /// setting of 150 arrives as 100.
    /// </summary>
    private static void Read(ZPackage pkg)
    {
        try
        {
            if (pkg.ReadInt() != Version)
            {
                Plugin.Warn("the host's Trails is of another version: trails are off here");
                // Marking it received stops Update from asking again; trails stay off for the rest
                // of the session.
                received = true; enabled = false;
                return;
            }
            enabled = pkg.ReadBool();
            runBonus = Mathf.Clamp(pkg.ReadInt(), 0, 100);
            staminaSaving = Mathf.Clamp(pkg.ReadInt(), 0, 100);
            tamed = pkg.ReadBool();
            carts = pkg.ReadBool();
            roadStep = Mathf.Clamp(pkg.ReadInt(), 0, 50);
            crops = pkg.ReadBool();
            mud = pkg.ReadBool();
            wild = pkg.ReadBool();
            // Only the first package is logged; later ones sent by Changed are applied silently.
            if (!received)
                Plugin.Log($"host rules: trails {(enabled ? "on" : "off")}, run +{runBonus}% (+{roadStep}% a road step), stamina -{staminaSaving}%, tamed {tamed}, wild {wild}, carts {carts}, crops {crops}, mud {mud}");
            received = true;
        }
        catch (Exception e) { Plugin.Warn("host rules: " + e.Message); }
    }
}

/// <summary>Whether trails are drawn on a planet's sphere or on the flat world.</summary>
internal static class Surface
{
    /// <summary>
    /// -1 until first read; NameToLayer returns -1 when no such layer exists, in which case the
    /// lookup is repeated on every read.
    /// </summary>
    private static int terrainLayer = -1;

    internal static int TerrainLayer
    {
        get
        {
            if (terrainLayer < 0)
                terrainLayer = LayerMask.NameToLayer("terrain");
            return terrainLayer;
        }
    }

    /// <summary>
    /// Members of the planet API, found once by Look; active is null whenever the planet path
    /// cannot be used, which makes Sphere false.
    /// </summary>
    private static bool looked;
    private static System.Reflection.PropertyInfo active;
    private static System.Reflection.PropertyInfo radius;
    private static Func<Vector3, bool> onSurface;
    private static Func<Vector3, bool> groundReady;
    private static System.Reflection.MethodInfo groundPoint;
    private static Func<Vector3, Heightmap.Biome> planetBiome;

    /// <summary>
    /// looked is set before anything else, so a failure is not retried. Assemblies are scanned at
    /// the first Sphere read, so a planet assembly loaded later is not seen. ApiVersion must be at
    /// least 2; Active, Radius, OnSurface and GroundPoint are required, while GroundReady and Biome
    /// are optional.
    /// </summary>
    private static void Look()
    {
        if (looked) return;
        looked = true;
        try
        {
            Type api = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("PlanetPrototype.PlanetApi", false)).FirstOrDefault(t => t != null);
            if (api == null) return;
            const System.Reflection.BindingFlags bf = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public;
            System.Reflection.PropertyInfo version = api.GetProperty("ApiVersion", bf);
            if (version == null || (int)version.GetValue(null) < 2)
            { Plugin.Warn("PlanetApi is older than v2: trails use the flat grid"); return; }

            active = api.GetProperty("Active", bf);
            radius = api.GetProperty("Radius", bf);
            onSurface = Bind(api.GetMethod("OnSurface", bf, null, new[] { typeof(Vector3) }, null));
            groundReady = Bind(api.GetMethod("GroundReady", bf, null, new[] { typeof(Vector3) }, null));
            groundPoint = api.GetMethod("GroundPoint", bf);
            System.Reflection.MethodInfo biome = api.GetMethod("Biome", bf, null, new[] { typeof(Vector3) }, null);
            // The return type is checked first because CreateDelegate throws on a mismatched
            // signature.
            if (biome != null && biome.ReturnType == typeof(Heightmap.Biome))
                planetBiome = (Func<Vector3, Heightmap.Biome>)Delegate.CreateDelegate(typeof(Func<Vector3, Heightmap.Biome>), biome);

            if (active == null || radius == null || onSurface == null || groundPoint == null)
            { active = null; Plugin.Warn("PlanetApi lacks what trails need: flat grid"); return; }
            Plugin.Log("PlanetApi found: trails follow the planet's surface");
        }
        catch (Exception e) { Plugin.Warn("PlanetApi: " + e.Message); active = null; }
    }

    /// <summary>
    /// A signature that does not match throws here, which Look's catch turns into the flat grid.
    /// </summary>
    private static Func<Vector3, bool> Bind(System.Reflection.MethodInfo m)
        => m == null ? null : (Func<Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, bool>), m);

    /// <summary>
    /// Per-frame cache of Sphere, so the reflected Active is read at most once a frame.
    /// </summary>
    private static int sphereFrame = -1;
    private static bool sphere;

    /// <summary>Whether the world is a planet, looked up once a frame: every player, and every tamed or wild creature, asks.</summary>
    internal static bool Sphere
    {
        get
        {
            int frame = Time.frameCount;
            if (frame == sphereFrame)
                return sphere;
            Look();
            // A throwing Active property counts as a flat world for this frame.
            try { sphere = active != null && (bool)active.GetValue(null); }
            catch { sphere = false; }
            sphereFrame = frame;
            return sphere;
        }
    }

    private static float Radius
    {
        // 0 on any failure, which ToGrid treats as no cell at all.
        get { try { return (float)radius.GetValue(null); } catch { return 0f; } }
    }

    /// <summary>A world point as a grid cell; false if it is not something trails are drawn on.</summary>
    internal static bool ToGrid(Vector3 world, out double x, out double y, out double z)
    {
        x = y = z = 0;
        if (Sphere)
        {
            // Every point is pushed onto the sphere of the planet's radius, so height above the
            // ground does not change the cell: with r = 1000, a point at (0, 1005, 0) becomes (0,
            // 1000, 0).
            float r = Radius;
            // Points within one unit of the centre are refused, since their direction is
            // meaningless.
            if (r <= 0f || world.sqrMagnitude < 1f) return false;
            if (!onSurface(world)) return false;
            Vector3 flat = world.normalized * r;
            x = flat.x; y = flat.y; z = flat.z;
            return true;
        }
        // On the flat world y is never part of a cell; points above 3000 are refused.
        if (world.y > 3000f) return false;
        x = world.x; z = world.z;
        return true;
    }

    internal static bool Flat => !Sphere;

    /// <summary>A cell's solid ground under it; false if there is none.</summary>
    internal static bool Ground(long cell, out Vector3 point)
    {
        // On a planet the cell's own coordinates are a point on the sphere, handed to the planet
        // API.
        Grid.Unpack(cell, out int x, out int y, out int z);
        if (Sphere)
        {
            Vector3 here = new Vector3(x, y, z);
            point = here;
            if (groundReady != null && !groundReady(here)) return false;
            try
            {
                // GroundPoint fills its second argument with the ground point; the third is not
                // read.
                object[] args = { here, null, null };
                if (!(bool)groundPoint.Invoke(null, args)) return false;
                point = (Vector3)args[1];
                return true;
            }
            catch { return false; }
        }

        // On the flat world the height comes from the heightmap under the cell's x and z.
        point = new Vector3(x, 0f, z);
        Heightmap hm = Heightmap.FindHeightmap(point);
        if (hm == null || !hm.GetWorldHeight(point, out float h)) return false;
        point.y = h;
        return true;
    }

    /// <summary>A region's centre, the near one standing on the same ball as the player it hears.</summary>
    internal static Vector3 RegionPoint(long region, Vector3 near)
    {
        // On a planet the centre keeps only its direction and is scaled to the listener's distance
        // from the centre, at least 1: with near at 1000 units out, the point lies 1000 units out
        // along the region's direction. A centre within one unit of the origin falls back to near.
        bool planet = Sphere;
        Grid.Centre(region, out double x, out double y, out double z, !planet);
        if (planet)
        {
            Vector3 v = new Vector3((float)x, (float)y, (float)z);
            return v.sqrMagnitude < 1f ? near : v.normalized * Mathf.Max(near.magnitude, 1f);
        }
        // On the flat world the centre takes the listener's height.
        return new Vector3((float)x, near.y, (float)z);
    }

    /// <summary>The biome at a world point; on a planet that is the planet's own biome map, not the base world's.</summary>
    internal static Heightmap.Biome Biome(Vector3 world)
    {
        // A missing or throwing planet biome falls back to the base world; with no world generator
        // it is None.
        if (Sphere && planetBiome != null)
            try { return planetBiome(world); } catch { }
        return WorldGenerator.instance == null ? Heightmap.Biome.None : WorldGenerator.instance.GetBiome(world);
    }

    /// <summary>
    /// Mountain and DeepNorth are snow, Plains and AshLands sand, and every other biome, None
    /// included, earth.
    /// </summary>
    internal static Soil SoilOf(Heightmap.Biome b)
        => b == Heightmap.Biome.Mountain || b == Heightmap.Biome.DeepNorth ? Soil.Snow
         : b == Heightmap.Biome.Plains || b == Heightmap.Biome.AshLands ? Soil.Sand
         : Soil.Earth;

    /// <summary>
    /// Only a living character standing on a collider in the terrain layer counts: buildings, water
    /// and interiors leave no trail.
    /// </summary>
    internal static bool OnTerrain(Character c)
    {
        if (c == null || c.IsDead() || !c.IsOnGround() || c.InWater() || c.IsSwimming() || c.InInterior()) return false;
        Collider ground = c.GetLastGroundCollider();
        return ground != null && ground.gameObject.layer == TerrainLayer;
    }
}

/// <summary>Walking leaves a trail: measures feet on the ground, sends what was walked over.</summary>
internal static class Walkers
{
    /// <summary>
    /// LocalWear is the raw wear under the local player and LocalTrail its 0..1 speed share; both
    /// are recomputed each sample and stay 0 while the player is off terrain.
    /// </summary>
    internal static float LocalTrail;
    internal static float LocalWear;

    /// <summary>How wet the player is, 0 not at all - from the weather he stands in, not what has reached him yet.</summary>
    internal static float Wet;
    /// <summary>
    /// Road grade and mud under the local player, reset each sample.
    /// </summary>
    internal static byte LocalRoad;
    internal static bool LocalMuddy;

    /// <summary>
    /// Running totals of cells sent and crops trampled; Clear does not reset them.
    /// </summary>
    internal static int Sent;
    internal static int Trampled;

    /// <summary>
    /// Positions are sampled five times a second and the gathered cells are sent every four
    /// seconds, at most 3000 per message.
    /// </summary>
    private const float SampleEvery = 0.2f;
    private const float SendEvery = 4f;
    private const int MaxPerMessage = 3000;
    /// <summary>
    /// Seconds of wet weather to become fully wet, and of dry weather to dry out again.
    /// </summary>
    private const float WetIn = 300f;
    private const float DryIn = 900f;

    /// <summary>
    /// One Tracker per instance id; seen marks the ids walked this sample, so trackers whose owners
    /// left terrain are dropped. pending maps a cell key to weight waiting to be sent.
    /// </summary>
    private static readonly Dictionary<int, Tracker> trackers = new Dictionary<int, Tracker>();
    private static readonly HashSet<int> seen = new HashSet<int>();
    private static readonly List<int> lost = new List<int>();
    private static readonly Dictionary<long, float> pending = new Dictionary<long, float>();

    /// <summary>
    /// Rebuilt every sample, keyed by instance id: a ridden creature's speed multiplier and a
    /// cart's pull multiplier.
    /// </summary>
    internal static readonly Dictionary<int, float> MountFactor = new Dictionary<int, float>();
    internal static readonly Dictionary<int, float> CartFactor = new Dictionary<int, float>();
    /// <summary>
    /// Plants already trampled near the player, with their positions; one is forgotten once the
    /// player is more than 1.5 m away, so stepping back onto it tramples it again.
    /// </summary>
    private static readonly Dictionary<ZDOID, Vector3> crops = new Dictionary<ZDOID, Vector3>();

    /// <summary>
    /// Overlap buffer: colliders beyond sixteen in one check are not looked at.
    /// </summary>
    private static readonly Collider[] near = new Collider[16];
    private static readonly List<ZDOID> left = new List<ZDOID>();
    private static readonly int TrampleHash = "welvotra_trails_trample".GetStableHashCode();
    private static readonly int TrampleDayHash = "welvotra_trails_trample_day".GetStableHashCode();

    /// <summary>
    /// Last world point walked; it travels with each batch as the place the steps were measured.
    /// </summary>
    private static Vector3 anchor;
    private static float nextSample, nextSend, lastSample;
    private static int terrainMask;

    internal static void Clear()
    {
        trackers.Clear();
        pending.Clear();
        MountFactor.Clear();
        CartFactor.Clear();
        crops.Clear();
        LocalTrail = LocalWear = 0f;
        LocalRoad = 0;
        LocalMuddy = false;
    }

    /// <summary>
    /// dt is clamped to two seconds, so a long hitch moves Wet by at most 2/300 in one sample.
    /// </summary>
    internal static void Update()
    {
        if (Time.time < nextSample) return;
        float dt = Mathf.Clamp(Time.time - lastSample, 0f, 2f);
        lastSample = Time.time;
        nextSample = Time.time + SampleEvery;

        LocalTrail = 0f;
        LocalWear = 0f;
        LocalRoad = 0;
        LocalMuddy = false;
        // Cleared every sample so a factor never outlives the ride or the road that gave it.
        MountFactor.Clear();
        CartFactor.Clear();

        if (!Rules.Enabled || ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            // Trackers and pending steps are dropped once trails go off, and only once, since
            // trackers is then empty.
            if (trackers.Count > 0) Clear();
            return;
        }

        bool flat = Surface.Flat;
        seen.Clear();

        // The weather is global: it does not wait for a patch of ground to measure it.
        Player lp = Player.m_localPlayer;
        if (lp != null)
        {
            bool wet = EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() is { m_isWet: true };
            // Sixty seconds of rain add 60/300 = 0.2; drying takes three times as long.
            Wet = Mathf.Clamp01(Wet + (wet ? dt / WetIn : -dt / DryIn));
        }

        if (lp != null && !lp.IsAttached() && !lp.IsDebugFlying() && Surface.OnTerrain(lp))
        {
            Vector3 foot = lp.transform.position;
            // A player brushes at most 0.4 units, whatever his radius.
            Walk(lp.GetInstanceID(), foot, Mathf.Min(lp.GetRadius(), 0.4f), 1f, flat);

            LocalWear = TrailRegion.Sample(foot, out LocalRoad);
            LocalTrail = Stages.Speed(LocalWear);
            // Mud needs the mud rule, no road, wear of at least 14 and earth soil; Wet is not
            // consulted here.
            LocalMuddy = Rules.Mud && LocalRoad == 0 && LocalWear >= Stages.ThinFull && Soils.Muddy(Surface.SoilOf(Surface.Biome(foot)));
            if (Rules.Crops && !lp.IsSneaking())
                Crops(foot);
        }

        foreach (Character c in Character.GetAllCharacters())
        {
            // Only creatures this machine owns are measured, so each is counted once across all
            // clients.
            if (c == null || c is Player || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
            bool tamed = c.IsTamed();
            // A tamed creature still gets its mount factor when tamed trails are off; a wild one
            // is skipped entirely unless wild trails are on.
            if (!tamed && !Rules.Wild) continue;
            if (!Surface.OnTerrain(c)) continue;

            Vector3 hoof = c.transform.position;
            if (c.HaveRider())
            {
                float run = TrailRegion.Sample(hoof, out byte road);
                // On a road the whole run bonus plus one road step per grade applies: bonus 20,
                // gravel, step 10 gives 30, so 1.3. Off road the bonus scales with wear: wear 36.5
                // gives (36.5-16)/29 ≈ 0.71, so 14.1 and 1.141.
                float bonus = road != 0
                    ? Rules.RunBonus + Roads.ExtraSpeed(road, Rules.RoadStep)
                    : Rules.RunBonus * Stages.Speed(run);
                if (bonus > 0f) MountFactor[c.GetInstanceID()] = 1f + bonus / 100f;
            }

            if (tamed ? !Rules.Tamed : !Rules.Wild) continue;
            // Creatures slower than 0.5 m/s leave no trail; the brush is 0.8 of their radius, kept
            // within 0.3..1.6.
            if (c.GetVelocity().sqrMagnitude < 0.25f) continue;
            Walk(c.GetInstanceID(), hoof, Mathf.Clamp(c.GetRadius() * 0.8f, 0.3f, 1.6f), 1f, flat);
        }

        if (Rules.Carts)
        {
            if (terrainMask == 0)
                terrainMask = LayerMask.GetMask("terrain");
            foreach (Vagon cart in Vagon.m_instances)
            {
                if (cart == null || cart.m_nview == null || !cart.m_nview.IsValid() || !cart.m_nview.IsOwner()
                    || cart.m_body == null || cart.m_wheels == null) continue;
                bool moving = cart.m_body.linearVelocity.sqrMagnitude >= 0.25f;
                float easeSum = 0f;
                int easeWheels = 0;
                foreach (Rigidbody wheel in cart.m_wheels)
                {
                    if (wheel == null) continue;
                    Vector3 axle = wheel.position;
                    Vector3 normal = Surface.Sphere ? axle.normalized : Vector3.up;
                    // Casts from 0.3 above the axle down along the surface normal, which on a
                    // planet is the direction from the centre, and only terrain counts.
                    if (!Physics.Raycast(axle + normal * 0.3f, -normal, out RaycastHit hit, 1.5f, terrainMask, QueryTriggerInteraction.Ignore))
                        continue;
                    float wear = TrailRegion.Sample(hit.point, out byte cartRoad);
                    // A wheel on bare ground eases the cart only once the wear reaches the second
                    // paint step.
                    easeSum += Roads.CartEase(cartRoad, wear >= Stages.PaintSteps[1]);
                    easeWheels++;
                    if (moving)
                        Walk(wheel.GetInstanceID(), hit.point, 0.2f, 1f, flat);
                }
                // Ease is averaged over the wheels that found terrain: both on stone give 1 - 0.3
                // = 0.7; one on stone and one on plain ground give 1 - 0.15 = 0.85. Wheels wear
                // the ground only while the cart moves.
                if (easeWheels > 0 && easeSum > 0f)
                    CartFactor[cart.GetInstanceID()] = 1f - easeSum / easeWheels;
            }
        }

        lost.Clear();
        foreach (int id in trackers.Keys)
            if (!seen.Contains(id)) lost.Add(id);
        foreach (int id in lost)
            trackers.Remove(id);

        if (pending.Count > 0 && Time.time >= nextSend)
            Send();
    }

    /// <summary>
    /// A point inside a pen or off the grid is not marked seen, so its tracker is dropped at the
    /// end of the sample and starts fresh next time.
    /// </summary>
    private static void Walk(int id, Vector3 world, float radius, float weight, bool flat)
    {
        if (Pens.Inside(world)) return;
        if (!Surface.ToGrid(world, out double x, out double y, out double z)) return;

        seen.Add(id);
        if (!trackers.TryGetValue(id, out Tracker tracker))
            trackers[id] = tracker = new Tracker();
        tracker.MoveTo(x, y, z, radius, flat, weight, pending);
        anchor = world;
    }

    /// <summary>Whatever is growing where the player just stood is trampled, once, slowly.</summary>
    private static void Crops(Vector3 pos)
    {
        // Plants more than 1.5 m away are forgotten first, before anything new is trampled.
        left.Clear();
        foreach (KeyValuePair<ZDOID, Vector3> kv in crops)
            if ((kv.Value - pos).sqrMagnitude > 2.25f) left.Add(kv.Key);
        foreach (ZDOID k in left) crops.Remove(k);

        Heightmap hm = Heightmap.FindHeightmap(pos);
        // Only cultivated ground is checked for plants.
        if (hm == null || !hm.IsCultivated(pos)) return;

        int found = Physics.OverlapSphereNonAlloc(pos, 0.5f, near, -1, QueryTriggerInteraction.Collide);
        for (int i = 0; i < found; i++)
        {
            Plant plant = near[i] != null ? near[i].GetComponentInParent<Plant>() : null;
            if (plant == null || plant.m_nview == null || !plant.m_nview.IsValid()) continue;
            ZDOID id = plant.m_nview.GetZDO().m_uid;
            if (crops.ContainsKey(id)) continue;
            crops[id] = plant.transform.position;
            Trample(plant);
        }
    }

    private static void Trample(Plant plant)
    {
        ZNetView nview = plant.m_nview;
        // Ownership is claimed first so the ZDO writes below are this machine's.
        if (!nview.IsOwner()) nview.ClaimOwnership();
        ZDO zdo = nview.GetZDO();
        int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        // The count starts over each game day: five tramplings on one day destroy the plant.
        int count = zdo.GetInt(TrampleDayHash, -1) == day ? zdo.GetInt(TrampleHash, 0) + 1 : 1;
        zdo.Set(TrampleDayHash, day);
        zdo.Set(TrampleHash, count);
        Trampled++;

        if (count >= 5)
        {
            Plugin.Debug("crop " + plant.name + " trampled to death");
            plant.m_nview.Destroy();
            return;
        }
        // Otherwise the plant time moves later by a tenth of the grow time, which delays ripening:
        // a grow time of 4000 s moves it by 400 s. A plant with no recorded time is left alone.
        long start = zdo.GetLong(ZDOVars.s_plantTime, 0L);
        if (start == 0L) return;
        zdo.Set(ZDOVars.s_plantTime, start + TimeSpan.FromSeconds(plant.GetGrowTime() * 0.1f).Ticks);
    }

    private static readonly List<KeyValuePair<long, float>> batch = new List<KeyValuePair<long, float>>();

    private static void Send()
    {
        // The timer restarts on every send, so steps gather for four seconds between batches.
        nextSend = Time.time + SendEvery;

        // The host has no one above him: his walking counts where it is measured.
        if (Rules.Server)
        {
            // The whole pending set goes to Host.Add through a reused list, with no cap.
            batch.Clear();
            batch.AddRange(pending);
            Host.Add(anchor, batch);
            Sent += pending.Count;
            pending.Clear();
            return;
        }

        ZPackage pkg = new ZPackage();
        // The package is the anchor, a count, then that many key and weight pairs. pending is
        // cleared afterwards, so steps beyond 3000 are not carried over.
        int total = Mathf.Min(pending.Count, MaxPerMessage);
        pkg.Write(anchor);
        pkg.Write(total);
        int written = 0;
        foreach (KeyValuePair<long, float> step in pending)
        {
            if (written++ >= total) break;
            pkg.Write(step.Key);
            pkg.Write(step.Value);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC("welvotra_trails_steps", pkg);
        Sent += total;
        pending.Clear();
    }
}

/// <summary>Whole-number cells in 3D, packed into one key and grouped in regions.</summary>
internal static class Grid
{
    /// <summary>
    /// Each axis keeps 21 bits, so a coordinate runs from -1048576 to 1048575; regions are 32 cells
    /// on a side.
    /// </summary>
    internal const int RegionSize = 32;
    private const int Bits = 21;
    private const int Mask = (1 << Bits) - 1;

    /// <summary>
    /// x takes the top bits, y the middle and z the low bits; z goes through uint so a negative
    /// value is not sign-extended over x and y.
    /// </summary>
    internal static long Key(int x, int y, int z)
        => ((long)(x & Mask) << (Bits * 2)) | ((long)(y & Mask) << Bits) | (uint)(z & Mask);

    internal static void Unpack(long key, out int x, out int y, out int z)
    {
        x = Signed((int)(key >> (Bits * 2)) & Mask);
        y = Signed((int)(key >> Bits) & Mask);
        z = Signed((int)key & Mask);
    }

    /// <summary>
    /// Shifts the 21-bit field up to the sign bit and back: -5 stored as 2097147 returns as -5.
    /// </summary>
    private static int Signed(int v) => (v << (32 - Bits)) >> (32 - Bits);

    /// <summary>
    /// Rounds down for negatives: -1 / 32 gives -1, -33 gives -2, and 31 gives 0.
    /// </summary>
    private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

    internal static long RegionOf(long cell)
    {
        Unpack(cell, out int x, out int y, out int z);
        return Key(FloorDiv(x, RegionSize), FloorDiv(y, RegionSize), FloorDiv(z, RegionSize));
    }

    /// <summary>
    /// Five bits per axis, 15 in all; masking works for negatives too: x = -1 gives local 31 in
    /// region -1, and FromLocal gives back -32 + 31 = -1.
    /// </summary>
    internal static ushort Local(long cell)
    {
        Unpack(cell, out int x, out int y, out int z);
        return (ushort)(((x & (RegionSize - 1)) << 10) | ((y & (RegionSize - 1)) << 5) | (z & (RegionSize - 1)));
    }

    internal static long FromLocal(long region, ushort local)
    {
        Unpack(region, out int rx, out int ry, out int rz);
        return Key(rx * RegionSize + ((local >> 10) & (RegionSize - 1)),
                   ry * RegionSize + ((local >> 5) & (RegionSize - 1)),
                   rz * RegionSize + (local & (RegionSize - 1)));
    }

    internal static void Centre(long region, out double x, out double y, out double z, bool flat)
    {
        Unpack(region, out int rx, out int ry, out int rz);
        // Half a region is added for the centre; on a flat world y is always 0.
        x = rx * RegionSize + RegionSize / 2;
        y = flat ? 0 : ry * RegionSize + RegionSize / 2;
        z = rz * RegionSize + RegionSize / 2;
    }

    internal static double Distance(long cell, double px, double py, double pz)
    {
        Unpack(cell, out int x, out int y, out int z);
        double dx = x - px, dy = y - py, dz = z - pz;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Cells a radius brushes, each with the weight it counts as (1 at the centre, 0 at the edge).</summary>
    internal static void Brush(double px, double py, double pz, double radius, bool flat, List<KeyValuePair<long, float>> into)
    {
        into.Clear();
        // Reach is the radius plus 0.9, and the weight falls as 1 - (d/r)^2: radius 0.4 gives r =
        // 1.3 and span 2, and a cell one unit away weighs 1 - 0.77^2 ≈ 0.41. A flat brush only
        // visits y = 0.
        double r = radius + 0.9;
        int span = (int)Math.Ceiling(r);
        int cx = (int)Math.Round(px), cy = flat ? 0 : (int)Math.Round(py), cz = (int)Math.Round(pz);
        int dyMin = flat ? 0 : -span, dyMax = flat ? 0 : span;
        for (int x = cx - span; x <= cx + span; x++)
        for (int y = cy + dyMin; y <= cy + dyMax; y++)
        for (int z = cz - span; z <= cz + span; z++)
        {
            double dx = x - px, dy = flat ? 0 : y - py, dz = z - pz;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d >= r) continue;
            double t = d / r;
            into.Add(new KeyValuePair<long, float>(Key(x, y, z), (float)(1 - t * t)));
        }
    }
}

/// <summary>What walking long enough does, and how far that is.</summary>
internal static class Stages
{
    internal const float Cap = 250f;
    internal const float ThinStart = 4f;
    internal const float ThinFull = 14f;
    internal const int MaxPaint = 4;

    /// <summary>
    /// 0 below wear 16, rising to 1 at wear 45: wear 30.5 gives 0.5.
    /// </summary>
    internal static float Speed(float wear) => Clamp01((wear - PaintSteps[1]) / (PaintSteps[3] - PaintSteps[1]));

    /// <summary>How far new grass and berries are thinned along a trail: small at first, three quarters once the ground is bare.</summary>
    internal static float Thin(float wear) => Clamp01((wear - ThinStart) / (ThinFull - ThinStart)) * 0.75f;

    internal static readonly float[] PaintSteps = { 8f, 16f, 28f, 45f };

    /// <summary>
    /// Counts the thresholds reached: wear 20 passes 8 and 16, so stage 2.
    /// </summary>
    private static int StageOf(float wear)
    {
        int s = 0;
        while (s < PaintSteps.Length && wear >= PaintSteps[s]) s++;
        return s;
    }

    /// <summary>Paint follows wear in both ways: harden as it is worn, fade as it grows over.</summary>
    internal static int Paint(float wear, int current)
    {
        // Raises at once but lowers only once 1.25 times the wear drops below a step: at stage 2,
        // wear 14 gives 17.5 and holds, while wear 12 gives 15 and falls to stage 1.
        int up = StageOf(wear);
        if (up > current) return up;

        int down = StageOf(wear * 1.25f);
        return down < current ? down : current;
    }

    /// <summary>The same, held at a soil's highest stage; a road keeps the paint it has.</summary>
    internal static int Paint(float wear, int current, int max, bool road)
    {
        if (road) return current;
        int next = Paint(wear, current);
        return next > max ? max : next;
    }

    /// <summary>
    /// The fraction of the remaining range covered: 1 to 3 gives 2/3, and 2 to 1 gives 1/2. Going
    /// down needs from above zero, so there is no division by zero.
    /// </summary>
    internal static float PaintStrength(int from, int to)
    {
        if (to > from) return (to - from) / (float)(MaxPaint - from);
        if (to < from) return (from - to) / (float)from;
        return 0f;
    }

    internal static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}

/// <summary>What each terrain wears and grows out of.</summary>
internal static class Soils
{
    /// <summary>Snow only ever paints stages one and two, whatever is walked over it.</summary>
    internal static int MaxPaint(Soil soil) => soil == Soil.Snow ? 2 : Stages.MaxPaint;

    /// <summary>What a soil multiplies the half-life by: three on sand, a half on snow, a quarter while it snows.</summary>
    internal static double HalfLifeFactor(Soil soil, bool snowing)
        => soil == Soil.Sand ? 3.0
         : soil == Soil.Snow ? (snowing ? 0.25 : 0.5)
         : 1.0;

    /// <summary>Where a bare trail gathers mud after rain: only on earth, never on sand or snow.</summary>
    internal static bool Muddy(Soil soil) => soil == Soil.Earth;
}

/// <summary>Built roads, gravel and stone: faster to travel and easier on carts.</summary>
internal static class Roads
{
    /// <summary>
    /// Road grades; ExtraSpeed multiplies the step by the grade, so stone gives twice the step.
    /// </summary>
    internal const byte None = 0;
    internal const byte Gravel = 1;
    internal const byte Stone = 2;

    /// <summary>The added run, in percent: one road step for each grade of road.</summary>
    internal static int ExtraSpeed(byte road, int step)
        => road * step;

    /// <summary>How fast a road of each grade regenerates; none off the road.</summary>
    internal static float Regen(byte road)
        => road == Stone ? 0.5f : road == Gravel ? 0.25f : 0f;

    /// <summary>How much easier a cart's wheels turn, 0 none: a road how firm it is, a rut by its depth.</summary>
    internal static float CartEase(byte road, bool rut)
        => road == Stone ? 0.3f : road == Gravel ? 0.25f : rut ? 0.15f : 0f;

}

/// <summary>What a region's ground is, as far as trails go: Surface.SoilOf gives it from the biome.</summary>
internal enum Soil { Earth, Sand, Snow }

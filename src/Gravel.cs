/*
 * Builds and draws a pebble mesh for each loaded trail region near the camera, from that region's
 * gravel cells. Update drops patches whose region has unloaded, rebuilds at most two patches a
 * frame when the region's Version changes or the remake time passes, and draws each finished mesh
 * in world space. Make collects vertices into the shared static lists, Pebble appends one
 * octahedron at a time, and Next feeds both with a per-cell seeded sequence. The material is
 * looked up once it exists, and nothing is drawn until then.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Trails
{
  /// <summary>
  /// The stones laid as gravel: ten pebbles scattered through each gravel cell, each with its own size, squash and
  /// spin. One mesh per region near the camera, drawn with the stone item's material and with no collider at all:
  /// pebbles are ground, not hazards. Only where gravel_pebbles is on.
  /// </summary>
  internal static class Gravel
  {
    const float Reach = 40f, RemakeEvery = 30f;
    const int PerCell = 10;
    /// <summary>
    /// One patch per region key; entries are removed when their region leaves TrailRegion.Loaded,
    /// and their meshes are destroyed with them.
    /// </summary>
    static readonly Dictionary<long, Patch> patches = new Dictionary<long, Patch>();
    static readonly List<long> gone = new List<long>();
    static Material material;
    static int layer = -1;
    static bool looked;
    /// <summary>
    /// Scratch buffers shared by every Make call and cleared at its start, so only one mesh is
    /// built at a time.
    /// </summary>
    static readonly List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
    static readonly List<Vector2> uvs = new List<Vector2>();
    static readonly List<int> triangles = new List<int>();

    internal static void Clear()
    {
      foreach (var p in patches.Values) if (p.Mesh != null) Object.Destroy(p.Mesh);
      patches.Clear();
    }

    internal static void Update()
    {
      var cam = Utils.GetMainCamera();
      if (!Plugin.GravelPebbles.Value || cam == null || TrailRegion.Loaded.Count == 0)
      {
        if (patches.Count > 0) Clear();
        return;
      }
      if (!looked) Look();
      if (material == null) return;
      var at = cam.transform.position;
      var now = Time.time;
      var made = 0;
      gone.Clear();
      foreach (var k in patches.Keys)
        if (!TrailRegion.Loaded.ContainsKey(k)) gone.Add(k);
      foreach (var k in gone)
      {
        if (patches[k].Mesh != null) Object.Destroy(patches[k].Mesh);
        patches.Remove(k);
      }
      foreach (var kv in TrailRegion.Loaded)
      {
        var region = kv.Value;
        // Regions farther than 72 m from the camera are neither built nor drawn, but keep any
        // patch they already have.
        if (region == null || (region.transform.position - at).sqrMagnitude > 72f * 72f) continue;
        // A new patch has RemakeAt zero, so it is built at its first chance within the
        // two-per-frame limit.
        if (!patches.TryGetValue(kv.Key, out var patch)) patches[kv.Key] = patch = new Patch { Version = -1 };
        if ((patch.Version != region.Version || now >= patch.RemakeAt) && made < 2)
        {
          Make(kv.Key, region, patch, now);
          ++made;
        }
        // The cut-off is measured from the average of the gravel points, not from the region's
        // transform.
        if (patch.Mesh == null || (patch.Centre - at).sqrMagnitude > 64f * 64f) continue;
        // Vertices are already in world space, hence the identity matrix; the pebbles receive
        // shadows but cast none.
        Graphics.DrawMesh(patch.Mesh, Matrix4x4.identity, material, layer, null, 0, null, false, true);
      }
    }

    // The stone material is the Stone item's own; while it has not loaded yet, the next frame tries again.
    private static void Look()
    {
      looked = true;
      layer = LayerMask.NameToLayer("terrain");
      if (layer < 0) layer = 0;
      var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Stone") : null;
      var stone = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
      if (stone != null && stone.sharedMaterial != null) material = stone.sharedMaterial;
      // Clearing looked makes Update call Look again on the next frame.
      if (material == null) { looked = false; Plugin.Debug("gravel: no stone material yet"); }
    }

    private static void Make(long key, TrailRegion region, Patch patch, float now)
    {
      patch.Version = region.Version;
      patch.RemakeAt = now + RemakeEvery;
      vertices.Clear(); normals.Clear(); uvs.Clear(); triangles.Clear();
      var sphere = Surface.Sphere;
      var pending = false;
      var centre = Vector3.zero;
      var cells = 0;
      // Gravel cells only; a cell whose ground is not there yet makes the patch try again soon.
      foreach (var kv in region.Data.Cells)
      {
        // Road value 1 is the only kind scattered with pebbles.
        if (kv.Value.Road != 1) continue;
        var p = Grid.FromLocal(key, kv.Key);
        if (!Surface.Ground(p, out var at)) { pending = true; continue; }
        var up = sphere ? at.normalized : Vector3.up;
        // Settle the scatter on the real ground under the survey point.
        if (Physics.Raycast(at + up * 1.5f, -up, out var about, 3f, 1 << layer, QueryTriggerInteraction.Ignore))
        { at = about.point; up = about.normal; }
        // Any axis not close to up serves as the base; forward is swapped for right when up lies
        // nearly along z, so the cross product never collapses to zero.
        var tangent = Vector3.Cross(up, Mathf.Abs(up.z) < 0.9f ? Vector3.forward : Vector3.right).normalized;
        var bitangent = Vector3.Cross(tangent, up);
        // Seeded from the cell's position, so each remake scatters the same pebbles in the same
        // places.
        uint rng = (uint)(p.GetHashCode() * -1640531535) + (uint)(p >> 32);
        for (var i = 0; i < PerCell; ++i)
        {
          var dx = Next(ref rng) - 0.5f;
          var dy = Next(ref rng) - 0.5f;
          // The product of two uniform draws leans toward zero, so most pebbles are near 35 mm and
          // few reach 85 mm.
          float size = Mathf.Lerp(0.035f, 0.085f, Next(ref rng) * Next(ref rng)); // toward small, never off
          var squash = Mathf.Lerp(0.45f, 0.75f, Next(ref rng));
          var spin = Quaternion.AngleAxis(Next(ref rng) * 360f, up) * Quaternion.AngleAxis((Next(ref rng) - 0.5f) * 30f, tangent);
          // Sinks each pebble by 35% of its height. For example size 0.06 and squash 0.6 give a
          // height of 0.036, lowered by 0.0126.
          var half = size * squash * 0.35f;
          Pebble(
              at + tangent * dx + bitangent * dy - up * half,
              spin * tangent * size * Mathf.Lerp(0.8f, 1.3f, Next(ref rng)),
              spin * up * size * squash,
              spin * bitangent * size,
              Next(ref rng));
        }
        centre += at;
        ++cells;
      }
      // A cell still without ground brings the next rebuild forward to three seconds instead of
      // thirty.
      if (pending) patch.RemakeAt = now + 3f;
      if (vertices.Count == 0)
      {
        if (patch.Mesh != null) { Object.Destroy(patch.Mesh); patch.Mesh = null; }
        return;
      }
      if (patch.Mesh == null) patch.Mesh = new Mesh { name = "Trails gravel" };
      patch.Mesh.Clear();
      // Each cell adds 60 vertices, so past about 1083 cells the 16-bit index limit would be
      // exceeded.
      patch.Mesh.indexFormat = vertices.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
      patch.Mesh.SetVertices(vertices);
      patch.Mesh.SetNormals(normals);
      patch.Mesh.SetUVs(0, uvs);
      patch.Mesh.SetTriangles(triangles, 0);
      patch.Mesh.RecalculateBounds();
      // cells is at least one here, because vertices are only added inside a counted cell.
      patch.Centre = centre / cells;
    }

    // Six corners along three axes, joined into eight faces.
    private static void Pebble(Vector3 at, Vector3 x, Vector3 y, Vector3 z, float u)
    {
      int b = vertices.Count;
      // Opposite pairs along the three axes, so a corner's direction is also its outward normal.
      var dirs = new[] { x, -x, y, -y, z, -z };
      for (int i = 0; i < 6; ++i)
      {
        vertices.Add(at + dirs[i]);
        normals.Add(dirs[i].normalized);
        // u spreads pebbles across the texture and shifts by the corner's sign; v steps by axis.
        uvs.Add(new Vector2(u * 0.8f + (i & 1) * 0.15f, 0.2f + (i >> 1) * 0.25f));
      }
      // Eight triangles, one per octant, joining one corner from each axis pair.
      foreach (var t in new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 4, 3, 0, 1, 3, 4, 5, 3, 1, 0, 3, 5 })
        triangles.Add(b + t);
    }

    /// <summary>
    /// A 32-bit xorshift step; the low 24 bits divided by 2^24 give a value in [0, 1).
    /// </summary>
    private static float Next(ref uint seed)
    {
      seed ^= seed << 13;
      seed ^= seed >> 17;
      seed ^= seed << 5;
      return (seed & 0xFFFFFF) / (float)0x1000000;
    }

    private sealed class Patch
    {
      internal Mesh Mesh;
      internal int Version;
      internal float RemakeAt;
      internal Vector3 Centre;
    }
  }
}

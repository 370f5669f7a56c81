using System;
using System.Collections.Generic;
using System.IO;

namespace Trails {
  // The cells of one region, as the host keeps them and the region's saved object carries them.
  internal sealed class RegionData {
    // Wear under this, on a cell that holds nothing else, is forgotten.
    private const float Floor = 0.05f;

    /// <summary>
    /// A struct, so a cell read from Cells is a copy. Every change is written back with
    /// Cells[local] = cell.
    /// </summary>
    internal struct Cell {
      internal float Wear;
      // The paint stage the terrain holds.
      internal byte Painted;
      // 0 none, 1 gravel, 2 stone.
      internal byte Road;
      internal bool Covered;
      // The game day the cell was last walked.
      internal ushort Day;
    }

    internal readonly Dictionary<ushort, Cell> Cells = new Dictionary<ushort, Cell>();

    internal void Add(ushort local, float wear, ushort today) {
      Cell cell;
      // A missing cell reads as all zero, so it starts with no wear, no paint and no road.
      Cells.TryGetValue(local, out cell);
      cell.Wear = Math.Min(Stages.Cap, cell.Wear + wear);
      cell.Day = today;
      Cells[local] = cell;
    }

    internal void SetRoad(ushort local, byte road) {
      Cell cell;
      Cells.TryGetValue(local, out cell);
      cell.Road = road;
      Cells[local] = cell;
    }

    internal bool SetCovered(ushort local, bool covered) {
      Cell cell;
      // A missing cell is not made. The result is true only when the flag actually changed.
      if (!Cells.TryGetValue(local, out cell) || cell.Covered == covered) return false;
      cell.Covered = covered;
      Cells[local] = cell;
      return true;
    }

    // A cell not walked for graceDays loses wear, halving every halfLife days; roads and roofed cells keep theirs.
    internal bool Decay(ushort today, double days, double halfLife, int graceDays) {
      // Days equal to halfLife give 0.5, and twice halfLife gives 0.25.
      float factor = (float)Math.Pow(0.5, days / halfLife);
      bool changed = false;
      // Loops over a copy of the keys, since the loop writes cells back.
      foreach (ushort local in new List<ushort>(Cells.Keys)) {
        Cell cell = Cells[local];
        // The ushort cast keeps the day difference right across the counter's wrap: today 2 and
        // Day 65535 give 3.
        if (cell.Road != 0 || cell.Covered || cell.Wear <= 0f || (ushort)(today - cell.Day) < graceDays) continue;
        cell.Wear *= factor;
        Cells[local] = cell;
        changed = true;
      }
      return changed;
    }

    // Forgets the cells that hold nothing any more.
    internal void Prune() {
      var gone = new List<ushort>();
      foreach (KeyValuePair<ushort, Cell> c in Cells)
        if (c.Value.Road == 0 && c.Value.Painted == 0 && !c.Value.Covered && c.Value.Wear < Floor) gone.Add(c.Key);
      foreach (ushort local in gone) Cells.Remove(local);
    }

    internal byte[] Write() {
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      // The layout is an Int32 count, then 11 bytes a cell. Ten cells take 114 bytes.
      writer.Write(Cells.Count);
      foreach (KeyValuePair<ushort, Cell> c in Cells) {
        writer.Write(c.Key);
        writer.Write(c.Value.Wear);
        writer.Write(c.Value.Painted);
        writer.Write(c.Value.Road);
        writer.Write(c.Value.Covered);
        writer.Write(c.Value.Day);
      }
      return stream.ToArray();
    }

    internal static RegionData Read(byte[] bytes) {
      var data = new RegionData();
      // Null gives an empty region. Cut-off data makes the reader throw, and nothing here catches
      // it.
      if (bytes == null) return data;
      var reader = new BinaryReader(new MemoryStream(bytes));
      int n = reader.ReadInt32();
      for (int i = 0; i < n; i++) {
        ushort local = reader.ReadUInt16();
        // Initializers run in the order written, which must stay the order of Write. A repeated
        // key keeps its last cell.
        data.Cells[local] = new Cell { Wear = reader.ReadSingle(), Painted = reader.ReadByte(), Road = reader.ReadByte(),
          Covered = reader.ReadBoolean(), Day = reader.ReadUInt16() };
      }
      return data;
    }
  }
}

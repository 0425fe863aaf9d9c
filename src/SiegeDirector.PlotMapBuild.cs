/*
 * Builds and reads a walking map of the ground round a castle heart for a siege. StartPlotMap
 * sizes the map to the castle's footprint and sorts floor heights into levels. It then marks
 * floor, wall and door cells, links stair ends between levels and signs the layout. It stores the
 * new map in PlotNext, with its priority queue seeded at the heart. EntranceFormUp and RampFormUp
 * read the map held in Plot to pick where the army forms up, using GroundPatchClear to test for
 * open ground, and DumpPlot logs the map as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Buildings;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Scripting;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Physics;
using ProjectM.Scripting;
using ProjectM.Shared;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace CastleSieges;

public partial class SiegeDirector {
  /// <summary>
  /// Prints a square of 2·half+1 cells round the heart's cell, one log line per row. When a start
  /// point is given, the downhill path from it toward the heart is traced first, for at most 2000
  /// steps, and shown as '*'.
  /// </summary>
  void DumpPlot(Siege s, PlotMap m, float3? from = null, int half = 20) {
    int gHeart = m.Cell(HeartCenter(s.Heart, s.Home));
    if (gHeart < 0) return;
    // The row is the x index and the column the z index, so the outer loop runs z from north to
    // south and each line runs x from west to east.
    int hr = gHeart / m.N, hc = gHeart % m.N;
    var marked = new HashSet<int>();
    if (from.HasValue)
      for (int n = PlotNode(s, m, from.Value), g = 0; g < 2000 && n >= 0 && m.Dist[n] > 0f; n = Downhill(m, n), g++)
        marked.Add(n % m.NN);
    Plugin.L.LogInfo($"PVESieges: plot map round the heart ({half * 2 + 1} x {half * 2 + 1} m, north up): H heart, # wall, X rock or cliff, D door, o floor with a way to the heart, f floor without, g open ground with a way, . open ground without (a way through a wall doesn't count){(from.HasValue ? ", * the way in from where the army gathers" : "")}.");
    for (int r = half; r >= -half; r--) {
      var line = new StringBuilder();
      for (int k = -half; k <= half; k++) {
        int i = hr + k, j = hc + r;
        if (i < 0 || j < 0 || i >= m.N || j >= m.N) { line.Append(' '); continue; }
        int q = i * m.N + j;
        if (q == gHeart) { line.Append('H'); continue; }
        if (marked.Contains(q)) { line.Append('*'); continue; }
        bool floor = m.Floor[0][q];
        // On a cell with no heart-level floor, the ground node (level L) is shown only if no lower
        // floor covers it either; a cell under a lower floor only prints '_'.
        int look = floor ? q : (m.Lowest[q] < 0 ? m.L * m.NN + q : -1);
        if (look < 0) { line.Append('_'); continue; }
        if (m.Wall[look]) line.Append('#');
        else if (m.Blocked[look]) line.Append('X');
        else if (m.DoorAt[look] != 0) line.Append('D');
        else if (m.Dist[look] < PlotMap.WallCost) line.Append(floor ? 'o' : 'g');
        else line.Append(floor ? 'f' : '.');
      }
      Plugin.L.LogInfo($"PVESieges: plot | {line}");
    }
  }

  // Every distinct floor height at or below the heart, down to 20 m: one level per entry, the heart's level first.
  static float[] FloorLevels(float heartY, List<(Entity e, float3 p)> tiles) {
    // Heights up to 1.5 m above the heart still count, so tiles at the heart's own level are not
    // taken for a lower one.
    var ys = tiles.Select(t => t.p.y).Where(y => y <= heartY + 1.5f).OrderByDescending(y => y).ToList();
    var levels = new List<float> { heartY };
    // A new level needs a gap of more than 2.5 m below the last one. Example: heart 10, tiles 10,
    // 5.2, 5, 4.8 give the levels 10 and 5.2, because 5 and 4.8 are less than 2.5 m below 5.2.
    foreach (var y in ys)
      if (levels[^1] - y > 2.5f && heartY - y <= PlotMap.Depth && levels.Count <= PlotMap.MaxLower) levels.Add(y);
    // Each lower level is then moved to the median of the tile heights within 1.5 m of it. In the
    // example, 4.8, 5 and 5.2 are near 5.2, so that level becomes 5.
    for (int i = 1; i < levels.Count; i++) {
      float level = levels[i];
      var near = ys.Where(y => math.abs(y - level) <= 1.5f).OrderBy(y => y).ToList();
      if (near.Count > 0) levels[i] = near[near.Count / 2];
    }
    return levels.ToArray();
  }
  /// <summary>
  /// Folds the door count and each door's standing state into one number. Example: two doors with
  /// only the first standing give 2, then 2·31+1 = 63, then 63·31 = 1953.
  /// </summary>
  long DoorStateKey(PlotMap m) {
    long k = m.Doors.Count;
    for (int i = 0; i < m.Doors.Count; i++) k = k * 31 + (DoorStands(m.Doors[i]) ? i + 1 : 0);
    return k;
  }
  /// <summary>
  /// An order-dependent hash of the heart's pieces in the map's height band, plus its floors and
  /// stairs within 170.4 m. It changes when a piece appears, breaks or goes away.
  /// </summary>
  long PlotSig(Siege s, PlotMap known) {
    long sig = 17, n = 0;
    void Add(Entity e) { sig = unchecked(sig * 31 + e.Index); n++; }
    foreach (var (e, p, _) in Structure(s)) {
      // Doors already on the given map are left out, so a door breaking does not by itself change
      // the signature.
      if (p.y > s.Home.y + 1.5f || p.y < s.Home.y - PlotMap.Depth - 1.5f || Broken.Contains(e) || !Ecs.EM.Exists(e) || IsDoor(e) && known != null && known.DoorSet.Contains(e)) continue;
      Add(e);
    }
    var home = new List<float2> { XZ(s.Home) };
    foreach (var k in new[] { PieceIndex.Kind.Floor, PieceIndex.Kind.Stairs })
      foreach (var (e, _) in PieceIndex.Near(k, home, 170.4f, p => p.y >= s.Home.y - PlotMap.Depth - 1.5f && p.y <= s.Home.y + 1.5f, true))
        if (OwnerOf(e) == s.Heart) Add(e);
    return sig * 31 + n;
  }
  /// <summary>
  /// Builds a new map from scratch and stores it in PlotNext, not Plot. Its distances hold only the
  /// heart, at 0, queued in Pq.
  /// </summary>
  void StartPlotMap(Siege s, long ver) {
    s.PlotRestart = false;
    var m = new PlotMap { StartedAt = Now, Ver = ver, BrokenCount = Broken.Count, SigAt = Now };
    var heart = HeartCenter(s.Heart, s.Home);
    m.Y = s.Home.y;
    m.Terrain = Settings.B("PlotTerrain") && Terrain.Ground(heart, out _, out _);
    if (m.Terrain) m.OutSteps = s.PlotWide ? PlotMap.OutsideStepsTerrain : PlotMap.OutsideStepsNarrow;
    int N = 240; // the castle's own footprint, per the tile map: the bounding box of its blocks, set back
    var blocks = BlocksOf(TerritoryOf(s.Heart)); // by the farthest cell the siegers may reach around the ring
    if (blocks.Count > 0) {
      float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
      // Territory blocks are 5 m squares; block x maps to world x from 5x−3200 to 5x−3195, and the
      // same holds for z.
      foreach (var c in blocks) { x0 = math.min(x0, c.x * 5f - 3200f); x1 = math.max(x1, c.x * 5f - 3195f); z0 = math.min(z0, c.y * 5f - 3200f); z1 = math.max(z1, c.y * 5f - 3195f); }
      var h = XZ(heart);
      // Example: the footprint reaches 40 m from the heart on its widest side and OutSteps is 10,
      // so reach is 56 and N is 112. N never exceeds 240.
      float reach = math.max(math.max(h.x - x0, x1 - h.x), math.max(h.y - z0, z1 - h.y)) + m.OutSteps + 6f;
      N = (int)math.min(240, math.ceil(reach) * 2);
    }
    m.N = N;
    m.NN = N * N;
    // The origin puts the heart at the map's centre.
    m.O = XZ(heart) - N / 2f;
    var near = new List<float2> { XZ(heart) };
    // 1.42 is just over √2, so the search circle covers the map's corners.
    float rad = N / 2f * 1.42f;
    var ground = PieceIndex.Near(PieceIndex.Kind.Floor, near, rad, p => true, true)
                    .Where(t => !NoGo(s, t.pos) || m.OutSteps == PlotMap.OutsideStepsNarrow).ToList();
    m.Ys = FloorLevels(m.Y, ground);
    m.Alloc(m.Ys.Length, s.PlotSpare); // the scratch buffers are reused between recalcs; allocate them on first use
    s.PlotSpare = null;
    foreach (var (e, p) in ground) {
      int k = m.Level(p.y);
      if (k < 0) continue;
      var r = Rect(e);
      // Pieces without a cached rectangle are taken as 5 x 5 m squares round their position.
      if (!_rect.ContainsKey(e)) r = (XZ(p) - 2.5f, XZ(p) + 2.5f, p.y);
      m.Mark(r, 0.05f, (i, j, lvl) => { if (!m.Floor[k][i * N + j]) { m.Floor[k][i * N + j] = true; m.FloorTiles++; } });
      m.Mark(r with { min = r.min - 1f, max = r.max + 1f }, 0f, (i, j, lvl) => m.OutSteps = (byte)Math.Max(m.OutSteps, 1));
    }
    // Lowest holds the deepest level index with floor on each cell, or −1 where only open ground
    // is.
    Array.Fill(m.Lowest, (sbyte)-1);
    for (int g = 0; g < m.NN; g++)
      for (int k = m.L - 1; k >= 0; k--) if (m.Floor[k][g]) { m.Lowest[g] = (sbyte)k; break; }
    int gHeart = m.Cell(heart);
    // The heart's own cell always counts as heart-level floor.
    if (gHeart >= 0) { m.Floor[0][gHeart] = true; if (m.Lowest[gHeart] < 0) m.Lowest[gHeart] = 0; }
    // All non-door pieces are marked before any door, so doors are laid over finished wall cells.
    foreach (var (e, p, _) in Structure(s).Where(x => !IsDoor(x.piece)).Concat(Structure(s).Where(x => IsDoor(x.piece)))) {
      int k = m.Level(p.y);
      if (k < 0 || !Ecs.EM.Exists(e)) continue;
      bool door = IsDoor(e);
      var r = Rect(e);
      // A dead or broken door clears the blocked cells under it instead of marking them.
      if (door && (Ecs.Has<Dead>(e) || Broken.Contains(e))) { m.Mark(r, 0.2f, (i, j, lvl) => m.Blocked[lvl * m.NN + i * N + j] = false); continue; }
      if (Broken.Contains(e)) continue;
      if (r.max.x < m.O.x || r.max.y < m.O.y || r.min.x > m.O.x + N || r.min.y > m.O.y + N) continue;
      if (!door && math.min(r.max.x - r.min.x, r.max.y - r.min.y) > 2.5f) { // a slab this wide isn't a wall
        m.Thick++;
        if (_toldThick.Add(Ecs.Has<PrefabGUID>(e) ? Ecs.Read<PrefabGUID>(e).GuidHash : 0)) Plugin.Dbg($"PVESieges: plot walking map: piece {(Ecs.Has<PrefabGUID>(e) ? Ecs.Read<PrefabGUID>(e).GuidHash : 0)} ({r.max.x - r.min.x:F1} x {r.max.y - r.min.y:F1} m, {p.y - m.Y:+0.0;-0.0} m from the heart's floor) is too big to be a wall: left out.");
        continue;
      }
      int slot = 0;
      // slot is the door's 1-based slot, so a DoorAt of 0 means no door and DoorOpen is read at
      // DoorAt - 1.
      if (door) { m.Doors.Add(e); m.DoorOpen.Add(IsOpenDoor(e)); slot = m.Doors.Count; }
      // Out gets the piece's longer side / 2.5 + 1, capped at 4, around a 1 m margin. Example: a 5
      // m wall gives 3, a 2.5 m one gives 2. EntranceFormUp only uses cells with 3 or more.
      m.Mark(r with { min = r.min - 1f, max = r.max + 1f }, 0f, (i, j, lvl) => m.Out[lvl * m.NN + i * N + j] = (byte)Math.Max(m.Out[lvl * m.NN + i * N + j], Math.Min(4, Math.Max(r.max.x - r.min.x, r.max.y - r.min.y) / 2.5f + 1f)));
      m.Mark(r, 0.2f, (i, j, lvl) => {
        if (lvl == 0) {
          // A cell that already holds a standing door stays a door when a later piece overlaps it,
          // unless that door is open and OutSteps is below the narrow value.
          if (m.Blocked[i * N + j] == false && m.DoorAt[i * N + j] != 0 && DoorStands(m.Doors[m.DoorAt[i * N + j] - 1]) && !(m.DoorOpen[m.DoorAt[i * N + j] - 1] && m.OutSteps < PlotMap.OutsideStepsNarrow)) return;
          if (door && slot > 0) m.DoorAt[i * N + j] = (short)slot; else m.Blocked[i * N + j] = true;
        }
      });
    }
    // The flat distance between two cells of this map.
    float HDist(int a, int b) => math.distance(new float2(a / N, a % N), new float2(b / N, b % N));
    foreach (var (e, p) in PieceIndex.Near(PieceIndex.Kind.Stairs, near, rad, p => p.y >= s.Home.y - PlotMap.Depth - 1.5f && p.y <= s.Home.y + 1.5f && p.y >= m.Ys[^1] - 7f, true)) {
      if (OwnerOf(e) != s.Heart || Broken.Contains(e)) continue;
      var r = Rect(e);
      m.Mark(r with { min = r.min - 1f, max = r.max + 1f }, 0f, (i, j, lvl) => m.OutSteps = (byte)Math.Max(m.OutSteps, 1));
      // Level 0 is the heart's. A stair on a lower floor climbs from its own level to the next one
      // up; one on the heart's level is skipped.
      int own = m.Level(p.y), footLevel, headLevel;
      if (own >= 1) { footLevel = own; headLevel = own - 1; }
      else {
        if (own >= 0) continue;
        footLevel = m.L; // off every floor: the stair stands on the open ground and climbs to the lowest floor 1.5 to 7 m above it
        headLevel = -1;
        // The head is the lowest level 1.5–7 m above the stair. Example: levels 10 and 5 with a
        // stair at 1 give rises of 9 and 4, so level 1 is chosen.
        for (int k = 0; k < m.L; k++) {
          float rise = m.Ys[k] - p.y;
          if (rise > 1.5f && rise <= 7f && (headLevel < 0 || m.Ys[k] < m.Ys[headLevel])) headLevel = k;
        }
        if (headLevel < 0) continue;
      }
      var foot = new List<int>();
      m.Mark(r, 0.2f, (i, j, lvl) => { if (lvl == 0 && m.Floor[0][i * N + j] && !m.Blocked[i * N + j]) foot.Add(i * N + j); });
      if (foot.Count == 0) continue;
      float2 wh = r.max - r.min;
      // A stair more than 1.3 times as long as wide counts as running along that axis.
      bool alongX = wh.x > wh.y * 1.3f, alongZ = wh.y > wh.x * 1.3f;
      var ring = new List<int>();
      m.Mark(r with { min = r.min - 1.2f, max = r.max + 1.2f }, 0f, (i, j, lvl) => {
        if (lvl != 0 || m.Blocked[i * N + j]) return;
        var f = m.WalkPointAt(i + 0.5f + m.O.x, j + 0.5f + m.O.y, m.Y);
        float fromMinX = XZ(f).x - r.min.x, toMaxX = r.max.x - XZ(f).x, fromMinZ = XZ(f).y - r.min.y, toMaxZ = r.max.y - XZ(f).y;
        // On a long stair only cells within 0.7 m of a short end qualify, so its sides are not
        // linked.
        if (!f.Passable || alongX && math.min(fromMinX, toMaxX) > 0.7f || alongZ && math.min(fromMinZ, toMaxZ) > 0.7f || !Open(m, i, j)) return;
        ring.Add(i * N + j);
      });
      if (ring.Count == 0) continue;
      m.Stairs++;
      // Each ring cell is linked both ways to the nearest foot cell by flat distance.
      foreach (int ringCell in ring) {
        int footCell = foot.OrderBy(f => HDist(f % m.NN, ringCell % m.NN)).First();
        int footNode = footLevel * m.NN + footCell, headNode = headLevel * m.NN + ringCell;
        if (!m.Links.TryGetValue(footNode, out var fromFoot)) m.Links[footNode] = fromFoot = new List<int>();
        if (!m.Links.TryGetValue(headNode, out var fromHead)) m.Links[headNode] = fromHead = new List<int>();
        fromFoot.Add(headNode); fromHead.Add(footNode);
      }
    }
    foreach (var e in m.Doors) m.DoorSet.Add(e);
    m.Sig = PlotSig(s, m);
    m.Pq = new PriorityQueue<int, float>();
    // The heart is forced open so the search always starts from it.
    if (gHeart >= 0) { m.Dist[gHeart] = 0f; m.Blocked[gHeart] = false; m.Wall[gHeart] = false; m.Pq.Enqueue(gHeart, 0f); }
    s.PlotNext = m;
  }
  // Whether a cell is open to stand on: the heart's floor there, or open ground where no floor is, and neither
  // a wall nor blocked.
  static bool Open(PlotMap m, int i, int j) {
    int q = i * m.N + j;
    int look = m.Floor[0][q] ? q : (m.Lowest[q] < 0 ? m.L * m.NN + q : -1);
    return look >= 0 && !m.Wall[look] && !m.Blocked[look];
  }
  /// <summary>
  /// Tests a (2r+1)-cell square of open ground centred on p, with r = floor(GroundPatch/2); a
  /// GroundPatch of 5 gives 5 x 5. With no map, or p off the map, the answer is true. A square
  /// crossing the map's edge, under a floor, blocked, or not reachable fails.
  /// </summary>
  static bool GroundPatchClear(PlotMap m, float3 p) {
    if (m == null) return true; // no plot yet: nothing to know
    int g = m.Cell(p); if (g < 0) return true;
    int r = Math.Max(0, (int)math.floor(Settings.F("GroundPatch") / 2f));
    int ci = g / m.N, cj = g % m.N, q = m.L * m.NN;
    for (int r0 = -r; r0 <= r; r0++)
      for (int c0 = -r; c0 <= r; c0++) {
        int i = ci + r0, j = cj + c0;
        if (i < 0 || j < 0 || i >= m.N || j >= m.N) return false;
        int g2 = i * m.N + j;
        if (m.Lowest[g2] >= 0 || m.Blocked[q + g2] || m.Wall[q + g2] || m.Dist[q + g2] >= PlotMap.WallCost) return false;
      }
    return true;
  }
  /// <summary>
  /// Runs once per map; later calls return the stored Gate.
  /// </summary>
  float3? EntranceFormUp(Siege s) {
    PlotMap m = s.Plot; if (m == null) return null;
    if (m.GateDone) return m.Gate;
    m.GateDone = true; // once per plot
    int q = m.L * m.NN;
    var reach = new List<int>();
    // Candidates are ground cells next to a large piece that can reach the heart. They are sorted
    // by distance to the heart, so the nearest way in is tried first.
    for (int g = 0; g < m.NN; g++) if (m.Out[q + g] >= 3 && !(m.Dist[q + g] >= PlotMap.WallCost) && !m.Blocked[q + g] && !m.Wall[q + g]) reach.Add(q + g);
    reach.Sort((a, b) => m.Dist[a].CompareTo(m.Dist[b]));
    var nearest = new Dictionary<int, Entity>();
    var seenDoors = new HashSet<Entity>();
    int tried = 0;
    foreach (int g in reach) {
      // At most 400 candidates are tried.
      if (++tried > 400) break;
      int cell = g;
      var at = m.Center(cell, m.Y);
      if (NoGo(s, at)) continue;
      if (m.Terrain) { var (_, drop, reads) = GroundAt(at, at.y); if (reads > 0 && drop > 1.5f) continue; }
      var door = PlotDoorsFrom(s, at, seenDoors, nearest);
      if (door != Entity.Null) {
        var doorPos = PiecePos(door);
        int bestCell = -1; float bestDist = float.MaxValue;
        // Looks first among cells up to 15 m of path farther out, then up to 60 m, for the cell
        // nearest the door at its height. The cell must have clear ground and lead to the same
        // door.
        foreach (float want in new float[] { 15f, 60f }) {
          float far = m.Dist[g] + want;
          foreach (int n in reach) {
            // The list is sorted by distance, so the first cell beyond the limit ends the scan.
            if (m.Dist[n] > far) break;
            var f = m.Center(n, m.Y);
            float toDoor = math.distance(XZ(f), XZ(doorPos));
            if (toDoor >= bestDist - 0.5f || math.abs(f.y - doorPos.y) > 2f || NoGo(s, f) || (!GroundPatchClear(m, f))) continue;
            if (m.Terrain) { var (_, drop, reads) = GroundAt(f, f.y); if (reads > 0 && drop > 1.5f) continue; }
            if (PlotDoorsFrom(s, f, seenDoors, nearest) != door) continue;
            bestCell = n; bestDist = toDoor;
          }
          if (bestCell >= 0) break;
        }
        if (bestCell < 0) Plugin.Dbg($"PVESieges: no spot at the height of the door ({doorPos.y:F1}) in front of it with 5 x 5 m of open ground; the nearest way in is used.");
        else { cell = bestCell; at = m.Center(cell, m.Y); }
      } else if (!GroundPatchClear(m, at)) continue;
      Plugin.Dbg($"PVESieges: the army forms up in front of the castle's way in{(door != Entity.Null ? $" ({(IsWideGate(door) ? "a wide door" : "a door or gate")} {math.distance(XZ(PiecePos(door)), XZ(at)):F0} m away)" : " (an open way)")}, {m.Out[cell]} m outside your plot, {math.distance(XZ(at), XZ(s.Home)):F0} m from the heart.");
      // Without a door the candidate cell is used only when its ground patch is clear.
      return m.Gate = at;
    }
    return null;
  }
  /// <summary>
  /// Returns null for maps built without terrain. The foot is searched once per map and then
  /// reused.
  /// </summary>
  float3? RampFormUp(Siege s) {
    PlotMap m = s.Plot; if (m == null || !m.Terrain) return null;
    if (!m.FootDone) FindFoot(s, m);
    return m.Foot;
  }
}

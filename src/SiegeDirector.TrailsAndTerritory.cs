using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.CodeGeneration;
using ProjectM.Tiles;
using ProjectM.CastleBuilding;
using System.Diagnostics;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using ProjectM.Network;

namespace CastleSieges;

public partial class SiegeDirector
{
    // the lines of a stand file, tolerating one that can't be read:
    static IEnumerable<string> StoreLines(string file)
    {
        // A missing file gives no lines. An unreadable one is logged and gives no lines.
        try { return File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>(); }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: couldn't read {Path.GetFileName(file)}: {e.Message}"); return Array.Empty<string>(); }
    }
    static string TrailFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CastleSieges", "trails.txt");

    // load whatever is remembered of one castle's walks (in the background):
    void LoadCastle(long key)
    {
        var tf = CastleFile(key, "trails");
        // The file is read off the main thread, and the result is handed back through _loaded.
        Task.Run(() =>
        {
            var inv = CultureInfo.InvariantCulture;
            var st = NumberStyles.Float;
            // each journey's points, each kept with its journey's number:
            var trails = new List<(float3 pos, int seg)>();
            // Lines that aren't four numbers are skipped.
            foreach (var l in StoreLines(tf))
            { var f = l.Split(' '); if (f.Length == 4 && float.TryParse(f[0], st, inv, out var tx) && float.TryParse(f[1], st, inv, out var ty) && float.TryParse(f[2], st, inv, out var tz) && int.TryParse(f[3], out var tseg))
                trails.Add((new float3(tx, ty, tz), tseg)); }
            _loaded.Enqueue((key, trails.ToArray(), Array.Empty<float3>()));
        });
    }
    // apply one castle whose walks have been read (on the game's main thread):
    void ApplyLoadedWalks()
    {
        // Only one loaded castle is applied per call.
        if (!_loaded.TryDequeue(out var r)) return;
        if (!_loadedCastles.Contains(r.key)) return; // the castle is gone
        // AddTrailTo below marks the castle to be saved. If it wasn't marked before loading, the
        // mark is taken off again so the walks just read aren't written straight back.
        var wasDirty = _dirtyCastles.Contains(r.key);  // what was remembered there since is newer
        var map = new Dictionary<int, int>();
        foreach (var (pos, fileSeg) in r.trails) // the file's journeys, by their old numbers, become new ones to carry on:
        {
            // Each old journey number gets a fresh number from _nextSeg, so a loaded journey never
            // joins one recorded this session or one loaded for another castle. File order stays
            // oldest first, so the new numbers rise in the same order.
            if (!map.TryGetValue(fileSeg, out var seg)) map[fileSeg] = seg = _nextSeg++;
            AddTrailTo(r.key, pos, seg);
        }
        // If walks were recorded while the file was being read, the castle stays marked and is
        // saved with both.
        if (!wasDirty) _dirtyCastles.Remove(r.key); // the loaded walks aren't news to save back
        if (r.trails.Length > 0) Plugin.Dbg($"PVESieges: castle at ({(int)(r.key >> 32)},{(int)r.key}): remembered {r.trails.Length} trail points.");
    }
    // the old single file (every castle together): the trails are read once and split up per castle; the old footmarks file
    // goes, and castle files unchanged for a month are removed:
    void LoadLegacy()
    {
        var inv = CultureInfo.InvariantCulture;
        var st = NumberStyles.Float;
        try
        {
            var split = false;
            foreach (var l in StoreLines(TrailFile))
            { var f = l.Split(' '); if (f.Length == 4 && float.TryParse(f[0], st, inv, out var tx) && float.TryParse(f[1], st, inv, out var ty) && float.TryParse(f[2], st, inv, out var tz) && int.TryParse(f[3], out var tseg))
                { AddTrail(new float3(tx, ty, tz), tseg + 1000000); _nextSeg = Math.Max(_nextSeg, tseg + 1000001); split = true; } }
            if (split)
            {
                SaveStores(); // the walks are kept per castle now
                try { File.Delete(FootFile); File.Delete(TrailFile); } catch { }
                Plugin.L.LogInfo("PVESieges: walked spots and trails are now kept per castle (the old single files were split up and removed).");
            }
            try { if (File.Exists(FootFile)) File.Delete(FootFile); } catch { }
            if (Directory.Exists(CastleDir)) foreach (var file in Directory.GetFiles(CastleDir)) if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(30)) try { File.Delete(file); } catch { }
            Plugin.Dbg($"PVESieges: remembered {_trailsByCastle.Values.Sum(t => t.Count)} trail points for {_trailsByCastle.Count} castle(s).");
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: couldn't read walked spots and trails: {e.Message}"); }
    }
    // save the changed castles' walks in a background task (a castle with none left has its files removed); while one is
    // still saving, what's new stays marked to be saved next time:
    void SaveStores()
    {
        if (_dirtyCastles.Count == 0) return;
        // A save is still running: nothing is copied or cleared, so the marked castles are saved
        // by a later call.
        if (_saving != null && !_saving.IsCompleted) return;
        var sw = Prof.Start();
        // Everything is copied into arrays here so the background task never touches the
        // collections the main thread keeps changing.
        var jobs = new List<(long key, float3[] spots, (float3 pos, int seg)[] trails)>(_dirtyCastles.Count);
        foreach (var key in _dirtyCastles)
        {
            // spots is left null, so Write removes the castle's spots file.
            float3[] spots = null;
            (float3 pos, int seg)[] trails = null;
            // A castle with no remembered walks keeps null trails, so Write removes its trails
            // file.
            if (_trailsByCastle.TryGetValue(key, out var t))
            {
                var all = new List<(float3 pos, int seg)>(t.Count);
                // The points are listed journey by journey, oldest journey first, as they were
                // queued.
                foreach (var seg in t.Order) if (t.Segs.TryGetValue(seg, out var pts)) foreach (var p in pts) all.Add((p, seg));
                trails = all.ToArray();
            }
            jobs.Add((key, spots, trails));
        }
        _dirtyCastles.Clear();
        Prof.Stop("saving walks (copy for the background save)", sw);
        _saving = Task.Run(() => WriteStores(jobs));
    }
    static void WriteStores(List<(long key, float3[] spots, (float3 pos, int seg)[] trails)> jobs)
    {
        var inv = CultureInfo.InvariantCulture;
        var sw = Stopwatch.StartNew();
        int failed = 0; string err = null;
        // If the folder can't be made, each write below fails and is counted.
        try { Directory.CreateDirectory(CastleDir); } catch (Exception e) { err = e.Message; }
        foreach (var (key, spots, trails) in jobs)
        {
            try
            {
                // InvariantCulture keeps '.' as the decimal mark, which the loader's invariant
                // parse expects. Values keep one decimal place, about 0.1 m.
                Write(CastleFile(key, "spots"), spots?.Select(f => string.Format(inv, "{0:F1} {1:F1} {2:F1}", f.x, f.y, f.z)));
                Write(CastleFile(key, "trails"), trails?.Select(t => string.Format(inv, "{0:F1} {1:F1} {2:F1} {3}", t.pos.x, t.pos.y, t.pos.z, t.seg)));
            }
            catch (Exception e) { failed++; err = e.Message; }
        }
        if (failed > 0) Plugin.L.LogWarning($"PVESieges: couldn't save walked spots and trails of {failed} castle(s): {err}");
        Plugin.Dbg($"PVESieges: saved the walks of {jobs.Count} castle(s) in the background ({sw.Elapsed.TotalMilliseconds:F1} ms, off the game's main thread).");
    }
    static void Write(string file, IEnumerable<string> lines)
    {
        if (lines == null) { if (File.Exists(file)) File.Delete(file); return; }
        // Writing to a .tmp file and then moving it over the real one means a failed or
        // interrupted write leaves the previous file whole rather than cut short.
        var tmp = file + ".tmp"; File.WriteAllLines(tmp, lines); File.Move(tmp, file, true);
    }
    // the 5x5 m block a point is in (the plots are made of these):
    static int2 BlockOf(float3 p) => new((int)math.floor((math.floor(p.x * 2) + 6400) / 10), (int)math.floor((math.floor(p.z * 2) + 6400) / 10));
    // a plot's blocks, remembered for a minute:
    static HashSet<int2> BlocksOf(Entity territory)
    {
        var now = Now;
        // An empty set is cached for the minute too, so a failed read falls back to tiles until it
        // expires.
        if (_terrBlocks.TryGetValue(territory, out var cached) && now - cached.at < 60) return cached.blocks;
        var set = new HashSet<int2>();
        try { if (Ecs.EM.HasBuffer<CastleTerritoryBlocks>(territory)) { var b = Ecs.EM.GetBuffer<CastleTerritoryBlocks>(territory, false); for (int i = 0; i < b.Length; i++) set.Add(b[i].BlockCoordinate); } } catch { }
        // Past 500 plots the whole cache is dropped rather than trimmed.
        if (_terrBlocks.Count > 500) _terrBlocks.Clear();
        _terrBlocks[territory] = (set, now);
        return set;
    }
    // whether a point is in a plot, by its blocks (or by its tiles when it has none):
    static bool InTerritoryEntity(Entity territory, float3 p)
    {
        if (territory == Entity.Null || !Ecs.EM.Exists(territory)) return false;
        var set = BlocksOf(territory);
        // A plot with no blocks is checked tile by tile instead.
        if (set.Count > 0) return set.Contains(BlockOf(p));
        try { var e = territory; CastleTerritory d; return CastleTerritoryExtensions.IsTileInTerritory(Ecs.EM, SpaceConversion.WorldToTile(new float2(p.x, p.z)), ref e, out d); }
        catch { return false; }
    }
    // the territory of a heart:
    static Entity TerritoryOf(Entity heart)
    {
        try { return heart != Entity.Null && Ecs.EM.Exists(heart) ? Ecs.Read<CastleHeart>(heart).CastleTerritoryEntity : Entity.Null; } catch { return Entity.Null; }
    }
    // whether a point is in a heart's territory:
    static bool InTerritoryOf(Entity heart, float3 p) => InTerritoryEntity(TerritoryOf(heart), p);
    // whether a point is in a siege's castle's territory, remembered per metre (the territory is described in the log once):
    static bool InTerritory(Siege s, float3 p)
    {
        var blk = ((int)math.floor(p.x), (int)math.floor(p.z));
        if (s.TerrCache.TryGetValue(blk, out var c)) return c;
        if (!s.TerrChecked) // once: whose territory it is and where the heart is against its blocks:
        {
            s.TerrChecked = true;
            var ter = TerritoryOf(s.Heart);
            var home = s.Home; var e = ter;
            var heartInByTiles = false; try { heartInByTiles = ter != Entity.Null && CastleTerritoryExtensions.IsTileInTerritory(Ecs.EM, SpaceConversion.WorldToTile(new float2(home.x, home.z)), ref e, out _); } catch { }
            Plugin.L.LogInfo($"PVESieges: territory: {BlocksOf(ter).Count} blocks of 5x5 m (~{BlocksOf(ter).Count * 25} m²); heart in it by blocks: {BlocksOf(ter).Contains(BlockOf(home))}, by tiles: {heartInByTiles}.");
        }
        var v = InTerritoryEntity(TerritoryOf(s.Heart), p);
        // Past 200,000 metres the whole cache is dropped.
        if (s.TerrCache.Count > 200_000) s.TerrCache.Clear();
        s.TerrCache[blk] = v;
        return v;
    }

    // one point of a walked path per this cell (a metre across, 1.5 m high), per journey:
    static (int, int, int, int) TrailCell(int seg, float3 p) => (seg, (int)math.floor(p.x), (int)math.floor(p.y / 1.5f), (int)math.floor(p.z));
    void AddTrail(float3 p, int seg) { var k = CastleKeyOf(p); if (k != null) AddTrailTo(k.Value, p, seg); }
    void AddTrailTo(long key, float3 p, int seg)
    {
        if (!_trailsByCastle.TryGetValue(key, out var t))
        {
            // The key holds the heart's x in its high 32 bits and z in its low 32 bits.
            _trailsByCastle[key] = t = new CastleTrails { Heart = new float2((int)(key >> 32), (int)key) };
        }
        // This journey already has a point in this cell: nothing is added, and nothing is marked
        // changed.
        if (!t.Cells.Add(TrailCell(seg, p))) return;
        if (!t.Segs.TryGetValue(seg, out var pts)) { t.Segs[seg] = pts = new List<float3>(); t.Order.Enqueue(seg); }
        pts.Add(p); t.Count++;
        _trailVer++; _dirtyCastles.Add(key);
        // Only sieges whose heart is within 145 m of the new point are told.
        foreach (var ss in _sieges) if (math.distancesq(XZ(p), XZ(ss.Home)) <= 145f * 145f) ss.TrailVer++; // this siege's trails changed
        if (t.Count > TrailPerCastle) // the castle's remembered walks are full: the oldest journeys' points are removed (a whole one
        {                              // when that's elbow room enough, otherwise a part of it), counting the cells each one held:
            while (t.Count > TrailPerCastle && t.Order.Count > 0)
            {
                var old = t.Order.Peek();
                if (!t.Segs.TryGetValue(old, out var oldp) || oldp.Count == 0) { t.Order.Dequeue(); t.Segs.Remove(old); continue; }
                // Only the excess is taken from the oldest journey. For example, 3 over with 10
                // points in it removes its first 3. A journey with fewer points goes whole, and
                // the loop moves on to the next.
                var n = Math.Min(oldp.Count, t.Count - TrailPerCastle);
                // Only the removed points' cells are freed, so the journey's remaining points
                // still block duplicates.
                for (int i = 0; i < n; i++) t.Cells.Remove(TrailCell(old, oldp[i]));
                oldp.RemoveRange(0, n); t.Count -= n;
                if (oldp.Count == 0) { t.Order.Dequeue(); t.Segs.Remove(old); }
            }
            // Trimming can remove points anywhere in the castle, so sieges within 300 m of the
            // heart are told.
            foreach (var ss in _sieges) if (math.distancesq(t.Heart, XZ(ss.Home)) <= 300f * 300f) ss.TrailVer++;
        }
    }
    // every quarter second: where each playing character near a castle is now is noted as its journey's newest point (a fresh
    // journey when there is none, or it's been a while or far). They're noted even with no siege on.
    void RecordTrails()
    {
        if (!Settings.B("Trails")) return;
        if (Now < _nextTrail) return;
        _nextTrail = Now + 0.25f;
        foreach (var d in OnlinePlayers())
        {
            var k = Key(d.Character);
            // Leaving a castle's surroundings forgets the journey, so coming back starts a fresh
            // one.
            if (!NearCastle(d.Pos)) { _lastTrail.Remove(k); _lastSample.Remove(k); _lastInside.Remove(k); continue; }
            if (_lastTrail.TryGetValue(k, out var lt))
            {
                var dd = math.distance(lt.pos, d.Pos);
                // The time is refreshed but the point isn't, so standing still never passes the 5
                // s limit that would start a fresh journey.
                if (dd < 1f) { _lastTrail[k] = (lt.pos, lt.seg, Now); continue; } // hasn't moved
                // A sample is skipped while the character moved at 8 m/s or less and under 0.7 s
                // has passed. For example, 3 m in 0.5 s (6 m/s) is skipped, but 3 m in 0.2 s (15
                // m/s) is taken. With no earlier sample the time counts as 1 s, so it's always
                // taken. The 0.05 s floor keeps the division away from zero.
                if (dd / Math.Max(0.05f, _lastSample.TryGetValue(k, out var ls) ? Now - ls : 1f) <= 8f && (_lastSample.TryGetValue(k, out ls) ? Now - ls : 1f) < 0.7f)
                    continue; // not sampled again yet
            }
            // Flying forgets the journey, so the first point after landing starts a fresh one.
            if (InBatForm(d.Character)) { _lastTrail.Remove(k); _lastSample.Remove(k); _lastInside.Remove(k); continue; }
            // a journey carries on when this point is near its last one and soon after it, otherwise a fresh one starts:
            if (_lastTrail.TryGetValue(k, out var lp))
            {
                var d2 = math.distance(lp.pos, d.Pos);
                if (d2 / Math.Max(0.05f, _lastSample.TryGetValue(k, out var ls) ? Now - ls : 1f) <= 8f && (_lastSample.TryGetValue(k, out var lsA) ? Now - lsA : 1f) < 0.7f) continue;
                _lastSample[k] = Now;
                // A fresh journey starts after a jump of over 8 m or more than 5 s since the last
                // point.
                var seg = !(d2 > 8f || Now - lp.time > 5f) ? lp.seg : _nextSeg++;
                TrailPoint(k, d.Pos, seg);
            }
            else { _lastSample[k] = Now; TrailPoint(k, d.Pos, _nextSeg++); } // first sample of a journey starts its walk there
        }
    }
    // one character's sample: inside a castle plot only the first point of a journey is kept (and where it was is remembered);
    // coming out of one, the last point inside comes along first, then this one:
    void TrailPoint(long k, float3 p, int seg)
    {
        if (InsidePlot(p))
        {
            // The point is only kept when it carries on an outside journey. Dropping _lastTrail
            // means later samples inside start journeys that add nothing here.
            if (_lastTrail.ContainsKey(k)) AddTrail(p, seg);
            _lastTrail.Remove(k); _lastInside[k] = p;
            return;
        }
        // The last point inside is joined to the new journey only when within 8 m, so an inside
        // point from far away isn't joined.
        if (_lastInside.Remove(k, out var ip) && !_lastTrail.ContainsKey(k) && math.distance(ip, p) <= 8f)
            AddTrail(ip, seg);
        AddTrail(p, seg); _lastTrail[k] = (p, seg, Now);
    }
    // whether a point is inside some castle's plot, remembered per 2 m cell for a minute:
    static bool InsidePlot(float3 p)
    {
        // The whole cache is dropped each minute, so plots that change are picked up within that
        // time.
        if (Now - _insidePlotAt > 60) { _insidePlot.Clear(); _insidePlotAt = Now; }
        // For example, x = -0.5 and z = 3.9 give the 2 m cell (-1, 1).
        var blk = ((int)math.floor(p.x / 2), (int)math.floor(p.z / 2));
        if (_insidePlot.TryGetValue(blk, out var inside)) return inside;
        return _insidePlot[blk] = InsidePlotNow(p);
    }
    // whether a point is within the plot of any castle whose heart is within 250 m:
    static bool InsidePlotNow(float3 p)
    {
        var xz = XZ(p);
        foreach (var (ch, _, _, pos) in PlayerHearts()) { if (math.distancesq(XZ(pos), xz) > 250f * 250f) continue; if (InTerritoryOf(ch, p)) return true; }
        return false;
    }
    // whether a character is in bat form (flying, so where it is isn't a walked path):
    static bool InBatForm(Entity ch)
    {
        try { return ch != Entity.Null && HasBuff(ch, BatFlightBuff, out _); } catch { return false; }
    }
    // where the army forms up: where the latest walked path within 150 m of the heart came into the territory, the first
    // point on open ground at least 5 m back along it from there. Null when there's no such point.
    float3? EntryFormUp(Siege s)
    {
        var tr = SiegeTrail(s);
        try
        {
            // The loop stops at 1 because each point is compared with the one before it. It is
            // looking for a step from outside the territory to inside it within one journey.
            for (int i = tr.Count - 1; i > 0; i--)
            {
                var (p, seg) = tr[i];
                if (tr[i - 1].Item2 != seg || math.distance(new float2(p.x, p.z), new float2(s.Home.x, s.Home.z)) > 150f || !InTerritory(s, p) || InTerritory(s, tr[i - 1].Item1)) continue;
                float len = 0; var prev = tr[i - 1].Item1; float3? on = null;
                // The length counts points skipped as off limits too. If 5 m is never reached, the
                // furthest open point back along the journey is used.
                for (int j = i - 1; j >= 0 && tr[j].Item2 == seg; j--)
                {
                    var q = tr[j].Item1;
                    len += math.distance(prev, q); prev = q;
                    if (NoGo(s, q) || OnBuilding(s, q)) continue;
                    on = q;
                    if (len >= 5.0f) break; // at least 5 m back along the path
                }
                // When this entry has no open point behind it, an earlier entry is tried.
                if (on != null) { Plugin.Dbg($"PVESieges: army forms up where you last entered the territory ({math.distance(on.Value, s.Home):F0} m from the heart)."); return on; }
            }
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: entry form-up failed: {e.Message}"); }
        return null;
    }
    // a point on a walked path that passed by a door: at least want metres along it from the door, further from the heart
    // than the door and on open ground:
    float3? TrailOut(Siege s, float3 door, float want, out float walked)
    {
        static float2 F(float3 p) => new(p.x, p.z);
        var tr = SiegeTrail(s);
        walked = 0;
        var hd = math.distance(F(door), F(s.Home));
        for (int i = tr.Count - 1; i >= 0; i--) // the path's points near the door, last one first, looking both ways along it
        {
            var (p, seg) = tr[i];
            // A point counts as near the door within 3 m across and 2.5 m in height.
            if (math.distance(F(p), F(door)) > 3f || math.abs(p.y - door.y) > 2.5f) continue; // the ground walked there
            foreach (var dir in new[] { +1, -1 })
            {
                float len = 0; var pp = p;
                for (int j = i + dir; j >= 0 && j < tr.Count && tr[j].Item2 == seg; j += dir)
                {
                    var q = tr[j].Item1;
                    len += math.distance(pp, q); pp = q; // the length walked from the door
                    // The path turned more than 1 m back towards the heart than the door is.
                    if (math.distance(F(q), F(s.Home)) < hd - 1f) break; // back towards the heart
                    if (len >= want && math.distance(F(q), F(s.Home)) > hd + 3f && !OnBuilding(s, q) && !NoGo(s, q)) { walked = len; return q; }
                    // Searching along a path gives up after 160 m.
                    if (len > 160) break;
                }
            }
        }
        return null;
    }
    // the form-up point moved off cliffs to open ground, kept while the point it was worked out for hasn't moved:
    float3 FormUpPoint(Siege s)
    {
        var raw = FormUpPointRaw(s);
        // A raw point that moved less than 1 m reuses the spot already worked out.
        if (s.OpenFor.HasValue && math.distancesq(s.OpenFor.Value, raw) < 1f) return s.OpenAt;
        try
        {
            var adj = AwayFromCliffs(s, raw);
            s.OpenFor = raw; s.OpenAt = adj;
            if (math.distancesq(adj, raw) > 0.01f) Plugin.Dbg($"PVESieges: the form-up spot had no {Settings.F("SpawnSquare"):0} x {Settings.F("SpawnSquare"):0} m of open ground round it; moved {math.distance(XZ(adj), XZ(raw)):F1} m to open ground.");
            return adj;
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: keeping the form-up spot off cliffs failed: {e.Message}"); return raw; }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CastleSieges;

/// <summary>
/// Where does the mod's time go? Every minute we print how many milliseconds each part of it used, and we name any frame where the mod took
/// SpikeMs or more. Nothing here writes to the save.
///
/// HOW TO TIME A PART:
///   - A code path has to be wrapped to be timed. Wrap big chunks, not every line: a wrapped part collects a run count, a total and a worst-case time.
///     A part that runs inside another part's window must say which part it is within, or the report lists both side by side as if
///     both had time of their own.
///       _ms = Prof.Start();  … the code …  Prof.Stop("the decide pass", _ms);
///   - Code that runs every frame from a Harmony hook adds its time to the current frame:
///       [HarmonyPrefix]  public static void Pre()  { _ms = Prof.Start(); }
///       [HarmonyPostfix] public static void Post() { Prof.AddToFrame(_ms); }
///   - FrameBegin() at the start and FrameEnd() at the end of each frame, on the main thread; MaybeReport() once per frame.
///   - Nothing is measured while On is false.
/// </summary>
internal static class Prof
{
    /// <summary>Whether profiling is switched on.</summary>
    public static bool On;

    /// <summary>
    /// How many milliseconds of the mod's own time in one frame count as a spike. Zero means every frame is a spike.
    /// </summary>
    public static float SpikeMs = 5f;
    /// <summary>This minute's totals per part, in Stopwatch ticks. Cleared after each report.</summary>
    private static readonly Dictionary<string, Part> Parts = [];
    /// <summary>
    /// All-time totals since the mod started. These are never reset.
    /// </summary>
    private static readonly Dictionary<string, Part> AllTime = [];
    /// <summary>What this frame has taken so far, by name, ticks. Stop() adds to the entries and FrameEnd() clears them.</summary>
    private static readonly Dictionary<string, long> ThisFrame = [];
    /// <summary>When MaybeReport() prints the minute's totals next. Negative until the first frame with profiling on schedules it.</summary>
    private static float _nextReport = -1f;

    /// <summary>
    /// Zero means no frame is open. Only FrameBegin() sets it.
    /// </summary>
    private static long _frameStart;
    private static long _frameTicks;
    private static long _worstFrame;
    /// <summary>
    /// Hook time piles up here until FrameEnd() adds it to the frame and zeroes it.
    /// </summary>
    private static long _hookTicks;
    private static int _frames;

    /// <summary>The slowest frame and the slowest single run since the mod started, with what and when.</summary>
    private static long _recordFrame;
    /// <summary>
    /// These stay empty until the first frame or run sets a record.
    /// </summary>
    private static string _recordFrameWhat = "";
    private static string _recordFrameWhen = "";
    private static long _recordRun;
    private static string _recordRunWhat = "";
    private static string _recordRunWhen = "";

    /// <summary>
    /// When FrameEnd() last printed a spike. At most one spike line is printed per second, so a slowdown that lasts several frames
    /// does not fill the log.
    /// </summary>
    private static float _lastSpikeLog = -10f;
    /// <summary>Spikes this minute, since the start, and the ones not printed since the last spike line.</summary>
    private static int _spikesThisMinute;
    private static int _spikesAllTime;
    private static int _spikesHeld;

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. For example, with a frequency of 10 000 000, 25
    /// 000 ticks is 2.5 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    /// <summary>The time of day, for the records.</summary>
    private static string Clock() => DateTime.Now.ToString("HH:mm:ss");

    /// <summary>Starts timing. Returns 0 when profiling is off.</summary>
    public static long Start() => On ? Stopwatch.GetTimestamp() : 0;

    /// <summary>Adds to the all-time totals, to this minute's totals, and to this frame's parts (for the possible spike report).</summary>
    public static void Stop(string name, long t0, string within = null)
    {
        if (!On || t0 == 0) return;                              // profiling off, or started while off: nothing to measure
        long dt = Stopwatch.GetTimestamp() - t0;
        Add(Parts, name, dt, within);                            // this minute
        Add(AllTime, name, dt, within);                          // since the mod started
        ThisFrame[name] = (ThisFrame.TryGetValue(name, out long f) ? f : 0) + dt; // this frame, for the spike line
        if (dt > _recordRun) { _recordRun = dt; _recordRunWhat = name; _recordRunWhen = Clock(); }
    }

    private sealed class Part { public long Ticks, Worst; public int Runs; public string Within; } // Within: the part this one is counted inside — see Stop()
    private static void Add(Dictionary<string, Part> into, string name, long dt, string within)
    {
        // Within is taken only the first time a name is seen in each dictionary. Later calls with
        // a different within do not change it, and IsInner() goes by the all-time entry.
        if (!into.TryGetValue(name, out Part p)) into[name] = p = new Part { Within = within };
        p.Ticks += dt;
        p.Runs++;
        if (dt > p.Worst) p.Worst = dt;
    }

    /// <summary>
    /// Whether a part is counted inside another part's window.
    /// </summary>
    private static bool IsInner(string name) => AllTime.TryGetValue(name, out var p) && p.Within != null;

    /// <summary>
    /// Starts counting this frame. Call once per frame, before anything else of the mod runs.
    /// </summary>
    public static void FrameBegin() { if (On) _frameStart = Stopwatch.GetTimestamp(); }

    /// <summary>
    /// Adds what a Harmony-hooked method took since Start() to the current frame.
    /// </summary>
    public static void AddToFrame(long t0) { if (On && t0 != 0) _hookTicks += Stopwatch.GetTimestamp() - t0; }

    /// <summary>
    /// Adds up the frame, logs it if it is a spike, and resets ThisFrame for the next one.
    /// Call once per frame, on the main thread.
    /// </summary>
    public static void FrameEnd(float now)
    {
        // This also catches a frame that was already under way when profiling was switched on,
        // since FrameBegin() left _frameStart at zero.
        if (!On || _frameStart == 0)
        {
            ThisFrame.Clear();      // no frame was started: drop what was timed
            _hookTicks = 0;
            return;
        }
        // A frame's cost is the span from FrameBegin() to now plus whatever hooks added through
        // AddToFrame(). If Stopwatch.Frequency is 10 000 000, a 20 000-tick span plus 10 000 hook
        // ticks gives 30 000 ticks, or 3 ms.
        long df = Stopwatch.GetTimestamp() - _frameStart + _hookTicks;
        _hookTicks = 0;
        // Zero marks "no frame open", so a second FrameEnd() without a FrameBegin() takes the
        // early return and drops what was timed.
        _frameStart = 0;
        _frameTicks += df;
        _frames++;
        if (df > _worstFrame) _worstFrame = df;

        if (df > _recordFrame)
        {
            // name the biggest part of the record frame that is not counted inside another
            var top = ThisFrame.Where(kv => !IsInner(kv.Key)).OrderByDescending(kv => kv.Value).FirstOrDefault();
            _recordFrame = df;
            _recordFrameWhen = Clock();
            // FirstOrDefault on an empty sequence gives a pair with a null key, which happens when
            // nothing was timed or every part was inner.
            _recordFrameWhat = top.Key != null ? $"mostly {top.Key} {Ms(top.Value):F2} ms" : "no single part";
        }

        if (Ms(df) >= SpikeMs)
        {
            _spikesThisMinute++;
            _spikesAllTime++;
            // At most once per second. The counts above still count every spike, and the next printed one carries how many were held back.
            if (now - _lastSpikeLog >= 1f)
            {
                _lastSpikeLog = now;
                // Inner parts are not filtered out here. They are listed with their outer part
                // instead, and only the four largest by ticks are shown.
                var biggest = ThisFrame.OrderByDescending(kv => kv.Value).Take(4);
                string heldUp = _spikesHeld > 0 ? $" ({_spikesHeld} more spike(s) in the second before)" : "";
                Plugin.L.LogInfo($"PVESieges: [ms] spike: the mod took {Ms(df):F2} ms this frame (SpikeMs {SpikeMs:0.#}); biggest: {
                    (biggest.Any() ? string.Join(", ", biggest.Select(kv => $"{kv.Key}{(IsInner(kv.Key) ? $" (within {AllTime[kv.Key].Within})" : "")} {Ms(kv.Value):F2} ms")) : "nothing timed")}{heldUp}.");
                // The held-back count goes out with this line, so it starts again from zero.
                _spikesHeld = 0;
            }
            else _spikesHeld++;
        }

        ThisFrame.Clear();
    }

    /// <summary>
    /// Call once per frame. While profiling is on, prints the minute's totals every 60 seconds; while it is off,
    /// throws away what accumulated so the next report starts fresh.
    /// </summary>
    public static void MaybeReport(float now)
    {
        // Only the minute's figures are cleared. AllTime, the records and the all-time spike count
        // survive switching profiling off and on.
        if (!On)
        {
            // profiling is off: throw away what accumulated and start counting again when it is switched on
            Parts.Clear();
            _frameTicks = _worstFrame = 0;
            _frames = _spikesThisMinute = 0;
            _nextReport = -1f;
            return;
        }
        // The first report therefore comes 60 seconds after profiling is switched on, not at once.
        if (_nextReport < 0) { _nextReport = now + 60f; return; }     // first frame with profiling on: start counting, print next time
        if (now < _nextReport) return;
        // The next report is counted from this frame, not from the one scheduled, so a late frame
        // pushes every later report back.
        _nextReport = now + 60f;

        // With no frames counted, the average shows 0 instead of dividing by zero.
        Plugin.L.LogInfo($"PVESieges: [ms] last 60 s: {Ms(_frameTicks):F1} ms in all over {_frames} frames (avg {(_frames > 0 ? Ms(_frameTicks) / _frames : 0):F3} ms per frame, worst frame {Ms(_worstFrame):F2} ms, {_spikesThisMinute} spike(s) of {SpikeMs:0.#} ms or more).");
        // a part counted inside another is marked as such, so its time is not read as extra
        foreach (var kv in Parts.OrderByDescending(kv => kv.Value.Ticks))
            Plugin.L.LogInfo($"PVESieges: [ms]   {kv.Key}{(kv.Value.Within != null ? $" (within {kv.Value.Within})" : "")}: {Ms(kv.Value.Ticks):F1} ms in {kv.Value.Runs} run(s), worst {Ms(kv.Value.Worst):F2} ms");

        // the castle scans summed up
        var scans = Parts.Where(kv => kv.Key.StartsWith("castle scan:")).ToList();
        if (scans.Count > 0)
        {
            // the door, heart floor and surrounding structure scans are left out of the total
            long scanTotal = scans.Where(kv => !kv.Key.Contains("doors of a raided castle") && !kv.Key.Contains("heart floor") && !kv.Key.Contains("structure around")).Sum(kv => kv.Value.Ticks);
            // The run count and the worst single scan still cover every castle scan, including the
            // three left out of the total.
            Plugin.L.LogInfo($"PVESieges: [ms] castle scans: {Ms(scanTotal):F1} ms in all in {scans.Sum(kv => kv.Value.Runs)} run(s), worst single scan {Ms(scans.Max(kv => kv.Value.Worst)):F2} ms.");
        }
        // the biggest part this minute that is not counted inside another
        var top = Parts.Where(kv => kv.Value.Within == null).OrderByDescending(kv => kv.Value.Ticks).FirstOrDefault();
        if (top.Key != null)
            Plugin.L.LogInfo($"PVESieges: [ms] highest generator this minute: {top.Key} ({Ms(top.Value.Ticks):F1} ms, {(_frameTicks > 0 ? 100d * top.Value.Ticks / _frameTicks : 0):F0}% of the mod's time).");

        // since the start: the biggest part, the slowest single run and the worst frame
        var slowest = AllTime.Where(kv => kv.Value.Within == null).OrderByDescending(kv => kv.Value.Ticks).FirstOrDefault();
        if (slowest.Key != null)
            Plugin.L.LogInfo($"PVESieges: [ms] since start: highest generator {slowest.Key} ({Ms(slowest.Value.Ticks):F0} ms in {slowest.Value.Runs} runs); slowest single run {_recordRunWhat} {Ms(_recordRun):F2} ms at {_recordRunWhen}; worst frame {Ms(_recordFrame):F2} ms at {_recordFrameWhen} ({_recordFrameWhat}); {_spikesAllTime} spike(s).");

        // Reset after printing so that each report covers only its own 60 seconds. AllTime and the
        // records are kept.
        Parts.Clear();
        _frameTicks = _worstFrame = 0;
        _frames = _spikesThisMinute = 0;
    }
}

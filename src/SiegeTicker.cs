/*
 * Each frame, this calls Plugin.OldCopyRunning once, then ticks one lazily created SiegeDirector
 * unless Plugin.Off is set.
 */
using System;
using UnityEngine;

namespace CastleSieges;

public class SiegeTicker : MonoBehaviour
{
    /// <summary>
    /// Static, so all tickers share one director.
    /// </summary>
    static SiegeDirector director;
    private bool _checkedOld = false;

    public SiegeTicker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        if (!_checkedOld)
        {
            _checkedOld = true;
            Plugin.OldCopyRunning();
        }

        if (Plugin.Off) return;
        (director ?? (director = new())).Tick();
    }
}

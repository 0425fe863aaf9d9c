/*
 * Declares three private enums nested in the partial SiegeDirector class, naming states its other
 * parts use; being private, they are visible only inside that class.
 */
using ProjectM;
using ProjectM.Network;
using ProjectM.Gameplay.Systems;
using ProjectM.CastleBuilding;
using ProjectM.Physics;
using ProjectM.Shared;
using ProjectM.Pathfinding;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace CastleSieges;

public partial class SiegeDirector
{
    private enum Lead
    {
        Moving,
        AtDoor,
        Arrived
    }

    private enum Phase
    {
        Warning,
        Spawning,
        Fighting,
        Gap,
        Done
    }

    /// <summary>
    /// Step repeats Lead's Moving and AtDoor names but is a separate type, so values of one never
    /// convert implicitly to the other.
    /// </summary>
    private enum Step
    {
        Moving,
        AtDoor,
        NoWay
    }
}

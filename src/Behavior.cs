using ProjectM;
using Unity.Entities;
using Unity.Transforms;

namespace CastleSieges.Import;

internal static class Behavior
{
    // Whether a character is in the world to be raided: it exists, stands somewhere and isn't dead.
    public static bool Spawnable(Entity ch) =>
        Ecs.EM.Exists(ch) && Ecs.Has<Translation>(ch) && !Ecs.Has<Dead>(ch)
        && !(Ecs.Has<Health>(ch) && Ecs.Read<Health>(ch).IsDead);
}

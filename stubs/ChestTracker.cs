// Stand-in for the chest tracker mod (GorilaChestMod.ContainerTracker): it tells whether a player may
// use a chest it tracks, which is any chest not in use. Written from src/Compat's calls.
namespace GorilaChestMod
{
    public static class ContainerTracker
    {
        public static bool IsUsable(Container container, long playerId) => container && !container.IsInUse();
    }
}

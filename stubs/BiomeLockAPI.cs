// Stand-in for the API of the BiomeLock plug-in: a progression key counts as unlocked when the world
// holds it as a global key.
namespace BiomeLockAPI
{
    public static class API
    {
        public static bool HasProgressionKey(string key) => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key);
    }
}

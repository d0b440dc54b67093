using HarmonyLib;

namespace SphereOpt;

[HarmonyPatch]
internal static class DismantledSails
{
    [HarmonyPatch]
    internal static class Swarm
    {
    }
}

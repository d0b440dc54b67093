// Stand-in for Unity's player loop: the stand-in's host loop, which the example and the tests call to run frames.
namespace UnityEngine;

public static class Host
{
    // One frame: Time advances by 1/60 s, LateUpdate runs on every live, enabled behaviour whose GameObject is
    // active in the hierarchy, then the Destroy calls made so far take effect.
    public static void RunFrame()
    {
        Time.frameCount++;
        Time.time += Time.deltaTime;
        Time.unscaledTime += Time.deltaTime;
        foreach (MonoBehaviour b in Object.Live.ToArray())
            if (b && b.enabled && b.gameObject.activeInHierarchy) Object.Call(b, "LateUpdate");
        Object.FlushDestroys();
    }
}

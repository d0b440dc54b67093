using UnityEngine;

namespace SphereOpt;

public class InstDysonShellLayer
{
    public struct HexData
    {
        public Vector3 pos;
    }

    public const int HEXDATA_STRIDE = 12;

    public void UpdateColor(int shellId, Color32 color)
    {
    }
}

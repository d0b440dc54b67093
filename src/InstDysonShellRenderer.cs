using UnityEngine;

namespace SphereOpt;

public class InstDysonShellRenderer
{
    public static Shader CompletedShellShader;

    public InstDysonShellRenderer(DysonSphere sphere)
    {
    }

    public InstDysonShellLayer getInstShellLayer(int layerId) => null;

    public void Draw(ERenderPlace place)
    {
    }
}

// Stand-in for the game's code: the Dyson sphere, its layers, nodes, frames, shells, rockets and renderers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DysonSphere
{
    public static ERenderPlace renderPlace;
    public StarData starData;
    public DysonSwarm swarm;
    public DysonSphereSegmentRenderer modelRenderer;
    public DysonRocketRenderer rocketRenderer;
    public DysonSphereLayer[] layersIdBased = new DysonSphereLayer[11];
    public long energyGenPerNode, energyGenPerFrame, energyGenPerShell, energyGenCurrentTick, energyGenShells;
    public bool needRecalculatePower;
    public DysonNodeRData[] nrdPool = new DysonNodeRData[64];
    public int nrdCursor = 1;
    public ComputeBuffer nrdBuffer;
    public DysonRocket[] rocketPool = new DysonRocket[64];
    public int rocketCursor = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(GameData data, StarData star)
    {
        starData = star;
        // The base rates scaled by the star's luminosity.
        energyGenPerNode = (long)(30000 * star.dysonLumino);
        energyGenPerFrame = (long)(20000 * star.dysonLumino);
        energyGenPerShell = (long)(500 * star.dysonLumino);
        needRecalculatePower = true;
        nrdBuffer = new ComputeBuffer(nrdPool.Length, 40);
        swarm = new DysonSwarm { dysonSphere = this, starData = star };
        modelRenderer = new DysonSphereSegmentRenderer { dysonSphere = this };
        rocketRenderer = new DysonRocketRenderer { dysonSphere = this };
    }

    public DysonSphereLayer AddLayer(float orbitRadius, Quaternion orbitRotation)
    {
        int id = 1;
        while (layersIdBased[id] != null) id++;
        return layersIdBased[id] = new DysonSphereLayer { dysonSphere = this, id = id, orbitRadius = orbitRadius, orbitRotation = orbitRotation };
    }

    public DysonNode FindNode(int layerId, int nodeId)
    {
        DysonSphereLayer layer = layerId > 0 && layerId < layersIdBased.Length ? layersIdBased[layerId] : null;
        DysonNode node = layer != null && nodeId > 0 && nodeId < layer.nodeCursor ? layer.nodePool[nodeId] : null;
        return node?.id == nodeId ? node : null;
    }

    public int AddNodeRData(DysonNode node)
    {
        if (nrdCursor == nrdPool.Length)
        {
            System.Array.Resize(ref nrdPool, nrdCursor * 2);
            nrdBuffer.Release();
            nrdBuffer = new ComputeBuffer(nrdPool.Length, 40);
        }
        nrdPool[nrdCursor] = new DysonNodeRData { layerId = node.layerId, id = node.id, pos = node.pos };
        return nrdCursor++;
    }

    // The first node that still needs structure points beyond the rockets already sent to it.
    public DysonNode GetAutoNode()
    {
        foreach (DysonSphereLayer layer in layersIdBased)
            for (int i = 1; layer != null && i < layer.nodeCursor; i++)
                if (layer.nodePool[i] is DysonNode node && node.id == i && node.sp + node.spOrdered < node.spMax) return node;
        return null;
    }

    public int AddDysonRocket(DysonRocket rocket, DysonNode node)
    {
        Pool.Grow(ref rocketPool, rocketCursor);
        rocket.id = rocketCursor;
        rocket.layerId = node.layerId;
        rocket.nodeId = node.id;
        rocket.pos = rocket.uBegin;
        rocketPool[rocketCursor] = rocket;
        node.spOrdered++;
        return rocketCursor++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeGameTick(long time)
    {
        if (needRecalculatePower)
        {
            energyGenShells = 0;
            foreach (DysonSphereLayer layer in layersIdBased)
                for (int i = 1; layer != null && i < layer.shellCursor; i++)
                    energyGenShells += (layer.shellPool[i]?.cellPoint ?? 0) * energyGenPerShell;
            needRecalculatePower = false;
        }
        long energy = energyGenShells;
        foreach (DysonSphereLayer layer in layersIdBased)
            for (int i = 1; layer != null && i < layer.nodeCursor; i++)
                if (layer.nodePool[i] is DysonNode node && node.id == i)
                    energy += node.EnergyGenCurrentTick((int)energyGenPerNode, (int)energyGenPerFrame);
        energyGenCurrentTick = energy;
    }

    // Rockets fly to their node and add a structure point there; node progress goes up to the GPU.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
        for (int i = 1; i < rocketCursor; i++)
        {
            ref DysonRocket rocket = ref rocketPool[i];
            if (rocket.id != i) continue;
            DysonNode node = FindNode(rocket.layerId, rocket.nodeId);
            if (node == null) { rocket.id = 0; continue; }
            rocket.t += 0.01f;
            rocket.pos = rocket.uBegin + (starData.uPosition + layersIdBased[rocket.layerId].orbitRotation * node.pos - rocket.uBegin) * rocket.t;
            if (rocket.t < 1f) continue;
            node.spOrdered--;
            if (node.sp < node.spMax) node.sp++;
            rocket.id = 0;
        }
        while (rocketCursor > 1 && rocketPool[rocketCursor - 1].id == 0) rocketCursor--;
        for (int i = 1; i < nrdCursor; i++)
            if (FindNode(nrdPool[i].layerId, nrdPool[i].id) is DysonNode node) nrdPool[i].progress = node.sp / (float)node.spMax;
        nrdBuffer.SetData(nrdPool);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawModel()
    {
        DeepProfiler.BeginSample(DPEntry.DysonSphere, -1, 0L);
        for (int i = 1; i < nrdCursor; i++)
        {
            ref DysonNodeRData rdata = ref nrdPool[i];
            if (rdata.layerId == 0) continue;
            DysonNode node = FindNode(rdata.layerId, rdata.id);
            if (node == null) continue;
            Color color = node.color;
            Color.RGBToHSV(color, out float h, out float s, out float v);
            rdata.color = new Vector4(h, s, v, color.a);
        }
        nrdBuffer.SetData(nrdPool);
        Shader.SetGlobalInt("_Global_DS_RenderPlace", (int)renderPlace);
        modelRenderer.DrawModels(renderPlace);
        DeepProfiler.EndSample(DPEntry.DysonSphere);
    }
}

public partial class DysonSphereLayer
{
    public DysonSphere dysonSphere;
    public int id;
    public float orbitRadius;
    public Quaternion orbitRotation;
    public DysonNode[] nodePool = new DysonNode[16];
    public DysonFrame[] framePool = new DysonFrame[16];
    public DysonShell[] shellPool = new DysonShell[16];
    public int nodeCursor = 1, frameCursor = 1, shellCursor = 1;

    // Adds a node on the layer in the direction of pos and returns its id.
    public int NewDysonNode(Vector3 pos)
    {
        Pool.Grow(ref nodePool, nodeCursor);
        DysonNode node = nodePool[nodeCursor] = new DysonNode { id = nodeCursor, layerId = id, pos = pos.normalized * orbitRadius };
        node.rid = dysonSphere.AddNodeRData(node);
        return nodeCursor++;
    }

    public int NewDysonFrame(int nodeAId, int nodeBId)
    {
        Pool.Grow(ref framePool, frameCursor);
        DysonFrame frame = framePool[frameCursor] = new DysonFrame { id = frameCursor, layerId = id, nodeA = nodePool[nodeAId], nodeB = nodePool[nodeBId] };
        frame.nodeA.frames.Add(frame);
        frame.nodeB.frames.Add(frame);
        return frameCursor++;
    }

    public int NewDysonShell(int[] nodeIds)
    {
        Pool.Grow(ref shellPool, shellCursor);
        DysonShell shell = shellPool[shellCursor] = new DysonShell { id = shellCursor, layerId = id, dysonSphere = dysonSphere };
        foreach (int nodeId in nodeIds) shell.nodes.Add(nodePool[nodeId]);
        shell.GenerateGeometry(); shell.GenerateModelObjects();
        dysonSphere.needRecalculatePower = true;
        return shellCursor++;
    }
}

public partial class DysonNode
{
    public int id, layerId, rid, sp, spMax = 30, spOrdered;
    public Vector3 pos;
    public Color32 color;
    public List<DysonFrame> frames = new List<DysonFrame>();

    // The node's power this tick, its own points and its end of each frame, summed in int as the game does.
    public int EnergyGenCurrentTick(int nodeRate, int frameRate)
    {
        int energy = sp * nodeRate;
        foreach (DysonFrame frame in frames) energy += (frame.nodeA == this ? frame.spA : frame.nodeB == this ? frame.spB : 0) * frameRate;
        return energy;
    }
}

public partial class DysonFrame
{
    public int id, layerId, spA, spB;
    public DysonNode nodeA, nodeB;
}

public partial class DysonShell
{
    public int id, layerId, cellPoint;
    public Color32 color;
    public DysonSphere dysonSphere;
    public List<DysonNode> nodes = new List<DysonNode>();
    public Mesh mesh;

    // The game's own shell mesh: a fan over the shell's nodes in layer space.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateModelObjects()
    {
        Vector3[] vertices = new Vector3[nodes.Count];
        List<int> triangles = new List<int>();
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = nodes[i].pos;
            if (i > 1) triangles.AddRange(new[] { 0, i - 1, i });
        }
        mesh = new Mesh { vertices = vertices, triangles = triangles.ToArray() };
    }
}

public struct DysonNodeRData
{
    public Vector3 pos;
    public float progress;
    public int layerId, id;
    public Vector4 color;
}

public struct DysonRocket
{
    public int id, layerId, nodeId;
    public float t;
    public Vector3 uBegin, pos;
}

public partial class DysonSphereSegmentRenderer
{
    public DysonSphere dysonSphere;

    // Draws the nodes and frames instanced and each shell's own mesh.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawModels(ERenderPlace place)
    {
        BuiltinConfig builtin = Configs.builtin;
        DysonSphere sphere = dysonSphere;
        Bounds bounds = new Bounds(sphere.starData.uPosition, Vector3.one * 200000f);
        Graphics.DrawProcedural(builtin.dysonNodeMat, bounds, MeshTopology.Triangles, 24, sphere.nrdCursor);
        foreach (DysonSphereLayer layer in sphere.layersIdBased)
        {
            if (layer == null) continue;
            Graphics.DrawProcedural(builtin.dysonFrameMat, bounds, MeshTopology.Triangles, 24, layer.frameCursor);
            Matrix4x4 matrix = Matrix4x4.TRS(sphere.starData.uPosition, layer.orbitRotation, Vector3.one);
            for (int i = 1; i < layer.shellCursor; i++)
                if (layer.shellPool[i] is DysonShell shell && shell.id == i && shell.mesh != null) Graphics.DrawMesh(shell.mesh, matrix, builtin.dysonShellMat, 0);
        }
    }
}

public partial class DysonRocketRenderer
{
    public DysonSphere dysonSphere;
    public int rocketCount;
    public Vector4[] rocketData = new Vector4[0];

    // Collects the sphere's flying rockets.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(ERenderPlace place)
    {
        rocketCount = 0;
        DysonSphere sphere = dysonSphere;
        if (sphere == null || sphere.rocketCursor <= 1) return;
        if (rocketData.Length < sphere.rocketCursor) rocketData = new Vector4[sphere.rocketCursor];
        for (int i = 1; i < sphere.rocketCursor; i++)
        {
            ref DysonRocket rocket = ref sphere.rocketPool[i];
            if (rocket.id == i) rocketData[rocketCount++] = new Vector4(rocket.pos.x, rocket.pos.y, rocket.pos.z, rocket.t);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw(ERenderPlace place)
    {
        if (rocketCount > 0)
            Graphics.DrawProcedural(Configs.builtin.dysonRocketMat, new Bounds(dysonSphere.starData.uPosition, Vector3.one * 200000f), MeshTopology.Triangles, 24, rocketCount);
    }
}

// The game's material preload: the materials saved here are kept for the session.
public partial class VFPreload
{
    public static readonly List<Material> materials = new List<Material>();
    static bool preloaded;

    public static void Preload()
    {
        if (preloaded) return;
        preloaded = true;
        SaveMaterial(Configs.builtin.dysonShellMat);
        SaveMaterials(new[] { Configs.builtin.dysonNodeMat, Configs.builtin.dysonFrameMat });
        foreach (ModelProto model in LDB.models.dataArray) SaveMaterials(model.prefabDesc.lodMaterials);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveMaterial(Material mat) { if (mat != null) materials.Add(mat); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveMaterials(Material[] mats) { foreach (Material mat in mats) SaveMaterial(mat); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveMaterials(Material[][] mats) { foreach (Material[] lod in mats) if (lod != null) SaveMaterials(lod); }
}

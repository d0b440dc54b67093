// Stand-in for the game's code: sail expiry and slot recycling in the swarm, and dismantling sphere parts and layers,
// whose structure points go back to the swarm as sails.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DysonSwarm
{
    public int[] sailRecycle = new int[64];
    public int sailRecycleCursor;
    // Ticks a sail stays in orbit.
    public int sailLife = 18000;

    // Expired sails leave orbit; their slots go to the free list that AddSolarSail takes from first.
    void RemoveExpiredSails(long time)
    {
        for (int i = 1; i < sailCursor; i++)
        {
            if (sailPool[i].id != i || sailPool[i].expiry > time) continue;
            sailPool[i].id = 0;
            Pool.Grow(ref sailRecycle, sailRecycleCursor);
            sailRecycle[sailRecycleCursor++] = i;
        }
    }
}

public partial class DysonSphere
{
    // A whole layer goes part by part: shells, frames, then nodes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveLayer(int id)
    {
        DysonSphereLayer layer = layersIdBased[id];
        for (int i = 1; i < layer.shellCursor; i++) if (layer.shellPool[i] != null) layer.RemoveDysonShell(i);
        for (int i = 1; i < layer.frameCursor; i++) if (layer.framePool[i] != null) layer.RemoveDysonFrame(i);
        for (int i = 1; i < layer.nodeCursor; i++) if (layer.nodePool[i] != null) layer.RemoveDysonNode(i);
        layersIdBased[id] = null;
    }

    // The node render data made anew from the live nodes and uploaded, as after each node removal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildNodeRData()
    {
        nrdCursor = 1;
        foreach (DysonSphereLayer layer in layersIdBased)
            for (int i = 1; layer != null && i < layer.nodeCursor; i++)
                if (layer.nodePool[i] is DysonNode node) node.rid = AddNodeRData(node);
        nrdBuffer.SetData(nrdPool);
    }
}

public partial class DysonSphereLayer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveDysonNode(int id)
    {
        DysonNode node = nodePool[id];
        nodePool[id] = null;
        ReturnSails(node.sp, node.pos);
        dysonSphere.RebuildNodeRData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveDysonFrame(int id)
    {
        DysonFrame frame = framePool[id];
        framePool[id] = null;
        frame.nodeA.frames.Remove(frame);
        frame.nodeB.frames.Remove(frame);
        ReturnSails(frame.spA + frame.spB, (frame.nodeA.pos + frame.nodeB.pos) / 2);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveDysonShell(int id)
    {
        DysonShell shell = shellPool[id];
        shellPool[id] = null;
        dysonSphere.needRecalculatePower = true;
        ReturnSails(shell.cellPoint, shell.nodes[0].pos);
    }

    // Each structure point of a removed part goes back to orbit as one sail at the part's place.
    void ReturnSails(int count, Vector3 pos)
    {
        for (int i = 0; i < count; i++)
            dysonSphere.swarm.AddSolarSail(new DysonSail { pos = dysonSphere.starData.uPosition + orbitRotation * pos });
    }
}

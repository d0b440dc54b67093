// Stand-in for the game's code: the solar sail swarm, its sail bullets and their drawing.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DysonSwarm
{
    public DysonSphere dysonSphere;
    public StarData starData;
    public DysonSail[] sailPool = new DysonSail[64];
    public SailBullet[] bulletPool = new SailBullet[64];
    public int sailCursor = 1, bulletCursor = 1, nearCount;
    public float nearDistance = 2000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddSolarSail(DysonSail sail)
    {
        int id = sailRecycleCursor > 0 ? sailRecycle[--sailRecycleCursor] : sailCursor++;
        Pool.Grow(ref sailPool, id);
        sail.id = id;
        sail.expiry = GameMain.gameTick + sailLife;
        sailPool[id] = sail;
        return id;
    }

    public int AddBullet(SailBullet bullet)
    {
        Pool.Grow(ref bulletPool, bulletCursor);
        bullet.id = bulletCursor;
        bulletPool[bulletCursor] = bullet;
        return bulletCursor++;
    }

    // Bullets fly to their orbit point and become sails there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
        RemoveExpiredSails(time);
        for (int i = 1; i < bulletCursor; i++)
        {
            ref SailBullet bullet = ref bulletPool[i];
            if (bullet.id != i || (bullet.t += 0.02f) < 1f) continue;
            AddSolarSail(new DysonSail { pos = bullet.uEnd });
            bullet.id = 0;
        }
        while (bulletCursor > 1 && bulletPool[bulletCursor - 1].id == 0) bulletCursor--;
    }

    // Counts the sails near the viewer, which the swarm draws once more up close.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispatch_AppendNear(Vector3 viewPos)
    {
        nearCount = 0;
        for (int i = 1; i < sailCursor; i++)
            if (sailPool[i].id == i && (sailPool[i].pos - viewPos).sqrMagnitude < nearDistance * nearDistance) nearCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawModel(ERenderPlace place, Vector3 viewPos)
    {
        Dispatch_AppendNear(viewPos);
        Draw(Configs.builtin.dysonSailMat, sailCursor);
        if (nearCount > 0) Draw(Configs.builtin.dysonSailMat, nearCount);
    }

    // The post pass: the sails' glow and the trails of the bullets in flight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawPost(ERenderPlace place, Vector3 viewPos)
    {
        Draw(Configs.builtin.dysonSailMat, sailCursor);
        Draw(Configs.builtin.dysonBulletMat, bulletCursor);
    }

    void Draw(Material material, int count) =>
        Graphics.DrawProcedural(material, new Bounds(starData.uPosition, Vector3.one * 200000f), MeshTopology.Triangles, 24, count);
}

public struct DysonSail
{
    public int id;
    public Vector3 pos;
    public long expiry;
}

public struct SailBullet
{
    public int id;
    public float t;
    public Vector3 uBegin, uEnd;
}

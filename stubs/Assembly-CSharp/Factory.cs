// Stand-in for the game's code: planet factories, their launchers (rail ejectors and silos) and their drawing.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlanetData
{
    public PlanetFactory factory;
    public FactoryModel factoryModel;
    public bool factoryLoaded, factoryLoading;
}

public partial class PlanetFactory
{
    public int index;
    public GameData gameData;
    public PlanetData planet;
    public FactorySystem factorySystem;
    public EntityData[] entityPool = new EntityData[16];
    public AnimData[] entityAnimPool = new AnimData[16];
    public int entityCursor = 1;
    public VegeData[] vegePool;
    public VeinData[] veinPool;
    public int vegeCursor, veinCursor;

    public void Init(GameData data, PlanetData planet, int index)
    {
        gameData = data;
        this.planet = planet;
        this.index = index;
        factorySystem = new FactorySystem { factory = this };
        vegePool = planet.data.vegePool;
        vegeCursor = planet.data.vegeCursor;
        veinPool = planet.data.veinPool;
        veinCursor = planet.data.veinCursor;
    }

    // Adds a built entity with the components of its item's prefab and returns its id.
    public int AddEntityDataWithComponents(EntityData entity)
    {
        int id = entity.id = entityCursor++;
        Pool.Grow(ref entityPool, id);
        Array.Resize(ref entityAnimPool, entityPool.Length);
        ItemProto item = LDB.items.Select(entity.protoId);
        entity.modelIndex = (short)item.ModelIndex;
        if (item.prefabDesc.isEjector) entity.ejectorId = factorySystem.NewEjectorComponent(id, item.prefabDesc);
        if (item.prefabDesc.isSilo) entity.siloId = factorySystem.NewSiloComponent(id, item.prefabDesc);
        entityPool[id] = entity;
        return id;
    }
}

public struct EntityData
{
    public int id, ejectorId, siloId;
    public short protoId, modelIndex;
}

public struct AnimData
{
    public float time, power;
}

public partial class FactorySystem
{
    public PlanetFactory factory;
    public EjectorComponent[] ejectorPool = new EjectorComponent[8];
    public SiloComponent[] siloPool = new SiloComponent[8];
    public int ejectorCursor = 1, siloCursor = 1;

    public int NewEjectorComponent(int entityId, PrefabDesc desc)
    {
        Pool.Grow(ref ejectorPool, ejectorCursor);
        ejectorPool[ejectorCursor] = new EjectorComponent { id = ejectorCursor, entityId = entityId,
            chargeSpend = desc.ejectorChargeFrame * 10000, coldSpend = desc.ejectorColdFrame * 10000 };
        return ejectorCursor++;
    }

    public int NewSiloComponent(int entityId, PrefabDesc desc)
    {
        Pool.Grow(ref siloPool, siloCursor);
        siloPool[siloCursor] = new SiloComponent { id = siloCursor, entityId = entityId,
            chargeSpend = desc.siloChargeFrame * 10000, coldSpend = desc.siloColdFrame * 10000 };
        return siloCursor++;
    }

    // The launchers run at full power against the sphere and swarm of the planet's star.
    public void GameTick(long time)
    {
        PlanetData planet = factory.planet;
        DysonSphere sphere = factory.gameData.dysonSpheres[planet.star.index];
        for (int i = 1; i < ejectorCursor; i++)
            if (ejectorPool[i].id == i) ejectorPool[i].InternalUpdate(1f, sphere?.swarm, planet.uPosition, factory.entityAnimPool);
        for (int i = 1; i < siloCursor; i++)
            if (siloPool[i].id == i) siloPool[i].InternalUpdate(1f, sphere, planet.uPosition, factory.entityAnimPool);
    }
}

// A launcher with ammunition charges (direction 1) for chargeSpend, fires, then cools (direction -1) for coldSpend.
// Time goes 10000 a tick at full power, twice that when boosted.
public struct EjectorComponent
{
    public int id, entityId, direction, time, chargeSpend, coldSpend, bulletCount;
    public bool fired, boost;

    public void InternalUpdate(float power, DysonSwarm swarm, Vector3 uPos, AnimData[] animPool)
    {
        fired = false;
        int speed = (int)(power * 10000f) * (boost ? 2 : 1);
        if (direction == 1 && (time += speed) >= chargeSpend)
        {
            // The bullet's end point is on a fixed ring of radius 4000 around the star's up axis,
            // at an angle taken from the entity id and the tick. The game's ejector aims at a
            // point on the swarm orbit it is set to.
            float angle = (entityId * 47 + GameMain.gameTick) % 360;
            swarm.AddBullet(new SailBullet { uBegin = uPos, uEnd = swarm.starData.uPosition + Quaternion.AngleAxis(angle, Vector3.up) * new Vector3(4000f, 0, 0) });
            bulletCount--;
            fired = true;
            direction = -1;
            time = coldSpend;
        }
        else if (direction == -1 && (time -= speed) <= 0) time = direction = 0;
        if (direction == 0 && bulletCount > 0 && swarm != null) direction = 1;
        // Charging shows 0..1, the first 60 frames after a shot 10..11, the rest of the cooling -1..0.
        int cooled = coldSpend - time;
        animPool[entityId].time = direction == 1 ? time / (float)chargeSpend : direction == 0 ? 0 : cooled < 600000 ? 10 + cooled / 600000f : -time / (float)coldSpend;
        animPool[entityId].power = power;
    }
}

public struct SiloComponent
{
    public int id, entityId, direction, time, chargeSpend, coldSpend, bulletCount, autoIndex;
    public bool fired, boost;

    // Fires a rocket at the first sphere node that still needs one; cooling shows as -1..0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(float power, DysonSphere sphere, Vector3 uPos, AnimData[] animPool)
    {
        fired = false;
        int speed = (int)(power * 10000f) * (boost ? 2 : 1);
        DysonNode node = sphere?.GetAutoNode();
        if (direction == 1 && (time += speed) >= chargeSpend)
        {
            time = chargeSpend;
            if (node != null)
            {
                sphere.AddDysonRocket(new DysonRocket { uBegin = uPos }, node);
                bulletCount--;
                autoIndex++;
                fired = true;
                direction = -1;
                time = coldSpend;
            }
        }
        else if (direction == -1 && (time -= speed) <= 0) time = direction = 0;
        if (direction == 0 && bulletCount > 0 && node != null) direction = 1;
        animPool[entityId].time = direction == -1 ? -time / (float)coldSpend : 0;
        animPool[entityId].power = power;
    }
}

public partial class FactoryModel
{
    public PlanetFactory factory;
    public ComputeBuffer animBuffer;

    // Uploads the entities' animations and draws each model's entities in one instanced batch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawInstancedBatches()
    {
        PlanetFactory f = factory;
        AnimData[] anims = f.entityAnimPool;
        if (animBuffer == null || animBuffer.count < anims.Length)
        {
            animBuffer?.Release();
            animBuffer = new ComputeBuffer(anims.Length, 8);
        }
        animBuffer.SetData(anims, 0, 0, f.entityCursor);
        foreach (ModelProto model in LDB.models.dataArray)
        {
            int count = 0;
            for (int i = 1; i < f.entityCursor; i++) if (f.entityPool[i].id == i && f.entityPool[i].modelIndex == model.ID) count++;
            if (count > 0) Graphics.DrawProcedural(model.prefabDesc.lodMaterials[0][0], new Bounds(f.planet.uPosition, Vector3.one * 1000f),
                MeshTopology.Triangles, (int)model.prefabDesc.lodMeshes[0].GetIndexCount(0), count);
        }
    }
}

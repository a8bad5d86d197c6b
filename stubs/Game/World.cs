/*
 * Stand-in for the game's world and power wiring: block positions, the world with its tile
 * entities by position, powered tile entities (motion sensor trigger, turret ranged trap) and the
 * power items that wire them, parent above children. All of it is plain state that the host sets;
 * nothing simulates power.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3i : IEquatable<Vector3i>
{
    public int x;
    public int y;
    public int z;

    public Vector3i(int x, int y, int z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public bool Equals(Vector3i other)
    {
        return x == other.x && y == other.y && z == other.z;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector3i && Equals((Vector3i)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(x, y, z);
    }

    public override string ToString()
    {
        return x + ", " + y + ", " + z;
    }
}

public abstract class WorldBase
{
    public abstract TileEntity GetTileEntity(Vector3i position);
}

public class World : WorldBase
{
    public readonly Dictionary<Vector3i, TileEntity> TileEntities = new Dictionary<Vector3i, TileEntity>();

    /// <summary>
    /// True for a client's world, whose blocks and wiring live on the server.
    /// </summary>
    public bool Remote;

    public bool IsRemote()
    {
        return Remote;
    }

    public override TileEntity GetTileEntity(Vector3i position)
    {
        TileEntity tileEntity;
        return TileEntities.TryGetValue(position, out tileEntity) ? tileEntity : null;
    }
}

public class TileEntity
{
}

public class TileEntityPowered : TileEntity
{
    public PowerItem PowerItem { get; set; }
    public bool IsPowered { get; set; }
    public Transform BlockTransform { get; set; }

    public PowerItem GetPowerItem()
    {
        return PowerItem;
    }
}

public class TileEntityPoweredTrigger : TileEntityPowered
{
    public bool IsTriggered { get; set; }
}

public class TileEntityPoweredRangedTrap : TileEntityPowered
{
}

public class PowerItem
{
    public PowerItem Parent;
    public readonly List<PowerItem> Children = new List<PowerItem>();
    public TileEntityPowered TileEntity;
    public Vector3i Position;
    public bool IsPowered;
}

public class PowerTrigger : PowerItem
{
    public enum TriggerPowerDurationTypes
    {
        Always,
        Triggered
    }

    public TriggerPowerDurationTypes TriggerPowerDuration;
    public bool IsActive;
}

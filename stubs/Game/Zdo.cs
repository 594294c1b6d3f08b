// Stand-in for the game's world data objects (ZDOMan, ZDO, ZDOID, ZDOVars, zones' Vector2s) and its stable
// string hash: only what Cartografo calls. Host controls: ZDOMan.CreateNewZDO / DestroyZDO, ZDO.Set / SetConnection.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // A fixed deterministic hash (djb2), the same in every process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This hash gives different values from the game's GetStableHashCode, which uses
            // another algorithm, so a hash made here won't match one the game stored.
            int hash = 5381;
            foreach (char c in str)
            {
                hash = hash * 33 + c;
            }
            return hash;
        }
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID id, int prefab, Vector3 position)
    {
        m_uid = id;
        m_prefab = prefab;
        m_position = position;
    }

    public bool IsValid() => !m_uid.IsNone();
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;

    /// <summary>
    /// One table holds values of every type. Setting a bool under a hash replaces a string stored
    /// under the same hash, and GetString then returns its default. The game keeps each value type
    /// in its own table, where both values survive.
    /// </summary>
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public Action<ZDO> m_onZDODestroyed;
    public long m_sessionID = 1L;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1U;

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Raises m_onZDODestroyed while the ZDO still holds its data, then invalidates it.
    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid))
        {
            return;
        }
        m_onZDODestroyed?.Invoke(zdo);
        zdo.m_uid = ZDOID.None;
    }

    // Adds the ZDOs in the zone `sector`, once per sector in `visited`.
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (!visited.Add(new ZoneSystem.SectorIndex(sector.x, sector.y)))
        {
            return;
        }
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (ZoneSystem.GetZone(zdo.GetPosition()) == sector)
            {
                objects.Add(zdo);
            }
        }
    }

    // The portal ZDOs by prefab hash (the prefabs in Game.PortalPrefabHash).
    public Dictionary<int, List<ZDO>> GetPortals()
    {
        Dictionary<int, List<ZDO>> portals = new Dictionary<int, List<ZDO>>();
        if (Game.instance == null)
        {
            return portals;
        }
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
            {
                if (!portals.TryGetValue(zdo.GetPrefab(), out List<ZDO> list))
                {
                    portals[zdo.GetPrefab()] = list = new List<ZDO>();
                }
                list.Add(zdo);
            }
        }
        return portals;
    }
}

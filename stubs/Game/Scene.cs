// Stand-in for the game's scene objects (ZNetScene, ZNetView, ZoneSystem, Location) and Utils: only what Cartografo calls.
// Host controls: ZNetScene.m_prefabs / Destroy(GameObject), ZoneSystem.RegisterLocation, Location.m_exteriorRadius.
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

// A networked object: on Awake it gets a new ZDO (prefab hash from its name, position from its transform,
// so set the position first) and joins ZNetScene's instances.
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    // Unloaded: the ZDO stays in the world.
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);

    // Ready when every ZDO in the point's zone has its object loaded.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZDOMan.instance == null)
        {
            return false;
        }
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (ZoneSystem.GetZone(zdo.GetPosition()) == zone && !m_instances.ContainsKey(zdo))
            {
                return false;
            }
        }
        return true;
    }

    // Destroys a networked object for good: its ZDO goes too.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            m_instances.Remove(view.m_zdo);
            ZDOMan.instance?.DestroyZDO(view.m_zdo);
        }
        Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    public class ZoneLocation
    {
        public string m_prefabName;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public readonly record struct SectorIndex(int x, int y);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Zones are 64 m squares centred on multiples of 64.
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    // The world generator's placement of a location (one per zone).
    public void RegisterLocation(string prefabName, Vector3 position)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = position };
    }
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false) =>
        Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;
}

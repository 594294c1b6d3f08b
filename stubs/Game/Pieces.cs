// Stand-in for the game's buildings and items (Piece, Bed, SE_Rested comfort, ObjectDB, ItemDrop, PieceTable,
// TeleportWorld, Game): only what Cartografo calls. Host controls: public fields; Game.Start runs on the first Engine.Frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public Sprite m_icon;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    // Active pieces within `radius` (3D) of `p`, appended to `pieces`.
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }
}

/// <summary>
/// Bed has no members in this stub, so it only marks an object as a bed, unlike the game's Bed,
/// which handles sleeping and ownership.
/// </summary>
public class Bed : MonoBehaviour
{
}

public class SE_Rested
{
    public const float c_ComfortRadius = 10f;

    // Base 1, +1 in shelter, plus the comfort pieces around: per comfort group only the highest counts
    // (a piece with no group is its own group by name).
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, c_ComfortRadius, pieces);
        Dictionary<string, int> best = new Dictionary<string, int>();
        foreach (Piece piece in pieces)
        {
            if (piece.m_comfort <= 0)
            {
                continue;
            }
            string group = piece.m_comfortGroup != Piece.ComfortGroup.None ? piece.m_comfortGroup.ToString() : "name:" + piece.m_name;
            best[group] = Mathf.Max(piece.m_comfort, best.TryGetValue(group, out int had) ? had : 0);
        }
        int comfort = inShelter ? 2 : 1;
        foreach (int value in best.Values)
        {
            comfort += value;
        }
        return comfort;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_variant;

        public Sprite GetIcon() => m_shared.m_icons != null && m_variant < m_shared.m_icons.Length ? m_shared.m_icons[m_variant] : null;

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
}

// A portal: its tag and author live in its ZDO; Interact opens the tag window.
public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    public void SetText(string text)
    {
        if (m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tag, text);
            m_nview.GetZDO().Set(ZDOVars.s_tagauthor, UserInfo.GetLocalUser().UserId.ToString());
        }
    }

    /// <summary>
    /// This stub ignores the human, hold and alt arguments and opens the tag window on every call,
    /// unlike the game, where a held interaction returns false and access to the area is checked
    /// first.
    /// </summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public readonly HashSet<int> PortalPrefabHash = new HashSet<int>();
    private float m_nextConnect;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The world begins: the engine calls it on the first Engine.Frame after the Game component is added
    // (add it once ZNet, the scene and the player are in place).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        PortalPrefabHash.Clear();
        if (ZNetScene.instance != null)
        {
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && prefab.GetComponent<TeleportWorld>() != null)
                {
                    PortalPrefabHash.Add(prefab.name.GetStableHashCode());
                }
            }
        }
    }

    private void Update()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null && Time.time >= m_nextConnect)
        {
            m_nextConnect = Time.time + 5f;
            ConnectPortals();
        }
    }

    // Server: breaks links whose tags no longer match and links free portals that share a non-empty tag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        List<ZDO> free = new List<ZDO>();
        foreach (List<ZDO> list in ZDOMan.instance.GetPortals().Values)
        {
            foreach (ZDO zdo in list)
            {
                ZDO other = ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                if (other == null || other.GetString(ZDOVars.s_tag) != zdo.GetString(ZDOVars.s_tag)
                    || other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != zdo.m_uid)
                {
                    zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                    free.Add(zdo);
                }
            }
        }
        for (int i = 0; i < free.Count; i++)
        {
            string tag = free[i].GetString(ZDOVars.s_tag);
            if (tag.Length == 0 || !free[i].GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
            {
                continue;
            }
            ZDO pair = free.Find(z => z != free[i] && z.GetString(ZDOVars.s_tag) == tag && z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
            if (pair != null)
            {
                free[i].SetConnection(ZDOExtraData.ConnectionType.Portal, pair.m_uid);
                pair.SetConnection(ZDOExtraData.ConnectionType.Portal, free[i].m_uid);
            }
        }
    }
}

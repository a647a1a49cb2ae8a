// Stand-in for Valheim's networking and zones with one local peer: ZDO (owned key/value data),
// ZNetView, ZNetScene (prefabs and networked instances) and ZoneSystem (64 m zones and pokes).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps networked state for one local peer: a ZNetView takes the pending m_initZDO or makes a ZDO
/// named after its object and registers with ZNetScene, whose Reload re-instantiates each object
/// with its old ZDO; ZoneSystem treats zones next to the player's zone, or poked within 10 s, as
/// loaded.
/// </summary>
public class ZDO
{
    internal const long LocalPeer = 1;
    long m_owner = LocalPeer;
    internal string m_prefab = "";
    readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == LocalPeer;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
    public void Set(string name, int value) => m_ints[name] = value;
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO { m_prefab = gameObject.name.Replace("(Clone)", "") };
        m_initZDO = null;
        ZNetScene.instance?.m_instances.Add(this);
    }

    void OnDestroy() => ZNetScene.instance?.m_instances.Remove(this);

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    void ClaimOwnership() { if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDO.LocalPeer); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; internal set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly List<ZNetView> m_instances = new List<ZNetView>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    /// <summary>Destroys every networked object and builds it again from its prefab and ZDO.</summary>
    internal void Reload()
    {
        var saved = m_instances.Where(v => v != null).Select(v => (v.GetZDO(), v.transform.position, v.gameObject.activeSelf)).ToList();
        foreach (var v in m_instances.ToList()) UnityEngine.Object.Destroy(v.gameObject);
        m_instances.Clear();
        foreach (var (zdo, pos, active) in saved)
        {
            var prefab = GetPrefab(zdo.m_prefab);
            if (prefab == null) continue;
            ZNetView.m_initZDO = zdo;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ZNetView.m_initZDO = null;
            go.SetActive(active);
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; internal set; }
    readonly Dictionary<Vector2i, float> m_pokes = new Dictionary<Vector2i, float>();

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    /// <summary>Keeps the zone loaded for the next 10 seconds.</summary>
    public void PokeLocalZone(Vector2i zoneID) => m_pokes[zoneID] = Time.time;

    /// <summary>Loaded: within one zone of the player's zone, or poked in the last 10 s.</summary>
    internal bool IsLoaded(Vector2i zone, Vector2i playerZone)
        => Math.Abs(zone.x - playerZone.x) <= 1 && Math.Abs(zone.y - playerZone.y) <= 1
           || m_pokes.TryGetValue(zone, out float t) && Time.time - t <= 10f;
}

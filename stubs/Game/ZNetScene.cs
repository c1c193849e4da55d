// Stand-in for the game's ZNetScene: the registry of networked prefabs (by name and by name hash)
// and the table of live networked objects by ZDO. CreateObject instantiates a ZDO's prefab bound
// to that ZDO; Destroy removes a networked object (and its ZDO when this machine owns it).
// Registered prefabs are kept under an inactive holder object, so they never run.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ZNetScene : MonoBehaviour
{
    private static readonly Dictionary<int, GameObject> s_namedPrefabs = new Dictionary<int, GameObject>();
    private static GameObject s_prefabHolder;

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance { get; internal set; }

    /// <summary>An object's prefab name: its name without the "(Clone)" suffixes Instantiate adds.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name ?? "";
        while (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        return name;
    }

    internal static Transform PrefabHolder()
    {
        if (!s_prefabHolder)
        {
            s_prefabHolder = new GameObject("_NetPrefabs");
            s_prefabHolder.SetActive(false);
        }
        return s_prefabHolder.transform;
    }

    /// <summary>Registers a prefab (served by name and hash); the object moves under the inactive
    /// prefab holder, and a ZDO it made while live in the world is dropped.</summary>
    public static void AddPrefab(GameObject prefab)
    {
        if (!prefab)
            throw new ArgumentNullException(nameof(prefab));
        prefab.transform.SetParent(PrefabHolder(), false);
        foreach (ZNetView view in prefab.GetComponentsInChildren<ZNetView>(true))
        {
            ZDO zdo = view.BoundZDO;
            if (zdo == null)
                continue;
            view.ResetZDO();
            if (instance)
                instance.m_instances.Remove(zdo);
            ZDOMan.instance?.HandleDestroyedZDO(zdo.m_uid);
        }
        prefab.name = GetPrefabName(prefab);
        s_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    internal static void ClearPrefabs()
    {
        s_namedPrefabs.Clear();
        if (s_prefabHolder)
            Object.DestroyImmediate(s_prefabHolder);
        s_prefabHolder = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => s_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab ? prefab : null;

    /// <summary>Instantiates the ZDO's prefab at the ZDO's position and rotation, bound to the ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid())
            return null;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab)
            return null;
        ZNetView.s_initZDO = zdo;
        try
        {
            return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        if (zdo == null)
            return null;
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    /// <summary>Every live networked object.</summary>
    public List<ZNetView> GetInstances()
    {
        var list = new List<ZNetView>();
        foreach (ZNetView view in m_instances.Values)
            if (view)
                list.Add(view);
        return list;
    }

    /// <summary>Removes a networked object: its ZDO is destroyed when this machine owns it, and
    /// the object is destroyed at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        if (!go)
            return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
                ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view))
            m_instances.Remove(zdo);
    }

    /// <summary>A ZDO left the table: its live object goes too.</summary>
    internal void ZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view))
            return;
        m_instances.Remove(zdo);
        if (view)
        {
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }

    /// <summary>Destroys every live networked object at once (leaving a world).</summary>
    internal void DestroyAllInstances()
    {
        var views = new List<ZNetView>(m_instances.Values);
        m_instances.Clear();
        foreach (ZNetView view in views)
            if (view)
            {
                view.ResetZDO();
                Object.DestroyImmediate(view.gameObject);
            }
    }
}

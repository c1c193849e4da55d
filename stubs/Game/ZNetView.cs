// Stand-in for the game's ZNetView: binds a game object to its ZDO. On Awake a fresh object gets
// a new ZDO owned by this machine (prefab hash from the object's name, position, rotation,
// persistent/distant flags and type from this component); an object made by ZNetScene.CreateObject
// binds to that existing ZDO. LoadFields then applies the ZDO's "HasFields" custom field values
// ("<Component>.<field>") to the object's components. Per-object RPCs are registered here and
// routed through ZRoutedRpc with this object's id.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    /// <summary>The ZDO the next ZNetView to wake binds to (set by ZNetScene.CreateObject).</summary>
    internal static ZDO s_initZDO;

    private ZDO m_zdo;
    // Instantiate copies every field, so "bound" and the handler table are tied to this
    // instance's id: a copy made from a bound object starts unbound, with its own handlers.
    private int m_boundInstance;
    private Dictionary<int, ZRoutedRpc.RoutedMethod> m_functions;
    private int m_functionsInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Bind();
    }

    private void OnDestroy()
    {
        if (m_boundInstance == GetInstanceID() && m_zdo != null)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene)
                scene.RemoveInstance(m_zdo, this);
            m_zdo = null;
        }
    }

    /// <summary>Binds the ZDO once, as soon as the object is live in a running session.</summary>
    private void Bind()
    {
        if (m_boundInstance == GetInstanceID() || destroyedOrInactive() || ZDOMan.instance == null)
            return;
        m_boundInstance = GetInstanceID();
        m_zdo = null;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene scene = ZNetScene.instance;
        if (scene)
            scene.AddInstance(m_zdo, this);
        LoadFields();
    }

    private bool destroyedOrInactive() => !this || gameObject == null || !gameObject.activeInHierarchy;

    /// <summary>Applies the custom field values stored in the ZDO: when "HasFields" and
    /// "HasFields" + component type name are set, each public field of that component with a value
    /// stored under "Type.field" takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadFields()
    {
        ZDO zdo = m_zdo;
        if (zdo == null || !zdo.GetBool("HasFields", false))
            return;
        foreach (Component component in GetComponents<Component>())
        {
            if (component is Transform || component == this)
                continue;
            string typeName = component.GetType().Name;
            if (!zdo.GetBool("HasFields" + typeName, false))
                continue;
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                int hash = (typeName + "." + field.Name).GetStableHashCode();
                Type type = field.FieldType;
                if (type == typeof(int) && zdo.GetInt(hash, out int i))
                    field.SetValue(component, i);
                else if (type == typeof(bool) && zdo.GetInt(hash, out int b))
                    field.SetValue(component, b != 0);
                else if (type.IsEnum && zdo.GetInt(hash, out int e))
                    field.SetValue(component, Enum.ToObject(type, e));
                else if (type == typeof(float) && zdo.GetFloat(hash, out float f))
                    field.SetValue(component, f);
                else if (type == typeof(long) && zdo.GetLong(hash, out long l))
                    field.SetValue(component, l);
                else if (type == typeof(string) && zdo.GetString(hash, out string s))
                    field.SetValue(component, s);
                else if (type == typeof(Vector3) && zdo.GetVec3(hash, out Vector3 v))
                    field.SetValue(component, v);
                else if (type == typeof(GameObject) && zdo.GetString(hash, out string prefabName))
                {
                    GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
                    if (prefab)
                        field.SetValue(component, prefab);
                }
            }
        }
    }

    /// <summary>The bound ZDO, without binding.</summary>
    internal ZDO BoundZDO => m_boundInstance == GetInstanceID() ? m_zdo : null;

    public ZDO GetZDO()
    {
        Bind();
        return m_boundInstance == GetInstanceID() ? m_zdo : null;
    }

    public bool IsValid()
    {
        ZDO zdo = GetZDO();
        return zdo != null && zdo.IsValid();
    }

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (!IsValid() || m_zdo.IsOwner())
            return;
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void ResetZDO() => m_zdo = null;

    /// <summary>Destroys the object through ZNetScene (its ZDO too, when this machine owns it).</summary>
    public void Destroy()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene)
            scene.Destroy(gameObject);
        else
            Object.Destroy(gameObject);
    }

    private Dictionary<int, ZRoutedRpc.RoutedMethod> Functions()
    {
        if (m_functionsInstance != GetInstanceID() || m_functions == null)
        {
            m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethod>();
            m_functionsInstance = GetInstanceID();
        }
        return m_functions;
    }

    public void Register(string name, Action<long> f) =>
        Functions()[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod(name, Type.EmptyTypes, (s, a) => f(s));

    public void Register<T>(string name, Action<long, T> f) =>
        Functions()[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod(name, new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        Functions()[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod(name, new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        Functions()[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod(name, new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        Functions()[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod(name, new[] { typeof(T), typeof(U), typeof(V), typeof(B) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3]));

    public void Unregister(string name) => Functions().Remove(name.GetStableHashCode());

    /// <summary>Calls the object's method on the given peer (Everybody = every machine).</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        ZDO zdo = GetZDO();
        if (zdo == null || ZRoutedRpc.instance == null)
            return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, zdo.m_uid, method, parameters);
    }

    /// <summary>Calls the object's method on its owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        ZDO zdo = GetZDO();
        if (zdo == null)
            return;
        InvokeRPC(zdo.GetOwner(), method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (Functions().TryGetValue(method.GetStableHashCode(), out ZRoutedRpc.RoutedMethod handler))
            handler.Invoke(sender, parameters);
    }
}

// Stand-in for the game's ZDO: a network object's record. A typed key-value store keyed by int
// hashes (string overloads hash the name with GetStableHashCode; bools are stored as ints), with
// the id, prefab hash, position, rotation, owner peer, a data revision bumped on every change and
// an owner revision bumped on every hand-over, the persistent/distant flags and the object type.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid;
    internal bool m_valid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    /// <summary>
    /// Here each ZDO holds its values in its own dictionaries, one per type. The game's ZDO keeps
    /// them in ZDOExtraData's shared tables, keyed by the object's id, which its getters and
    /// setters read and write.
    /// </summary>
    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO()
    {
    }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ZDO.ObjectType Type { get; set; }

    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain,
    }

    public bool IsValid() => m_valid;

    /// <summary>
    /// Here this only bumps the counter. On clients, the game's ZDO also reports the object to
    /// ZDOMan as changed so that it gets sent.
    /// </summary>
    public void IncreaseDataRevision() => DataRevision++;

    // ---- identity, placement, ownership

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab)
            return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos)
            return;
        m_position = pos;
        IncreaseDataRevision();
    }

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot)
            return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public void SetType(ZDO.ObjectType type) => Type = type;

    public void SetDistant(bool distant) => Distant = distant;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid)
            return;
        long previous = m_owner;
        m_owner = uid;
        OwnerRevision++;
        ZDOMan.instance?.OwnerChanged(this, previous, uid);
    }

    /// <summary>The first owner of a new ZDO (not a hand-over).</summary>
    internal void InitOwner(long uid) => m_owner = uid;

    // ---- typed values, int keys

    private void Store<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
            return;
        map[hash] = value;
        IncreaseDataRevision();
    }

    public void Set(int hash, float value) => Store(m_floats, hash, value);
    public void Set(int hash, Vector3 value) => Store(m_vec3, hash, value);
    public void Set(int hash, Quaternion value) => Store(m_quats, hash, value);
    public void Set(int hash, int value) => Store(m_ints, hash, value);
    public void Set(int hash, bool value) => Store(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, long value) => Store(m_longs, hash, value);
    public void Set(int hash, string value) => Store(m_strings, hash, value ?? string.Empty);

    public void Set(int hash, byte[] value)
    {
        if (value == null)
        {
            if (m_byteArrays.Remove(hash))
                IncreaseDataRevision();
            return;
        }
        if (m_byteArrays.TryGetValue(hash, out byte[] old) && old.AsSpan().SequenceEqual(value))
            return;
        m_byteArrays[hash] = (byte[])value.Clone();
        IncreaseDataRevision();
    }

    public float GetFloat(int hash) => GetFloat(hash, 0f);
    public float GetFloat(int hash, float defaultValue) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue) => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? (byte[])v.Clone() : defaultValue;

    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);
    public bool GetInt(int hash, out int value) => m_ints.TryGetValue(hash, out value);
    public bool GetLong(int hash, out long value) => m_longs.TryGetValue(hash, out value);
    public bool GetString(int hash, out string value) => m_strings.TryGetValue(hash, out value);

    // ---- typed values, string keys

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    /// <summary>A ZDOID is kept as two longs, under the hashes of name + "_u" and name + "_i".</summary>
    public void Set(string name, ZDOID id)
    {
        Set((name + "_u").GetStableHashCode(), id.UserID);
        Set((name + "_i").GetStableHashCode(), (long)id.ID);
    }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue) => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public ZDOID GetZDOID(string name)
    {
        long user = GetLong((name + "_u").GetStableHashCode(), 0L);
        long id = GetLong((name + "_i").GetStableHashCode(), 0L);
        return user == 0L && id == 0L ? ZDOID.None : new ZDOID(user, (uint)id);
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " owner " + m_owner;
}

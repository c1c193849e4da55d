// Stand-in for the game's ZDOExtraData: queries over the values stored in the known ZDOs, by
// value type and key hash.
using System;
using System.Collections.Generic;

public static partial class ZDOExtraData
{
    public enum Type
    {
        Float,
        Vec3,
        Quat,
        Int,
        Long,
        String,
        ByteArray,
    }

    /// <summary>The ids of every known ZDO holding a value of the given type under the hash.</summary>
    public static List<ZDOID> GetAllZDOIDsWithHash(ZDOExtraData.Type type, int hash)
    {
        var ids = new List<ZDOID>();
        ZDOMan man = ZDOMan.instance;
        if (man == null)
            return ids;
        foreach (ZDO zdo in man.m_objectsByID.Values)
            if (Has(zdo, type, hash))
                ids.Add(zdo.m_uid);
        return ids;
    }

    public static bool Has(ZDO zdo, ZDOExtraData.Type type, int hash)
    {
        switch (type)
        {
            case Type.Float: return zdo.m_floats.ContainsKey(hash);
            case Type.Vec3: return zdo.m_vec3.ContainsKey(hash);
            case Type.Quat: return zdo.m_quats.ContainsKey(hash);
            case Type.Int: return zdo.m_ints.ContainsKey(hash);
            case Type.Long: return zdo.m_longs.ContainsKey(hash);
            case Type.String: return zdo.m_strings.ContainsKey(hash);
            case Type.ByteArray: return zdo.m_byteArrays.ContainsKey(hash);
            default: return false;
        }
    }
}

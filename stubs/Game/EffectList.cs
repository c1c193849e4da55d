// Stand-in for the game's EffectList: the visual/sound effect prefabs played at a place. Create
// instantiates the enabled ones there, counts the call and returns what it made.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class EffectList
{
    public EffectList.EffectData[] m_effectPrefabs = new EffectList.EffectData[0];

    /// <summary>How many times Create was called on this list.</summary>
    public int m_createCount;

    /// <summary>Where Create was last called.</summary>
    public Vector3 m_lastCreatePosition;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        m_createCount++;
        m_lastCreatePosition = basePos;
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
                continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (scale != 1f)
                go.transform.localScale = go.transform.localScale * scale;
            if (baseParent && effect.m_attach)
                go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }

    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
    }
}

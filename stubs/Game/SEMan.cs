// Stand-in for the game's SEMan: the status effects a character has right now. Adding one puts a
// copy of it in the list (once per name hash), Update ticks them and drops finished ones.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan()
    {
    }

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds a copy of the effect unless one with that name is active (then, with
    /// resetTime, restarts it); returns the active copy.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect)
            return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime)
                existing.ResetTime();
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    /// <summary>Adds the effect registered in ObjectDB under the name hash.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel) : null;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se && RemoveStatusEffect(se.NameHash(), quiet);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (!effect)
            return false;
        m_statusEffects.Remove(effect);
        if (!quiet)
            effect.Stop();
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect && effect.NameHash() == nameHash)
                return effect;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Ticks every effect and removes those that are done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in new List<StatusEffect>(m_statusEffects))
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
                RemoveStatusEffect(effect.NameHash());
        }
    }
}

// Stand-in for the game's StatusEffect: a named effect (identified by the stable hash of its
// object name) that a character's SEMan holds for a time (m_ttl seconds, 0 = until removed).
using System;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class StatusEffect : Object
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (character)
            m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        if (m_character)
            m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }

    public void ResetTime() => m_time = 0f;

    /// <summary>A new copy of this effect (the instance a character holds), with the same name.</summary>
    public StatusEffect Clone()
    {
        var copy = (StatusEffect)Activator.CreateInstance(GetType(), true);
        for (Type type = GetType(); type != null && type != typeof(Object); type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                field.SetValue(copy, field.GetValue(this));
        copy.name = name;
        return copy;
    }
}

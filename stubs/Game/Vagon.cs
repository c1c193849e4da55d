// Stand-in for the game's Vagon: a cart; its Container points back at it through m_wagon.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Vagon : MonoBehaviour
{
    public string m_name = "Cart";
    public Container m_container;

    private void Awake()
    {
        if (!m_container)
            m_container = GetComponentInChildren<Container>(true);
        if (m_container)
            m_container.m_wagon = this;
    }
}

// Stand-in for the game's Ship: marks an object as a ship (containers on it are its storage).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Ship : MonoBehaviour
{
    public string m_name = "Ship";
}

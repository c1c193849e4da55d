// Stand-in for the game's Door.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Door
{
    public bool m_canNotBeClosed;
    public object m_keyItem;
}

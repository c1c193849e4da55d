// Stand-in for the game's Chat.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Chat
{
    public bool HasFocus() { throw new System.NotImplementedException(); }
    public static Chat instance { get; }
}

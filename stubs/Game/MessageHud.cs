// Stand-in for the game's MessageHud.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class MessageHud
{
    public static MessageHud instance { get; }
    public void ShowMessage(MessageHud.MessageType type, string text, int amount = 0, object arg3 = null, bool showQueue = false, bool forceShow = false) { throw new System.NotImplementedException(); }
    public enum MessageType
    {
        Center,
    }
}

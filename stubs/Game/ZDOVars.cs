// Stand-in for the game's ZDOVars.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public static partial class ZDOVars
{
    public static int s_addedDefaultItems;
    public static int s_cheatedQueued;
    public static int s_dead;
    public static int s_emote;
    public static int s_emoteID;
    public static int s_fuel;
    public static int s_inUse;
    public static int s_itemData;
    public static int s_items;
    public static int s_owner;
    public static int s_ownerName;
    public static int s_piece;
    public static int s_playerID;
    public static int s_queued;
    public static int s_spawnPoint;
    public static int s_spawnTime;
    public static int s_state;
}

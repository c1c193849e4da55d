// Stand-in for the game's GlobalKeys: the world keys (ZoneSystem global keys) the game and the
// add-ons test, by enum member.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public enum GlobalKeys
{
    DeathPenaltyOff,
    NoCost,
    NoCraftCost,
    NoUpgradeCost,
    NoWorkbench,
}

/*
 * Defines three states for a death location read: Legacy (0), Valid (1) and Invalid (2), with
 * fixed numeric values.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SolvaVik.Backpacks
{
    enum DeathLocationRead
    {
        Legacy = 0,
        Valid = 1,
        Invalid = 2
    }
}

/*
 * Declares a three-value result: Legacy, Valid and Invalid.
 */
using BepInEx;
using HarmonyLib;

namespace SolvaVik.Backpacks;

internal enum DeathLocationRead { Legacy, Valid, Invalid }

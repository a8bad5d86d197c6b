/*
 * Harmony patch around every OnClose declared on the powered ranged-trap window group. The prefix
 * starts closing the turret targeting menu and flags a ranged-trap close in progress. The postfix
 * finishes both steps after the window has closed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ZombieCam;

[HarmonyPatch]
internal static class ZombieCamTurretTargetingClosePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        Type windowGroup = AccessTools.TypeByName("XUiC_PowerRangedTrapWindowGroup");
        if (windowGroup == null)
            yield break;
        // DeclaredOnly excludes inherited methods, and every overload named OnClose is patched.
        foreach (MethodInfo method in windowGroup.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            if (string.Equals(method.Name, "OnClose", StringComparison.Ordinal))
                yield return method;
        }
    }

    private static void Prefix(object __instance, out bool __state)
    {
        // The flag from BeginClose reaches EndClose in Postfix through Harmony's __state.
        __state = ZombieCamTurretTargetingMenu.BeginClose(__instance);
        ZombieCamTurretTargetingMenu.BeginRangedTrapClose(__state);
    }

    private static void Postfix(bool __state)
    {
        // The finally block makes EndRangedTrapClose run even when EndClose throws.
        try
        {
            ZombieCamTurretTargetingMenu.EndClose(__state);
        }
        finally
        {
            ZombieCamTurretTargetingMenu.EndRangedTrapClose();
        }
    }
}

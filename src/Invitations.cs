using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI;
using Il2CppSteamworks;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleIPlayerLimit;

/// <summary>
/// Pause shows the invite, LateUpdate refreshes it while paused, Resume hides it and OnDestroy
/// cleans it up.
/// </summary>
[HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.Pause))]
static class ShowPauseInvite
{
    static void Postfix(PauseMenu __instance) => PauseInvites.Refresh(__instance);
}

[HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.LateUpdate))]
static class RefreshPauseInvite
{
    static void Postfix(PauseMenu __instance)
    {
        // Refreshes every frame, but only while the menu is paused.
        if (__instance.IsPaused) PauseInvites.Refresh(__instance);
    }
}

[HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.Resume))]
static class HidePauseInvite
{
    static void Postfix() => PauseInvites.Hide();
}

[HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.OnDestroy))]
static class CleanupPauseInvite
{
    static void Postfix() => PauseInvites.Cleanup();
}

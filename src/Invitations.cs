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

/// <summary>
/// An invite button on the pause menu for the lobby owner, so friends can be invited mid-session
/// without going back to the lobby screen.
/// </summary>
static class PauseInvites
{
    static GameObject? invite;
    static TextMeshProUGUI? label;

    /// <summary>
    /// Shown only while this player owns a Steam lobby with a free slot (Steam's capacity, or the
    /// configured limit when Steam reports none, as for the lobby screen's own invite button), and
    /// only while that screen, which has its own button, is not on show.
    /// </summary>
    public static void Refresh(PauseMenu menu)
    {
        var lobby = Singleton<Lobby>.Instance;
        int capacity = LobbyUi.Capacity(lobby);
        int slots = capacity > 0 ? capacity : Mod.Limit;
        if (lobby == null || !lobby.IsInLobby || !lobby.IsHost || lobby.PlayerCount >= slots || LobbyUi.NativePanelVisible)
        {
            Hide();
            return;
        }
        if (invite == null || label == null) Create(menu);
        string text = $"Invite friends ({lobby.PlayerCount}/{slots})";
        // Assigned only when it changed, because LateUpdate calls this every paused frame.
        if (label!.text != text) label.text = text;
        invite!.SetActive(true);
    }

    static void Create(PauseMenu menu)
    {
        invite = new GameObject("PlayerLimitInvite");
        invite.AddComponent<RectTransform>().SetParent(menu.Container, false);
        var button = invite.AddComponent<Button>();
        label = invite.AddComponent<TextMeshProUGUI>();
        button.onClick.AddListener(new System.Action(OpenInviteDialog));
    }

    /// <summary>
    /// The lobby is looked up on click rather than at creation, so a lobby changed while the menu
    /// lives is the one invited to.
    /// </summary>
    static void OpenInviteDialog()
    {
        var service = Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
        if (service != null && service.IsInLobby) SteamFriends.ActivateGameOverlayInviteDialog(service._lobbySteamID);
    }

    public static void Hide()
    {
        if (invite != null) invite.SetActive(false);
    }

    /// <summary>
    /// Forgets the button with its menu, so the next pause menu creates its own.
    /// </summary>
    public static void Cleanup()
    {
        if (invite != null) UnityEngine.Object.Destroy(invite);
        invite = null;
        label = null;
    }
}

/*
 * Makes the Steam lobby, the networking transport and the lobby screen follow Mod.Limit instead of
 * their built-in size. Prefixes overwrite the slot count passed to lobby creation, to the
 * transport's maximum-clients call and to the server socket start, and a postfix on lobby creation
 * checks what Steam actually accepted. The lobby screen patches all go through LobbyUi, which
 * clones portrait slots up to the capacity and rewrites the capacity in the title. Capacity comes
 * from Steam when known and from Mod.Limit otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using Il2CppFishySteamworks;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.UI.Multiplayer;
using Il2CppTMPro;
using Il2CppSteamworks;
using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using System.Text.RegularExpressions;

namespace ScheduleIPlayerLimit;

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
static class VerifySteamCapacity
{
    /// <summary>
    /// Only the lobby owner may change the member limit, so a client just logs. The limit is read
    /// back after setting, so the last log and the warning report Steam's value rather than the
    /// requested one.
    /// </summary>
    static void Postfix(SteamLobbyService __instance)
    {
        if (!__instance.IsInLobby) return;
        var id = __instance._lobbySteamID;
        int capacity = SteamMatchmaking.GetLobbyMemberLimit(id);
        bool host = __instance.IsHost;
        ModLog.Msg($"[PlayerLimit] Lobby {__instance._lobbyID}: capacity before enforcement={capacity}, local owner={host}.");
        if (!host) return;
        if (capacity != Mod.Limit)
        {
            bool changed = SteamMatchmaking.SetLobbyMemberLimit(id, Mod.Limit);
            ModLog.Msg($"[PlayerLimit] Lobby {__instance._lobbyID}: SetLobbyMemberLimit({Mod.Limit}) returned {changed}.");
            capacity = SteamMatchmaking.GetLobbyMemberLimit(id);
        }
        ModLog.Msg($"[PlayerLimit] Lobby {__instance._lobbyID}: Steam reports lobby capacity: {capacity}.");
        if (capacity != Mod.Limit) ModLog.Warning($"[PlayerLimit] Requested {Mod.Limit} slots but Steam reports {capacity}.");
    }
}

[HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.LateUpdate))]
static class LobbyCapacityLabel
{
    /// <summary>
    /// Runs on every LateUpdate, so Refresh must be repeatable: Expand returns early once the slots
    /// already cover the capacity.
    /// </summary>
    static void Postfix(LobbyInterface __instance)
    {
        LobbyUi.Refresh(__instance);
    }
}

[HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.Start))]
static class InitialLobbyUi
{
    static void Postfix(LobbyInterface __instance)
    {
        LobbyUi.Refresh(__instance);
    }
}

[HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.UpdateUI))]
static class UpdatedLobbyUi
{
    static void Postfix(LobbyInterface __instance)
    {
        LobbyUi.Refresh(__instance);
    }
}

static class LobbyUi
{
    static readonly List<LobbyInterface> interfaces = [];

    public static bool NativePanelVisible => interfaces.Any(ui =>
        ui != null && ui.enabled && ui.Container != null && ui.Container.gameObject.activeInHierarchy &&
        ui.LobbyTitle != null && ui.LobbyTitle.gameObject.activeInHierarchy);

    public static void Refresh(LobbyInterface ui)
    {
        // Entries equal to null are dropped before the current panel is added, so each live panel
        // appears once.
        interfaces.RemoveAll(item => item == null);
        if (!interfaces.Contains(ui)) interfaces.Add(ui);
        int capacity = Capacity(ui);
        // A capacity of 0 means no Steam lobby is active, and the configured limit is shown
        // instead.
        int shown = capacity > 0 ? capacity : Mod.Limit;
        Expand(ui, shown);
        if (ui.LobbyTitle == null) return;
        string? text = ui.LobbyTitle.text;
        if (text == null) return;
        // Replaces the number after a slash and before a closing parenthesis, along with any
        // spaces after the slash. For example, "(3/ 4)" with shown=8 becomes "(3/8)", and text
        // without that pattern is left unchanged.
        string updated = Regex.Replace(text, @"(?<=/)\s*\d+(?=\s*\))", shown.ToString());
        if (updated != text) ui.LobbyTitle.text = updated;
    }

    public static int Capacity(LobbyInterface ui) => Capacity(ui.Lobby);

    /// <summary>
    /// Returns 0 when the lobby is null, its service is not a Steam lobby service, or no lobby is
    /// joined.
    /// </summary>
    public static int Capacity(Lobby? lobby)
    {
        var service = lobby?._lobbyService?.TryCast<SteamLobbyService>();
        if (service == null || !service.IsInLobby) return 0;
        return SteamMatchmaking.GetLobbyMemberLimit(service._lobbySteamID);
    }

    public static void Expand(LobbyInterface ui, int capacity)
    {
        var original = ui.PlayerSlots;
        // Does nothing when there is no slot to copy, when the slots already cover the capacity,
        // or above 32.
        if (original == null || original.Length == 0 || capacity <= original.Length || capacity > 32) return;
        // The last slot is the template. For example, with 4 slots and capacity 8, slot 3 is
        // cloned into indices 4–7 under the same parent, hidden until a player is displayed there.
        var template = original[original.Length - 1];
        if (template == null) return;
        var slots = new Il2CppReferenceArray<RectTransform>(capacity);
        for (int i = 0; i < original.Length; i++) slots[i] = original[i];
        for (int i = original.Length; i < capacity; i++)
        {
            var copy = UnityEngine.Object.Instantiate(template.gameObject, template.parent);
            copy.name = $"PlayerLimitSlot_{i}";
            copy.SetActive(false);
            slots[i] = copy.GetComponent<RectTransform>();
        }
        ui.PlayerSlots = slots;
        // Four fixed columns lay 8 slots out as two rows of four.
        var grid = template.parent.GetComponent<GridLayoutGroup>();
        if (grid != null)
        {
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;
        }
        ModLog.Msg($"[PlayerLimit] Expanded lobby UI from {original.Length} to {capacity} portrait slots.");
    }
}

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
static class SteamLobbyCapacity
{
    static void Prefix(ref int __0)
    {
        __0 = Mod.Limit;
        ModLog.Msg($"[PlayerLimit] Creating Steam lobby with {__0} player slots.");
    }
}

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.UpdateLobbyMembers))]
static class LobbyMemberStorage
{
    static void Prefix(SteamLobbyService __instance)
    {
        // Replaces the member buffer with a new 32-entry array whenever it is missing or shorter,
        // so it fits any allowed limit.
        if (__instance._players == null || __instance._players.Length < 32)
            __instance._players = new Il2CppStructArray<CSteamID>(32);
    }
}

[HarmonyPatch(typeof(FishySteamworks), nameof(FishySteamworks.SetMaximumClients))]
static class TransportCapacity
{
    static void Prefix(ref int __0)
    {
        __0 = Mod.Limit;
    }
}

[HarmonyPatch(typeof(Il2CppFishySteamworks.Server.ServerSocket), nameof(Il2CppFishySteamworks.Server.ServerSocket.StartConnection))]
static class SocketCapacity
{
    /// <summary>
    /// The third argument of StartConnection is the socket's client slot count.
    /// </summary>
    static void Prefix(ref int __2)
    {
        __2 = Mod.Limit;
        ModLog.Msg($"[PlayerLimit] Starting server socket with {__2} client slots.");
    }
}

[HarmonyPatch(typeof(LobbyInterface), "UpdateButtons")]
static class InviteCapacity
{
    static void Postfix(LobbyInterface __instance)
    {
        var lobby = __instance.Lobby;
        if (lobby == null || __instance.InviteButton == null) return;
        int capacity = LobbyUi.Capacity(__instance);
        // Only the owner sees the invite button, and only below capacity; with capacity 8 and 8
        // players it is hidden.
        bool canInvite = lobby.IsHost && lobby.PlayerCount < (capacity > 0 ? capacity : Mod.Limit);
        __instance.InviteButton.gameObject.SetActive(canInvite);
        __instance.InviteButton.interactable = canInvite;
    }
}

[HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.UpdatePlayers))]
static class SafeLobbyRows
{
    /// <summary>
    /// Returning false skips the original method. The original runs only when there is no joined
    /// lobby, no slot array or no member list.
    /// </summary>
    static bool Prefix(LobbyInterface __instance)
    {
        var lobby = __instance.Lobby;
        if (lobby == null || !lobby.IsInLobby || __instance.PlayerSlots == null) return true;
        var members = lobby.GetLobbyMemberIDs();
        if (members == null) return true;
        // Slots are grown first so every member gets a row. With 8 slots and 5 members, rows 0–4
        // are filled and rows 5–7 are cleared.
        LobbyUi.Expand(__instance, LobbyUi.Capacity(__instance));
        for (int i = 0; i < __instance.PlayerSlots.Length; i++)
        {
            if (i < members.Count) __instance.DisplayPlayer(i, members[i]);
            else __instance.ClearPlayer(i);
        }
        return false;
    }
}

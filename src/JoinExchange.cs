/*
 * Carries the mod's lobby-chat protocol, with every message prefixed "LLBL/1|". A loading client
 * repeatedly sends "request". The host answers each member with a "ready" or "waiting" reply,
 * throttled per member, and a client that is told "ready" calls LateJoin.Watch. Once loaded, a
 * client sends "loaded" once per lobby. A Harmony prefix on the native chat handler calls Receive,
 * which keeps claimed messages from native handling and also passes every member's command to
 * DealSync.Receive.
 */
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Transporting;
using Il2CppFishySteamworks;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppSteamworks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace ScheduleIPlayerLimit;

internal static class JoinExchange
{
    private const string Prefix = "LLBL/1|";
    /// <summary>
    /// Per-lobby state; seeing a new lobby id resets the counters, the loaded flag and the reply
    /// times.
    /// </summary>
    private static ulong lobbyId;
    private static float nextRequest;
    private static int requests;
    private static bool reportedLoaded;
    private static readonly System.Collections.Generic.Dictionary<ulong, float> replies = [];

    public static void Send(SteamLobbyService service, string command) => service.SendMessage(Prefix + command);

    public static void Tick()
    {
        var service = Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
        // Zeroing the id on leave makes rejoining the same lobby reset as well.
        if (service is null || !service.IsInLobby) { lobbyId = 0; return; }
        if (lobbyId != service._lobbyID)
        {
            lobbyId = service._lobbyID;
            requests = 0;
            nextRequest = 0;
            reportedLoaded = false;
            replies.Clear();
        }
        if (service.IsHost) return;
        if (LoadManager.Instance?.IsGameLoaded == true)
        {
            if (!reportedLoaded)
            {
                reportedLoaded = true;
                service.SendMessage(Prefix + "loaded");
                ModLog.Msg("Client -> host: game loaded acknowledgement sent.");
            }
            return;
        }
        // During loading, requests are sent only in the LoadingEntity stage; other stages wait.
        if (LoadManager.Instance != null && LoadManager.Instance.IsLoading &&
            LoadManager.Instance.LoadStatus != LoadManager.ELoadStatus.LoadingEntity) return;
        if (Time.realtimeSinceStartup < nextRequest) return;
        LateJoin.Watch(service);
        // Back-off: sends fall at 0, 5, … 60 s, then every 15 s (75, 90 s …).
        nextRequest = Time.realtimeSinceStartup + (requests < 12 ? 5f : 15f);
        requests++;
        service.SendMessage(Prefix + "request");
        ModLog.Msg($"Client -> host: readiness request {requests} sent.");
    }

    public static bool Receive(SteamLobbyService service, LobbyChatMsg_t message)
    {
        if (!service.IsInLobby || message.m_ulSteamIDLobby != service._lobbyID) return false;
        // Entries over 256 bytes or of non-chat type are left to the native handler.
        var buffer = new Il2CppStructArray<byte>(256);
        int length = SteamMatchmaking.GetLobbyChatEntry(service._lobbySteamID, (int)message.m_iChatID, out var who, buffer, 256, out var type);
        if (length <= 0 || length > 256 || type != EChatEntryType.k_EChatEntryTypeChatMsg) return false;
        var bytes = new byte[length];
        for (var i = 0; i < length; i++) bytes[i] = buffer[i];
        // Trailing NULs are trimmed before the prefix check.
        var text = System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        if (!text.StartsWith(Prefix, System.StringComparison.Ordinal)) return false;
        var validMember = false;
        for (var i = 0; i < SteamMatchmaking.GetNumLobbyMembers(service._lobbySteamID); i++)
            if (SteamMatchmaking.GetLobbyMemberByIndex(service._lobbySteamID, i).m_SteamID == who.m_SteamID) validMember = true;
        // Prefixed messages from non-members are claimed but not processed.
        if (!validMember) return true;
        var command = text[Prefix.Length..];
        // Every member's command reaches DealSync, including the host's own echo.
        DealSync.Receive(service, who.m_SteamID, command);
        if (service.IsHost && who.m_SteamID != SteamUser.GetSteamID().m_SteamID)
        {
            if (command == "loaded") ModLog.Msg($"Client {who.m_SteamID} -> host: game loaded acknowledgement received.");
            // Each member gets at most one reply per 4 s.
            if (command == "request" && (!replies.TryGetValue(who.m_SteamID, out var previous) || Time.realtimeSinceStartup - previous >= 4f))
            {
                replies[who.m_SteamID] = Time.realtimeSinceStartup;
                ModLog.Msg($"Client {who.m_SteamID} -> host: readiness request received.");
                LateJoin.Publish(service, false);
                // "ready" requires a fully loaded game and a Steam listener that is Started.
                bool ready = LoadManager.Instance is { IsGameLoaded: true, IsLoading: false } && HostSession.EnsureReady();
                // The reply goes to the whole lobby; the member id inside lets each client pick
                // out its own.
                service.SendMessage($"{Prefix}reply|{who.m_SteamID}|{(ready ? "ready" : "waiting")}");
                ModLog.Msg($"Host -> client {who.m_SteamID}: {(ready ? "ready" : "waiting")} reply sent.");
            }
        }
        else if (!service.IsHost && who.m_SteamID == SteamMatchmaking.GetLobbyOwner(service._lobbySteamID).m_SteamID)
        {
            if (command == $"reply|{SteamUser.GetSteamID().m_SteamID}|ready")
            {
                ModLog.Msg("Host -> client: ready reply received; checking native loading path.");
                LateJoin.Watch(service);
            }
            else if (command == $"reply|{SteamUser.GetSteamID().m_SteamID}|waiting")
                ModLog.Msg("Host -> client: host is still preparing session.");
        }
        // True tells the patch below to skip native handling.
        return true;
    }
}

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyChatMessage))]
internal static class ReceiveJoinExchange
{
    /// <summary>
    /// Claimed messages skip the native handler; if processing throws, the native handler still
    /// runs.
    /// </summary>
    private static bool Prefix(SteamLobbyService __instance, LobbyChatMsg_t __0)
    {
        try { return !JoinExchange.Receive(__instance, __0); }
        catch (System.Exception exception) { ModLog.Error("Lobby-message processing failed", exception); return true; }
    }
}

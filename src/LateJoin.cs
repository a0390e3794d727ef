/*
 * Lets players join a Steam lobby whose host is already in a running game. On the host, a
 * once-per-second tick and lobby callbacks set the lobby data key "ready" to "true" only while a
 * loaded game is hosted as server, withdraw it when a load starts, and send the game's join-ready
 * message to members. On a client, entering a lobby starts a per-frame coroutine that waits for
 * that key and then calls JoinAsClient, unless the game's own loader has already begun. A prefix
 * on JoinAsClient drops a repeated request for the same host while loading runs.
 */
using System.Collections;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppSteamworks;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace ScheduleIPlayerLimit;

static class LateJoin
{
    static float nextPoll;
    /// <summary>
    /// Together with announcedReady, this records which lobby has already received the ready
    /// message, so the message is sent again when the lobby id changes.
    /// </summary>
    static ulong announcedLobby;
    static bool announcedReady;
    /// <summary>
    /// Holds the ids of lobbies with a waiting coroutine, so re-entering the same lobby does not
    /// start a second one.
    /// </summary>
    static readonly HashSet<ulong> pending = new();

    public static void BeginHostLoad()
    {
        var service = Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
        if (service == null || !service.IsInLobby || !service.IsHost) return;
        announcedReady = false;
        announcedLobby = service._lobbyID;
        // Withdrawn before loading, so queued clients do not start joining while the host's game
        // loads.
        SteamMatchmaking.SetLobbyData(service._lobbySteamID, "ready", "false");
        ModLog.Msg("[PlayerLimit] Host began loading; lobby readiness withdrawn.");
    }

    public static void Tick()
    {
        // Polls at most once per second of real time.
        if (Time.realtimeSinceStartup < nextPoll) return;
        nextPoll = Time.realtimeSinceStartup + 1f;
        var service = Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
        // Leaving the lobby or not owning it resets the announcement state, so a later hosted
        // lobby starts fresh.
        if (service == null || !service.IsInLobby || !service.IsHost)
        {
            announcedReady = false;
            announcedLobby = 0;
            return;
        }
        Publish(service, false);
    }

    public static void Publish(SteamLobbyService service, bool notify)
    {
        var load = Singleton<LoadManager>.Instance;
        if (!service.IsInLobby || !service.IsHost || load == null) return;
        if (announcedLobby != service._lobbyID) { announcedLobby = service._lobbyID; announcedReady = false; }
        // While the game is not loaded or still loading, any published "true" is set back to
        // "false".
        if (!load.IsGameLoaded || load.IsLoading)
        {
            announcedReady = false;
            if (service.GetLobbyData("ready") == "true")
                SteamMatchmaking.SetLobbyData(service._lobbySteamID, "ready", "false");
            return;
        }
        if (!Il2CppFishNet.InstanceFinder.IsServer) return;
        // Publishing also waits for HostSession.EnsureReady to return true.
        if (!HostSession.EnsureReady()) return;
        bool changed = service.GetLobbyData("ready") != "true";
        if (changed)
        {
            // When Steam refuses the write, no message is sent. The key is still not "true", so
            // the next tick, within a second, tries again.
            if (!SteamMatchmaking.SetLobbyData(service._lobbySteamID, "ready", "true"))
            {
                ModLog.Warning("[PlayerLimit] Steam rejected publishing active-session readiness.");
                return;
            }
            ModLog.Msg($"[PlayerLimit] Published active-session readiness for lobby {service._lobbyID}.");
        }
        // When the key flips to "true", the message is sent once. After that, ticks send nothing
        // until a player enters or leaves (notify) or the lobby changes.
        if (changed || notify || !announcedReady)
        {
            service.SendMessage(Lobby.JoinReadyMessage);
            announcedReady = true;
            ModLog.Msg("[PlayerLimit] Sent native ready message to lobby members.");
        }
    }

    // A queued Steam join should continue once the owner publishes readiness,
    // rather than asking the player to retry. The queue remains until Schedule I
    // itself transitions onto its normal client connection route.
    public static void Watch(SteamLobbyService service)
    {
        var load = Singleton<LoadManager>.Instance;
        ModLog.Msg($"[PlayerLimit] Lobby entry: id={service._lobbyID}, inLobby={service.IsInLobby}, owner={service.IsHost}, ready={service.GetLobbyData("ready")}, loaded={load?.IsGameLoaded}, loading={load?.IsLoading}, status={load?.LoadStatus}.");
        // Only non-owner members wait. HashSet.Add returns false when this lobby id already has a
        // running coroutine.
        if (!service.IsInLobby || service.IsHost || !pending.Add(service._lobbyID)) return;
        MelonCoroutines.Start(WaitForHost(service, service._lobbyID));
    }

    /// <summary>
    /// The finally block frees the lobby id on every exit, so a later entry into the same lobby can
    /// wait again.
    /// </summary>
    static IEnumerator WaitForHost(SteamLobbyService service, ulong id)
    {
        float nextWaitLog = Time.realtimeSinceStartup + 60f;
        try
        {
            // The loop ends when the lobby is left, a different lobby is joined, or this player
            // becomes owner.
            while (service.IsInLobby && service._lobbyID == id && !service.IsHost)
            {
                var load = Singleton<LoadManager>.Instance;
                // A load that has started with a status other than None, or has finished, means
                // the game's own join is under way, so the fallback must not start a second one.
                if (load != null && (load.IsGameLoaded || (load.IsLoading && load.LoadStatus != LoadManager.ELoadStatus.None)))
                {
                    ModLog.Msg($"[PlayerLimit] Client fallback defers to native loader: loaded={load.IsGameLoaded}, loading={load.IsLoading}, status={load.LoadStatus}.");
                    yield break;
                }
                if (load != null && service.GetLobbyData("ready") == "true")
                {
                    string connection = service.GetSessionConnectionIdentifier();
                    // The host's connection identifier is needed; while it is empty, the loop
                    // keeps polling each frame.
                    if (!string.IsNullOrWhiteSpace(connection))
                    {
                        ModLog.Msg($"[PlayerLimit] Client fallback starting the native load flow for lobby {id}.");
                        service.JoinAsClient(connection);
                        yield break;
                    }
                }
                if (Time.realtimeSinceStartup >= nextWaitLog)
                {
                    nextWaitLog = Time.realtimeSinceStartup + 60f;
                    ModLog.Msg("[PlayerLimit] Client remains queued for host readiness; waiting continues until loading starts or the lobby is left.");
                }
                yield return null;
            }
        }
        finally { pending.Remove(id); }
    }
}

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
static class PublishCreatedSession
{
    static void Postfix(SteamLobbyService __instance)
    {
        LateJoin.Publish(__instance, false);
    }
}

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
static class NotifyJoiningPlayer
{
    static void Postfix(SteamLobbyService __instance)
    {
        // With notify set to true, every membership change sends the ready message again, even
        // when the key did not change.
        LateJoin.Publish(__instance, true);
    }
}

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyEntered))]
static class ClientJoinBackup
{
    static void Postfix(SteamLobbyService __instance)
    {
        LateJoin.Watch(__instance);
    }
}

[HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.JoinAsClient))]
static class TraceClientLoad
{
    static string? pendingConnection;

    static bool Prefix(string __0)
    {
        var load = Singleton<LoadManager>.Instance;
        // A request is dropped only when it names the same connection as the last one and a load
        // with a status other than None is running. A different host, or a call after loading
        // ends, passes through.
        if (load != null && load.IsLoading && load.LoadStatus != LoadManager.ELoadStatus.None && pendingConnection == __0)
        {
            // The native Steam lobby wakeup and lobby-data ready callback can
            // both reach this method while the first transition is still
            // initializing. Keep only one transition for the same host.
            ModLog.Msg("[PlayerLimit] Suppressed duplicate JoinAsClient request while native loading is active for the same host.");
            return false;
        }
        pendingConnection = __0;
        ModLog.Msg($"[PlayerLimit] Native JoinAsClient requested: connection={__0}, loaded={load?.IsGameLoaded}, loading={load?.IsLoading}, status={load?.LoadStatus}.");
        return true;
    }
}

[HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame))]
static class WithdrawHostReadiness
{
    static void Prefix()
    {
        LateJoin.BeginHostLoad();
    }
}

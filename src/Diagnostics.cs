/*
 * Writes the mod's log lines behind a preference switch, each tagged with the lobby id, host or
 * client role and load status. It also traces the game's two load entry points. Observe is polled
 * to log a state snapshot only when it changes, and Error drops identical errors repeated within
 * ten seconds.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;

namespace ScheduleIPlayerLimit;

static class ModLog
{
    static MelonPreferences_Entry<bool>? enabled;
    static MelonPreferences_Entry<bool>? stacks;
    static string lastState = "", lastError = "";
    static float errorTime, stateTime;
    static bool stalled;
    /// <summary>
    /// Reads false until Initialize has created the entry.
    /// </summary>
    public static bool Enabled => enabled?.Value == true;

    public static void Initialize()
    {
        var category = MelonPreferences.CreateCategory("ScheduleIPlayerLimit");
        enabled = category.CreateEntry("EnableLogging", true, "Enable diagnostic logging");
        stacks = category.CreateEntry("IncludeStackTraces", true, "Include exception stack traces");
    }

    static string Context()
    {
        // A missing lobby or load manager shows as empty fields, and an absent or non-Steam
        // service counts as client.
        var service = Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
        var load = Singleton<LoadManager>.Instance;
        return $"[ELLATRO lobby={service?._lobbyID} role={(service != null && service.IsHost ? "host" : "client")} state={load?.LoadStatus}]";
    }

    public static void Msg(string message)
    {
        if (enabled?.Value == true) MelonLogger.Msg(Context() + " " + message);
    }

    public static void Warning(string message)
    {
        if (enabled?.Value == true) MelonLogger.Warning(Context() + " " + message);
    }

    public static void Error(string message, Exception error)
    {
        if (enabled?.Value != true) return;
        string key = message + error.Message;
        // The key is the message plus the exception text. A failure thrown every frame is
        // therefore logged once per ten seconds rather than once per frame.
        if (key == lastError && Time.realtimeSinceStartup - errorTime < 10f) return;
        lastError = key; errorTime = Time.realtimeSinceStartup;
        // Assumes stacks is set, since the enabled entry, created by the same Initialize call, was
        // just checked.
        MelonLogger.Error(message + ": " + (stacks!.Value ? error.ToString() : error.Message));
    }

    // Poll a small state snapshot so menu/loading deadlocks are visible without
    // narrating every frame. Repeated snapshots are suppressed.
    public static void Observe()
    {
        if (enabled?.Value != true) return;
        var load = Singleton<LoadManager>.Instance;
        string state = $"{Context()} loaded={load?.IsGameLoaded} loading={load?.IsLoading} server={Il2CppFishNet.InstanceFinder.IsServer} client={Il2CppFishNet.InstanceFinder.IsClient} timeScale={Time.timeScale}";
        if (state == lastState)
        {
            // A join may legitimately wait for lobby data or an existing host
            // save load to finish. Continuous repetition is still reported once
            // so real stalls are visible without additional messages.
            if (!stalled && load?.IsLoading == true && Time.realtimeSinceStartup - stateTime >= 60f)
            {
                // Reset when the snapshot next changes, so a later unchanged period can warn
                // again.
                stalled = true;
                Warning("Loading state has not changed for 60 seconds. Compare the host and client handshake logs for this lobby.");
            }
            return;
        }
        lastState = state; stateTime = Time.realtimeSinceStartup; stalled = false;
        // Logged directly rather than through Msg, because the snapshot already begins with the
        // context prefix.
        MelonLogger.Msg(state);
    }
}

[HarmonyPatch]
static class TraceLoadingCalls
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(LoadManager), nameof(LoadManager.StartGame));
        yield return AccessTools.Method(typeof(LoadManager), nameof(LoadManager.LoadAsClient));
    }

    static void Prefix(System.Reflection.MethodBase __originalMethod)
    {
        ModLog.Msg("Loading entry: " + __originalMethod.Name + ".");
    }

    /// <summary>
    /// Returning the exception lets it propagate unchanged to the caller; the finalizer only logs
    /// it.
    /// </summary>
    static Exception? Finalizer(Exception? __exception, System.Reflection.MethodBase __originalMethod)
    {
        if (__exception != null) ModLog.Error("Loading exception in " + __originalMethod.Name, __exception);
        return __exception;
    }
}

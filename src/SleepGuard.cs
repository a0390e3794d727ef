using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace ScheduleIPlayerLimit;

/// <summary>
/// The day stops at 4:00 AM until every player has gone to bed and the host's TimeManager starts the
/// sleep. With players joining and leaving mid-session that start can be missed, which stalls the day
/// for everyone, so the host starts it itself once all players have been ready for 5 s.
/// </summary>
static class SleepGuard
{
    /// <summary>
    /// Real time at which every player was first seen ready, or negative while the wait is reset.
    /// </summary>
    static float readySince = -1f;

    public static void Tick()
    {
        // Polled on real time, so a timeScale of zero does not stop it.
        if (!EveryoneWaiting()) { readySince = -1f; return; }
        if (readySince < 0f) { readySince = Time.realtimeSinceStartup; return; }
        if (Time.realtimeSinceStartup - readySince < 5f) return;
        readySince = -1f;
        ModLog.Warning("[PlayerLimit] Every player is ready to sleep but the sleep has not started after 5 seconds; starting it.");
        NetworkSingleton<TimeManager>.Instance.StartSleep();
    }

    /// <summary>
    /// Host only, with a game loaded, no sleep in progress, and every player that still exists ready.
    /// </summary>
    static bool EveryoneWaiting()
    {
        var load = Singleton<LoadManager>.Instance;
        var time = NetworkSingleton<TimeManager>.Instance;
        if (!InstanceFinder.IsServer || load == null || !load.IsGameLoaded || load.IsLoading || time == null || time.SleepInProgress) return false;
        int players = 0;
        for (var i = 0; i < Player.PlayerList.Count; i++)
        {
            var player = Player.PlayerList[i];
            // Destroyed players (left the session) are skipped.
            if (player == null) continue;
            if (!player.IsReadyToSleep) return false;
            players++;
        }
        return players > 0;
    }
}

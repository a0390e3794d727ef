using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using UnityEngine;

namespace ScheduleIPlayerLimit;

/// <summary>
/// A pause menu sets timeScale to 0. In a shared session that freezes the host's game for every
/// member, including clients still loading into it, so time is set running again. Alone, or with no
/// game loaded, a pause still freezes time.
/// </summary>
static class PauseTimeGuard
{
    public static void Tick()
    {
        if (Time.timeScale != 0f) return;
        var lobby = Singleton<Lobby>.Instance;
        if (lobby == null || !lobby.IsInLobby || lobby.PlayerCount <= 1) return;
        if (Singleton<LoadManager>.Instance?.IsGameLoaded != true) return;
        Time.timeScale = 1f;
        ModLog.Msg("[PlayerLimit] Pause stopped time in a multiplayer session; time scale restored to 1.");
    }
}

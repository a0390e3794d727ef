using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Managing.Transporting;
using Il2CppFishNet.Transporting.Multipass;
using Il2CppFishySteamworks;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;

namespace ScheduleIPlayerLimit;

/// <summary>
/// What MelonLoader and the game do around the mod, on the stand-ins of stubs/: load the mod once,
/// build the game's objects, and run frames.
/// </summary>
public static class Host
{
    public const ulong LocalId = 76561198000000001, FriendId = 76561198000000002;
    static Mod? mod;

    /// <summary>
    /// As MelonLoader: applies the mod's Harmony patches and initializes it, once per process.
    /// Settings come from UserData/MelonPreferences.cfg when it is there.
    /// </summary>
    public static void Boot()
    {
        if (mod != null) return;
        new Harmony("ScheduleI.PlayerLimit").PatchAll(typeof(Mod).Assembly);
        mod = new Mod();
        mod.OnInitializeMelon();
    }

    /// <summary>
    /// As the game at start: a fresh Steam signed in as LocalId, the lobby, loader, network and
    /// time objects, and no customers, quests or players.
    /// </summary>
    public static Lobby NewWorld()
    {
        SteamAPI.Init(LocalId);
        Customer.UnlockedCustomers.Clear();
        Customer.LockedCustomers.Clear();
        Quest.ActiveQuests.Clear();
        Player.PlayerList.Clear();
        Time.timeScale = 1f;
        var game = new GameObject("Game");
        game.AddComponent<LoadManager>();
        game.AddComponent<TimeManager>();
        game.AddComponent<QuestManager>();
        var network = new GameObject("NetworkManager");
        var manager = InstanceFinder.NetworkManager = network.AddComponent<NetworkManager>();
        manager.ServerManager = network.AddComponent<ServerManager>();
        manager.TransportManager = network.AddComponent<TransportManager>();
        var multipass = network.AddComponent<Multipass>();
        multipass.Transports.Add(network.AddComponent<FishySteamworks>());
        manager.TransportManager.Transport = multipass;
        return game.AddComponent<Lobby>();
    }

    /// <summary>
    /// One frame of 1/8 s, a step that float adds up without rounding, so timings repeat exactly:
    /// the clock moves on, Steam delivers its callbacks, the game and the mod update, then the mod's
    /// coroutines step.
    /// </summary>
    public static void Frame()
    {
        Time.realtimeSinceStartup += 0.125f;
        SteamAPI.RunCallbacks();
        LoadManager.Instance.Update();
        mod!.OnUpdate();
        MelonCoroutines.Process();
    }

    public static void Run(float seconds)
    {
        for (int frame = 0; frame < seconds * 8; frame++) Frame();
    }

    /// <summary>
    /// As the game's Host button: a lobby with the game's own 4 slots.
    /// </summary>
    public static SteamLobbyService HostLobby(Lobby lobby)
    {
        lobby._lobbyService.CreateLobby(4);
        Frame();
        return lobby._lobbyService;
    }

    /// <summary>
    /// A hosted lobby, then a loaded game.
    /// </summary>
    public static SteamLobbyService HostGame(Lobby lobby)
    {
        HostLobby(lobby);
        LoadManager.Instance.StartGame("SaveGame_1");
        Run(2f);
        return lobby._lobbyService;
    }
}

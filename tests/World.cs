using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppFishNet.Transporting.Multipass;
using Il2CppFishySteamworks;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Multiplayer;
using Il2CppSteamworks;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScheduleIPlayerLimit.Tests;

/// <summary>
/// The mod loaded once as MelonLoader loads it, and for every test a fresh stand-in game and Steam
/// with the default settings, the mod's log captured.
/// </summary>
public abstract class World : IDisposable
{
    readonly StringWriter log = new();
    readonly List<GameObject> screens = [];
    protected readonly Lobby lobby;
    protected readonly SteamPeer friend = new(Host.FriendId);

    protected World()
    {
        Console.SetOut(log);
        Host.Boot();
        Setting("MaxPlayers", 8);
        Setting("EnableLogging", true);
        Setting("IncludeStackTraces", true);
        lobby = Host.NewWorld();
    }

    /// <summary>Screens are destroyed, so that none is taken for an open lobby panel later.</summary>
    public void Dispose() => screens.ForEach(UnityEngine.Object.Destroy);

    protected SteamLobbyService Service => lobby._lobbyService;
    protected string Log => log.ToString();
    protected int Count(string pattern) => Regex.Matches(Log, Regex.Escape(pattern)).Count;
    protected List<string> Chat => SteamPeer.ChatOf(Service._lobbySteamID);

    protected static void Setting<T>(string key, T value) =>
        MelonPreferences.CreateCategory("ScheduleIPlayerLimit").CreateEntry(key, value).Value = value;

    /// <summary>A lobby hosted from the game's Host button, before any game is loaded.</summary>
    protected CSteamID HostLobby(int others = 0)
    {
        Host.HostLobby(lobby);
        AddMembers(1, others);
        return Service._lobbySteamID;
    }

    /// <summary>Other players join this lobby, numbered from the friend's ID on.</summary>
    protected void AddMembers(int first, int count)
    {
        for (int i = first; i < first + count; i++) new SteamPeer(Host.FriendId + (ulong)i).Join(Service._lobbySteamID);
        Host.Frame();
    }

    protected static FishySteamworks SteamTransport =>
        InstanceFinder.TransportManager.Transport.TryCast<Multipass>().GetTransport<FishySteamworks>();

    /// <summary>This player in the friend's lobby, as after accepting an invite.</summary>
    protected CSteamID JoinFriend(int limit = 8)
    {
        var id = friend.CreateLobby(limit);
        SteamMatchmaking.JoinLobby(id);
        Host.Frame();
        return id;
    }

    protected static T UI<T>(string name, Transform? parent = null) where T : Component, new()
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent!, false);
        return rect as T ?? rect.gameObject.AddComponent<T>();
    }

    /// <summary>The game's lobby screen: a title, an invite button and four portraits in a grid.</summary>
    protected LobbyInterface Screen()
    {
        var root = UI<RectTransform>("LobbyScreen");
        screens.Add(root.gameObject);
        var ui = root.gameObject.AddComponent<LobbyInterface>();
        var grid = UI<GridLayoutGroup>("Players", root);
        (ui.Lobby, ui.Container, ui.LobbyTitle, ui.InviteButton) = (lobby, root, UI<TextMeshProUGUI>("Title", root), UI<Button>("Invite", root));
        ui.PlayerSlots = new(4);
        for (int i = 0; i < 4; i++) ui.PlayerSlots[i] = UI<RectTransform>("Slot", grid.transform);
        return ui;
    }

    protected static Customer NewCustomer()
    {
        var body = new GameObject("Customer");
        body.AddComponent<NetworkObject>();
        var npc = body.AddComponent<NPC>();
        (npc.BakedGUID, npc.MSGConversation) = (Guid.NewGuid().ToString(), new MSGConversation());
        var customer = body.AddComponent<Customer>();
        customer.NPC = npc;
        Customer.UnlockedCustomers.Add(customer);
        return customer;
    }
}

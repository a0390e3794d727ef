/*
 * Checks the session flow between host and clients on simulated time, where Host.Run advances
 * whole seconds and Host.Frame advances one frame. On the host side it covers installing the Steam
 * authenticator, keeping the server listener running, publishing the lobby's "ready" data,
 * answering "LLBL/1" chat requests under a per-member rate limit, keeping time running when paused
 * with others present, and forcing a stalled sleep. On the client side it covers the fallback that
 * starts loading once the host is ready, stepping aside when the game joins on its own, backing
 * off requests, and reporting "loaded".
 */
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;
using Xunit;

namespace ScheduleIPlayerLimit.Tests;

public class SessionTests : World
{
    /// <summary>
    /// The client's readiness request; the host answers each member with "LLBL/1|reply|&lt;member
    /// id&gt;|ready".
    /// </summary>
    const string Request = "LLBL/1|request";

    [Fact]
    public void Host_installs_the_authenticator_once_and_starts_the_listener_5_seconds_apart()
    {
        Host.HostGame(lobby);
        var steam = SteamTransport;
        Assert.IsType<FishNetSteamAuthenticator>(InstanceFinder.ServerManager.Authenticator);
        // The server starts bound to the host's local Steam id and accepts 8 clients.
        Assert.Equal((LocalConnectionState.Started, Host.LocalId.ToString(), 8), (steam.Server.State, steam.ServerBindAddress, steam.Server.MaximumClients));
        // The listener is stopped by hand; it stays down at 2 s and has been restarted by 6 s.
        steam.Server.State = LocalConnectionState.Stopped;
        Host.Run(2f);
        Assert.Equal(LocalConnectionState.Stopped, steam.Server.State);
        Host.Run(4f);
        Assert.Equal(LocalConnectionState.Started, steam.Server.State);
        // The restart does not install the authenticator again.
        Assert.Equal(1, Count("Installed native Steam authenticator"));
    }

    [Fact]
    public void Host_publishes_readiness_when_served_and_withdraws_it_when_loading()
    {
        var id = HostLobby();
        LoadManager.Instance.StartGame("SaveGame_1");
        // While the save loads, "ready" reads "false" at 0.5 s and "true" by 2 s.
        Host.Run(0.5f);
        Assert.Equal("false", Service.GetLobbyData("ready"));
        Host.Run(1.5f);
        Assert.Equal("true", Service.GetLobbyData("ready"));
        friend.Join(id);
        Host.Run(3f);
        // Once on publishing, once for the member who entered, and not on every poll.
        Assert.Equal(2, Chat.Count(text => text == Lobby.JoinReadyMessage));
        LoadManager.Instance.StartGame("SaveGame_2");
        // Starting another load withdraws readiness at once, without advancing time.
        Assert.Equal("false", Service.GetLobbyData("ready"));
    }

    [Fact]
    public void Waiting_client_joins_once_the_host_is_ready_and_a_duplicate_join_is_dropped()
    {
        var id = JoinFriend();
        // Two seconds of waiting do not start a load while the host has not published readiness.
        Host.Run(2f);
        Assert.False(LoadManager.Instance.IsLoading);
        // Setting "ready" to "true" makes the fallback begin the native load on the very next
        // frame.
        friend.SetData(id, "ready", "true");
        Host.Frame();
        Assert.Contains("Client fallback starting the native load flow", Log);
        Assert.True(LoadManager.Instance.IsLoading);
        // The game's own wakeup on the host's ready message reaches JoinAsClient a second time.
        friend.Chat(id, Lobby.JoinReadyMessage);
        Host.Frame();
        Assert.Equal(1, Count("Native JoinAsClient requested"));
        Assert.Contains("Suppressed duplicate JoinAsClient", Log);
    }

    [Fact]
    public void Waiting_client_steps_aside_when_the_game_joins_by_itself()
    {
        var id = JoinFriend();
        friend.SetData(id, "ready", "true");
        // The lobby data and the game's own ready message arrive in the same frame, so the game's
        // join goes first and the fallback only logs its deferral.
        friend.Chat(id, Lobby.JoinReadyMessage);
        Host.Frame();
        Assert.Contains("Client fallback defers to native loader", Log);
        Assert.DoesNotContain("Client fallback starting", Log);
    }

    [Fact]
    public void Host_answers_a_member_at_most_every_4_seconds_and_passes_other_chat_to_the_game()
    {
        var id = Host.HostGame(lobby)._lobbySteamID;
        friend.Join(id);
        // Two requests inside the window get a single reply; a third request sent 4.5 s later is
        // answered, which makes two replies in all.
        friend.Chat(id, Request);
        friend.Chat(id, Request);
        Host.Run(3.5f);
        string reply = $"LLBL/1|reply|{Host.FriendId}|ready";
        Assert.Single(Chat, reply);
        Host.Run(1f);
        friend.Chat(id, Request);
        Host.Run(1f);
        Assert.Equal(2, Chat.Count(text => text == reply));
        // A member who asked and left before the host read it is not answered.
        var stranger = new Il2CppSteamworks.SteamPeer(Host.FriendId + 1);
        stranger.Join(id);
        stranger.Chat(id, Request);
        stranger.Leave(id);
        friend.Chat(id, "hello");
        Host.Run(5f);
        Assert.DoesNotContain($"LLBL/1|reply|{Host.FriendId + 1}|ready", Chat);
        // Ordinary chat still reaches the game, while every "LLBL/1" message is kept out of the
        // game's chat.
        Assert.Contains("hello", Service.ReceivedChat);
        Assert.DoesNotContain(Service.ReceivedChat, text => text.StartsWith("LLBL/1|"));
    }

    [Fact]
    public void Client_reports_loaded_once_and_backs_off_its_requests()
    {
        var id = JoinFriend();
        // 5 s after each of the first 12, then 15 s.
        Host.Run(61f);
        // Requests go out at 0, 5 and so on up to 60 s, which is 13 by 61 s; the next one is not
        // due until 75 s, so at 74 s the count is still 13.
        Assert.Equal(13, Chat.Count(text => text == Request));
        Host.Run(13f);
        Assert.Equal(13, Chat.Count(text => text == Request));
        // Once the client is loading, a single "loaded" message is sent.
        LoadManager.Instance.LoadAsClient(id.ToString());
        Host.Run(5f);
        Assert.Single(Chat, "LLBL/1|loaded");
    }

    [Fact]
    public void Pause_keeps_time_running_only_with_others_in_the_lobby()
    {
        var id = Host.HostGame(lobby)._lobbySteamID;
        var menu = new GameObject("PauseMenu").AddComponent<PauseMenu>();
        // With the host alone, pausing stops time; after a friend joins and one frame passes, time
        // runs at normal speed again.
        menu.Pause();
        Host.Frame();
        Assert.Equal(0f, Time.timeScale);
        friend.Join(id);
        Host.Frame();
        Assert.Equal(1f, Time.timeScale);
        menu.OnDestroy();
    }

    [Fact]
    public void Host_starts_a_stalled_sleep_after_5_seconds_of_everyone_ready()
    {
        Host.HostGame(lobby);
        var players = new[] { new GameObject("A").AddComponent<Player>(), new GameObject("B").AddComponent<Player>() };
        Player.PlayerList.AddRange(players);
        players[0].IsReadyToSleep = true;
        // With only one of two players ready there is no sleep even after 8 s.
        Host.Run(8f);
        Assert.False(TimeManager.Instance.SleepInProgress);
        players[1].IsReadyToSleep = true;
        // Once both are ready, the sleep has not started at 4.5 s but has started by 5.5 s, just
        // past the 5 second wait.
        Host.Run(4.5f);
        Assert.False(TimeManager.Instance.SleepInProgress);
        Host.Run(1f);
        Assert.True(TimeManager.Instance.SleepInProgress);
    }
}

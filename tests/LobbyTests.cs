/*
 * Checks that the configured player limit reaches each place the game caps a session. It covers
 * the Steam lobby the host creates, the stored member array, the FishNet Steam transport and its
 * server socket, the lobby screen's title, slots and invite button, and the invite entry added to
 * the pause menu. Each test drives the World fixture's simulated host, Steam service and log, and
 * then asserts on log text, lobby limits and UI state.
 */
using System.Linq;
using Il2CppScheduleOne.UI;
using Il2CppSteamworks;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ScheduleIPlayerLimit.Tests;

public class LobbyTests : World
{
    [Fact]
    public void Initialize_prints_the_banner_and_the_limit_is_clamped_to_4_through_32()
    {
        // With no setting changed, the banner reports the default of 8 players.
        new Mod().OnInitializeMelon();
        Assert.Contains("READY FOR  8 PLAYERS", Log);
        // 40 is above the upper bound, so Mod.Limit reads 32.
        Setting("MaxPlayers", 40);
        Assert.Equal(32, Mod.Limit);
        // 2 is below the lower bound, so the limit is raised to 4.
        Setting("MaxPlayers", 2);
        Assert.Equal(4, Mod.Limit);
        // With logging off, a second initialization writes no banner, so the count stays at the
        // one from the first run.
        Setting("EnableLogging", false);
        new Mod().OnInitializeMelon();
        Assert.Equal(1, Count("READY FOR"));
    }

    [Fact]
    public void Hosted_lobby_gets_the_configured_slots_and_the_owner_enforces_them()
    {
        // The request asks for 4 slots, but the log below shows 8, the limit configured when the
        // lobby is created.
        Service.CreateLobby(4);
        // Changed before Steam's callback arrives, so the owner finds 8 slots and enforces 12.
        Setting("MaxPlayers", 12);
        Host.Frame();
        Assert.Contains("Creating Steam lobby with 8 player slots", Log);
        Assert.Contains("SetLobbyMemberLimit(12) returned True", Log);
        // Reads the limit back from Steam matchmaking, so the enforced 12 is checked on the lobby
        // itself and not only in the log.
        Assert.Equal(12, SteamMatchmaking.GetLobbyMemberLimit(Service._lobbySteamID));
    }

    [Fact]
    public void A_fifth_member_is_stored()
    {
        HostLobby(others: 4);
        // The member array is sized to the 32 maximum rather than to the configured 8, so a fifth
        // member at index 4 has room.
        Assert.Equal(32, Service._players.Length);
        Assert.Equal(5, lobby.PlayerCount);
    }

    [Fact]
    public void Transport_and_socket_take_the_configured_limit()
    {
        var steam = SteamTransport;
        // Both calls ask for 4 clients, yet the transport and its server socket each report the
        // configured 8.
        steam.SetMaximumClients(4);
        steam.Server.StartConnection("host", 7770, 4, true);
        Assert.Equal(8, steam.MaximumClients);
        Assert.Equal(8, steam.Server.MaximumClients);
    }

    [Fact]
    public void Lobby_screen_shows_the_capacity_and_fills_every_slot()
    {
        HostLobby(others: 4);
        var ui = Screen();
        ui.Start();
        // The count is the host plus 4 others, over the configured 8.
        Assert.Equal("Lobby (5/8)", ui.LobbyTitle.text);
        Assert.Equal(8, ui.PlayerSlots.Length);
        Assert.Equal(5, ui.PlayerSlots.Count(slot => slot.gameObject.activeSelf));
        // After one member leaves, a frame and a refresh, one fewer slot is active.
        new SteamPeer(Host.FriendId + 4).Leave(Service._lobbySteamID);
        Host.Frame();
        ui.UpdatePlayers();
        Assert.Equal(4, ui.PlayerSlots.Count(slot => slot.gameObject.activeSelf));
        // All 8 slots sit in the same grid, laid out in a fixed 4 columns, which makes two rows.
        var grid = ui.PlayerSlots[0].parent.GetComponent<GridLayoutGroup>();
        Assert.Equal(8, grid.transform.childCount);
        Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 4), (grid.constraint, grid.constraintCount));
    }

    [Fact]
    public void Lobby_screen_rules_without_a_lobby_and_beyond_32()
    {
        var ui = Screen();
        // Outside a lobby the configured limit is shown; only the number before ')' changes.
        ui.LobbyTitle.text = "Lobby 3/4 (0/4)";
        ui.LateUpdate();
        Assert.Equal("Lobby 3/4 (0/8)", ui.LobbyTitle.text);
        // The copies start hidden.
        Assert.Equal(4, ui.PlayerSlots.Count(slot => slot.gameObject.activeSelf));
        // No lobby: the game's own fill runs and clears its four slots.
        ui.UpdatePlayers();
        // Every slot is hidden afterwards, including the copies beyond the game's four.
        Assert.All(ui.PlayerSlots, slot => Assert.False(slot.gameObject.activeSelf));
        // A lobby of 40 is shown as such, but the screen keeps its 8 slots: never more than 32.
        JoinFriend(limit: 40);
        // The title reports the friend's lobby of 40.
        ui.UpdateUI();
        Assert.Equal("Lobby (2/40)", ui.LobbyTitle.text);
        Assert.Equal(8, ui.PlayerSlots.Length);
    }

    [Fact]
    public void Invite_button_is_usable_by_the_owner_while_a_slot_is_free()
    {
        // The host plus 3 others is 4 of 8, so a slot is free and the owner's button is shown and
        // clickable.
        HostLobby(others: 3);
        var ui = Screen();
        ui.UpdateUI();
        Assert.True(ui.InviteButton.gameObject.activeSelf && ui.InviteButton.interactable);
        AddMembers(4, 4);
        // Once the added members are in the lobby, the button is both hidden and not interactable.
        ui.UpdateUI();
        Assert.False(ui.InviteButton.gameObject.activeSelf || ui.InviteButton.interactable);
    }

    [Fact]
    public void Pause_menu_offers_an_invite_while_the_owner_has_a_free_slot()
    {
        var id = HostLobby();
        var menu = UI<PauseMenu>("PauseMenu");
        menu.Container = UI<RectTransform>("Container", menu.transform);
        // Pausing puts the invite entry first in the container, counting the lone host as 1 of 8.
        menu.Pause();
        var invite = menu.Container.GetChild(0);
        Assert.Equal("Invite friends (1/8)", invite.GetComponent<TextMeshProUGUI>().text);
        // Clicking opens exactly one Steam invite dialog, and it is for the hosted lobby's id.
        invite.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(id, Assert.Single(SteamFriends.InviteDialogs));
        // The lobby screen on show has its own button.
        var ui = Screen();
        ui.Start();
        // The entry is hidden while a lobby screen exists and comes back once that screen is
        // destroyed.
        menu.LateUpdate();
        Assert.False(invite.gameObject.activeSelf);
        UnityEngine.Object.Destroy(ui.gameObject);
        menu.LateUpdate();
        Assert.True(invite.gameObject.activeSelf);
        // Resuming hides the entry, and destroying the menu removes it so the container is left
        // empty.
        menu.Resume();
        Assert.False(invite.gameObject.activeSelf);
        menu.OnDestroy();
        Assert.Equal(0, menu.Container.childCount);
    }
}

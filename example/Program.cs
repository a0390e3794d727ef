// Starts the mod the way MelonLoader and the game do, on the stand-ins of stubs/, and prints its log:
// a hosted lobby gets the configured slots, the running session is published as ready, and a friend
// who joins and asks gets the host's "ready" reply.
using Il2CppSteamworks;
using ScheduleIPlayerLimit;

Host.Boot();
var lobby = Host.NewWorld();
var service = Host.HostGame(lobby);
var friend = new SteamPeer(Host.FriendId);
friend.Join(service._lobbySteamID);
Host.Run(1f);
friend.Chat(service._lobbySteamID, "LLBL/1|request");
Host.Run(2f);
System.Console.WriteLine($"Lobby {service._lobbyID}: {SteamMatchmaking.GetNumLobbyMembers(service._lobbySteamID)}/{SteamMatchmaking.GetLobbyMemberLimit(service._lobbySteamID)} members, ready={service.GetLobbyData("ready")}.");

// Stand-in for Steamworks (the Il2Cpp interop of Steamworks.NET) and the Steam service behind it.
// Lobbies live in this process's memory: members in order with an owner, a member limit, lobby data
// and chat. As Steam does, it queues callbacks for the local user and delivers them on RunCallbacks.
// SteamPeer lets another Steam user join, leave, chat and own lobbies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSteamworks;

public struct CSteamID(ulong id)
{
    public ulong m_SteamID = id;
    public override string ToString() => m_SteamID.ToString();
}

public enum EChatEntryType { k_EChatEntryTypeInvalid, k_EChatEntryTypeChatMsg }
public enum ELobbyType { k_ELobbyTypePrivate, k_ELobbyTypeFriendsOnly, k_ELobbyTypePublic }
public enum EBeginAuthSessionResult { k_EBeginAuthSessionResultOK, k_EBeginAuthSessionResultInvalidTicket }

public struct LobbyCreated_t { public ulong m_ulSteamIDLobby; }
public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; }
public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby, m_ulSteamIDUserChanged; }
public struct LobbyChatMsg_t { public ulong m_ulSteamIDLobby, m_ulSteamIDUser; public uint m_iChatID; }

public static class Callback<T>
{
    public static void Create(Action<T> handler) => SteamAPI.handlers.Add(handler);
}

public static class SteamAPI
{
    internal static readonly List<Delegate> handlers = [];
    internal static readonly Dictionary<ulong, SteamPeer.Lobby> lobbies = [];
    static readonly Queue<Action> callbacks = new();
    static ulong nextLobby = 109775240000000001;

    public static SteamPeer Local { get; private set; }

    /// <summary>Starts a fresh Steam: no lobbies, no callbacks, this process signed in as localUser.</summary>
    public static void Init(ulong localUser)
    {
        handlers.Clear();
        lobbies.Clear();
        callbacks.Clear();
        SteamFriends.InviteDialogs.Clear();
        Local = new SteamPeer(localUser);
    }

    public static void RunCallbacks()
    {
        while (callbacks.TryDequeue(out var callback)) callback();
    }

    internal static ulong NewLobby() => nextLobby++;

    internal static void Post<T>(T value) =>
        callbacks.Enqueue(() => { foreach (var handler in handlers.OfType<Action<T>>().ToList()) handler(value); });
}

/// <summary>A Steam user. SteamAPI.Local is this process's; the others stand for remote players.</summary>
public sealed class SteamPeer(ulong id)
{
    internal sealed class Lobby
    {
        public ulong Owner;
        public int Limit;
        public readonly List<ulong> Members = [];
        public readonly Dictionary<string, string> Data = [];
        public readonly List<(ulong Sender, byte[] Body)> Chat = [];
    }

    public CSteamID Id => new(id);

    static bool LocalIn(Lobby lobby) => SteamAPI.Local != null && lobby.Members.Contains(SteamAPI.Local.Id.m_SteamID);
    bool IsLocal => ReferenceEquals(this, SteamAPI.Local);

    public CSteamID CreateLobby(int limit)
    {
        ulong lobbyId = SteamAPI.NewLobby();
        SteamAPI.lobbies[lobbyId] = new Lobby { Owner = id, Limit = limit, Members = { id } };
        if (IsLocal)
        {
            SteamAPI.Post(new LobbyCreated_t { m_ulSteamIDLobby = lobbyId });
            SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobbyId });
        }
        return new CSteamID(lobbyId);
    }

    /// <summary>Refused when the lobby is gone, full, or already holds this user.</summary>
    public bool Join(CSteamID lobbyId)
    {
        var lobby = Of(lobbyId);
        if (lobby == null || lobby.Members.Count >= lobby.Limit || lobby.Members.Contains(id)) return false;
        bool notify = LocalIn(lobby);
        lobby.Members.Add(id);
        if (IsLocal) SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobbyId.m_SteamID });
        else if (notify) SteamAPI.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_ulSteamIDUserChanged = id });
        return true;
    }

    /// <summary>Ownership passes to the longest-standing member left.</summary>
    public void Leave(CSteamID lobbyId)
    {
        var lobby = Of(lobbyId);
        if (lobby == null || !lobby.Members.Remove(id)) return;
        if (lobby.Owner == id && lobby.Members.Count > 0) lobby.Owner = lobby.Members[0];
        if (LocalIn(lobby)) SteamAPI.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_ulSteamIDUserChanged = id });
    }

    public bool Send(CSteamID lobbyId, byte[] body)
    {
        var lobby = Of(lobbyId);
        if (lobby == null || !lobby.Members.Contains(id)) return false;
        lobby.Chat.Add((id, body));
        if (LocalIn(lobby))
            SteamAPI.Post(new LobbyChatMsg_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_ulSteamIDUser = id, m_iChatID = (uint)(lobby.Chat.Count - 1) });
        return true;
    }

    public bool Chat(CSteamID lobbyId, string text) => Send(lobbyId, Encoding.UTF8.GetBytes(text));

    /// <summary>Only the owner may write lobby data or the member limit.</summary>
    public bool SetData(CSteamID lobbyId, string key, string value)
    {
        var lobby = Of(lobbyId);
        if (lobby?.Owner != id) return false;
        lobby.Data[key] = value;
        return true;
    }

    public bool SetLimit(CSteamID lobbyId, int limit)
    {
        var lobby = Of(lobbyId);
        if (lobby?.Owner != id || limit < lobby.Members.Count) return false;
        lobby.Limit = limit;
        return true;
    }

    /// <summary>The text of every chat entry of a lobby, in order.</summary>
    public static List<string> ChatOf(CSteamID lobbyId) =>
        SteamAPI.lobbies[lobbyId.m_SteamID].Chat.Select(entry => Encoding.UTF8.GetString(entry.Body)).ToList();

    internal static Lobby Of(CSteamID lobbyId) => SteamAPI.lobbies.GetValueOrDefault(lobbyId.m_SteamID);
}

public static class SteamUser
{
    public static CSteamID GetSteamID() => SteamAPI.Local.Id;
}

public static class SteamFriends
{
    /// <summary>The lobbies whose invite overlay was asked for, in order.</summary>
    public static readonly List<CSteamID> InviteDialogs = [];

    public static void ActivateGameOverlayInviteDialog(CSteamID lobby) => InviteDialogs.Add(lobby);
}

public static class SteamMatchmaking
{
    public static CSteamID CreateLobby(ELobbyType type, int cMaxMembers) => SteamAPI.Local.CreateLobby(cMaxMembers);
    public static bool JoinLobby(CSteamID lobby) => SteamAPI.Local.Join(lobby);
    public static int GetLobbyMemberLimit(CSteamID lobby) => SteamPeer.Of(lobby)?.Limit ?? 0;
    public static bool SetLobbyMemberLimit(CSteamID lobby, int cMaxMembers) => SteamAPI.Local.SetLimit(lobby, cMaxMembers);
    public static string GetLobbyData(CSteamID lobby, string key) => SteamPeer.Of(lobby)?.Data.GetValueOrDefault(key) ?? "";
    public static bool SetLobbyData(CSteamID lobby, string key, string value) => SteamAPI.Local.SetData(lobby, key, value);
    public static int GetNumLobbyMembers(CSteamID lobby) => SteamPeer.Of(lobby)?.Members.Count ?? 0;
    public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) => new(SteamPeer.Of(lobby).Members[index]);
    public static CSteamID GetLobbyOwner(CSteamID lobby) => new(SteamPeer.Of(lobby)?.Owner ?? 0);

    public static bool SendLobbyChatMsg(CSteamID lobby, byte[] pvMsgBody, int cubMsgBody) => SteamAPI.Local.Send(lobby, pvMsgBody[..cubMsgBody]);

    /// <summary>Copies at most cubData bytes of the entry into pvData and returns how many it copied.</summary>
    public static int GetLobbyChatEntry(CSteamID lobby, int iChatID, out CSteamID pSteamIDUser, Il2CppStructArray<byte> pvData, int cubData, out EChatEntryType peChatEntryType)
    {
        var chat = SteamPeer.Of(lobby)?.Chat;
        if (chat == null || iChatID < 0 || iChatID >= chat.Count)
        {
            pSteamIDUser = default;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            return 0;
        }
        var (sender, body) = chat[iChatID];
        int length = Math.Min(Math.Min(body.Length, cubData), pvData.Length);
        for (int i = 0; i < length; i++) pvData[i] = body[i];
        pSteamIDUser = new CSteamID(sender);
        peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
        return length;
    }
}

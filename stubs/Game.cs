// Stand-in for the game, Schedule I (its Il2CppScheduleOne interop types): the classes and methods the
// mod reads or patches, each doing the plain part of its job that the mod's code rests on. Not the game:
// no scenes, saves, NPC behaviour or networking; a load takes one second of the host's clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppFishNet;
using Il2CppFishNet.Authenticating;
using Il2CppFishNet.Object;
using Il2CppFishNet.Transporting;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppSteamworks;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>The newest instance is the one the game finds.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected Singleton() => Instance = (T)this;
    }

    public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        protected NetworkSingleton() => Instance = (T)this;
    }
}

namespace Il2CppScheduleOne.Networking
{
    public class Lobby : Singleton<Lobby>
    {
        public const string JoinReadyMessage = "ready";
        public SteamLobbyService _lobbyService = new();

        public bool IsInLobby => _lobbyService.IsInLobby;
        public bool IsHost => _lobbyService.IsHost;
        public int PlayerCount => GetLobbyMemberIDs()?.Count ?? 0;

        /// <summary>The members the service last stored, or null outside a lobby.</summary>
        public List<CSteamID> GetLobbyMemberIDs() =>
            IsInLobby ? _lobbyService._players.Where(id => id.m_SteamID != 0).ToList() : null;
    }

    public class SteamLobbyService : Il2CppObjectBase
    {
        public ulong _lobbyID;
        public CSteamID _lobbySteamID;
        /// <summary>The game keeps room for its own four players.</summary>
        public Il2CppStructArray<CSteamID> _players = new(4);
        /// <summary>Every chat text that reached the game's own handler.</summary>
        public readonly List<string> ReceivedChat = [];

        public SteamLobbyService()
        {
            Callback<LobbyCreated_t>.Create(OnLobbyCreated);
            Callback<LobbyEnter_t>.Create(OnLobbyEntered);
            Callback<LobbyChatUpdate_t>.Create(PlayerEnterOrLeave);
            Callback<LobbyChatMsg_t>.Create(OnLobbyChatMessage);
        }

        public bool IsInLobby => _lobbyID != 0;
        public bool IsHost => IsInLobby && SteamMatchmaking.GetLobbyOwner(_lobbySteamID).m_SteamID == SteamUser.GetSteamID().m_SteamID;

        public void CreateLobby(int maxPlayers) => SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, maxPlayers);

        public void OnLobbyCreated(LobbyCreated_t result) => _lobbySteamID = new CSteamID(_lobbyID = result.m_ulSteamIDLobby);

        public void OnLobbyEntered(LobbyEnter_t result)
        {
            _lobbySteamID = new CSteamID(_lobbyID = result.m_ulSteamIDLobby);
            UpdateLobbyMembers();
        }

        public void PlayerEnterOrLeave(LobbyChatUpdate_t update) => UpdateLobbyMembers();

        public void UpdateLobbyMembers()
        {
            for (int i = 0; i < _players.Length; i++) _players[i] = default;
            for (int i = 0; i < SteamMatchmaking.GetNumLobbyMembers(_lobbySteamID); i++)
                _players[i] = SteamMatchmaking.GetLobbyMemberByIndex(_lobbySteamID, i);
        }

        /// <summary>A client that is not in a game yet joins when the owner says it is ready.</summary>
        public void OnLobbyChatMessage(LobbyChatMsg_t message)
        {
            var buffer = new Il2CppStructArray<byte>(4096);
            int length = SteamMatchmaking.GetLobbyChatEntry(_lobbySteamID, (int)message.m_iChatID, out var sender, buffer, 4096, out _);
            string text = Encoding.UTF8.GetString(buffer.Take(length).ToArray());
            ReceivedChat.Add(text);
            if (text == Lobby.JoinReadyMessage && !IsHost && sender.m_SteamID == SteamMatchmaking.GetLobbyOwner(_lobbySteamID).m_SteamID &&
                Singleton<LoadManager>.Instance is { IsGameLoaded: false })
                JoinAsClient(GetSessionConnectionIdentifier());
        }

        public void SendMessage(string text)
        {
            var body = Encoding.UTF8.GetBytes(text);
            SteamMatchmaking.SendLobbyChatMsg(_lobbySteamID, body, body.Length);
        }

        public string GetLobbyData(string key) => SteamMatchmaking.GetLobbyData(_lobbySteamID, key);

        /// <summary>Clients connect to the owner's Steam ID.</summary>
        public string GetSessionConnectionIdentifier() => SteamMatchmaking.GetLobbyOwner(_lobbySteamID).ToString();

        public void JoinAsClient(string connection) => Singleton<LoadManager>.Instance.LoadAsClient(connection);
    }

    public class FishNetSteamAuthenticator : Authenticator
    {
        public enum EAuthMode { None, Host, Client }
        public EAuthMode _authMode;

        public void SetAuthMode(EAuthMode mode) => _authMode = mode;

        /// <summary>Host: a client's Steam ticket arrived; Steam checks it and the host answers.</summary>
        public void OnSteamAuthBroadcast(int connectionId, byte[] ticket, CSteamID sender)
        {
            var result = Platform.PlatformAuth.BeginAuthSession(ticket, sender);
            SendAuthenticationResponse(connectionId, result == EBeginAuthSessionResult.k_EBeginAuthSessionResultOK);
        }

        public void SendAuthenticationResponse(int connectionId, bool accepted) => OnHostAuthenticationResult(connectionId, accepted);
        public void OnHostAuthenticationResult(int connectionId, bool accepted) { }
        public void OnResponseBroadcast(bool accepted) { }
        public void ClientManager_OnClientConnectionState(ClientConnectionStateArgs args) { }
        public void ServerManager_OnRemoteConnectionState(int connectionId, RemoteConnectionStateArgs args) { }
    }
}

namespace Il2CppScheduleOne.Platform
{
    public static class PlatformAuth
    {
        /// <summary>The stand-in takes any non-empty ticket; a missing one throws.</summary>
        public static EBeginAuthSessionResult BeginAuthSession(byte[] ticket, CSteamID steamId) =>
            ticket.Length > 0 ? EBeginAuthSessionResult.k_EBeginAuthSessionResultOK : EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public enum ELoadStatus { None, LoadingScene, LoadingEntity }
        public bool IsGameLoaded, IsLoading;
        public ELoadStatus LoadStatus;
        /// <summary>How long a load takes on the host's clock.</summary>
        public float LoadSeconds = 1f;
        bool hosting;
        float done;

        /// <summary>
        /// The save folder is ignored: this stub reads no save and only starts the timed load,
        /// where the game loads the named save.
        /// </summary>
        public void StartGame(string saveFolder) => Begin(true);

        public void LoadAsClient(string steamId64)
        {
            if (string.IsNullOrEmpty(steamId64)) throw new ArgumentException("No host to connect to.", nameof(steamId64));
            // No connection to the given host is made here; the stub runs the same timed load as
            // hosting, and Update then only flags FishNet as a client.
            Begin(false);
        }

        void Begin(bool host)
        {
            (IsLoading, IsGameLoaded, LoadStatus, hosting, done) = (true, false, ELoadStatus.LoadingScene, host, Time.realtimeSinceStartup + LoadSeconds);
        }

        /// <summary>Called each frame; a finished load starts FishNet as server and client, or as client.</summary>
        public void Update()
        {
            if (!IsLoading || Time.realtimeSinceStartup < done) return;
            (IsLoading, IsGameLoaded, LoadStatus) = (false, true, ELoadStatus.None);
            // This stub only sets the server and client flags on the NetworkManager; the game
            // starts real FishNet connections at this point.
            InstanceFinder.NetworkManager.IsServer = hosting;
            InstanceFinder.NetworkManager.IsClient = true;
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class PauseMenu : MonoBehaviour
    {
        public RectTransform Container;
        public bool IsPaused;

        public void Pause() { IsPaused = true; Time.timeScale = 0f; }
        public void Resume() { IsPaused = false; Time.timeScale = 1f; }
        public void LateUpdate() { }
        public void OnDestroy() { }
    }
}

namespace Il2CppScheduleOne.UI.MainMenu
{
    /// <summary>Only imported by src/; a namespace needs a type for its `using` to compile.</summary>
    public class MainMenuScreen : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Noise
{
    /// <summary>Only imported by src/; a namespace needs a type for its `using` to compile.</summary>
    public class NoiseEvent { }
}

namespace Il2CppScheduleOne.UI.Multiplayer
{
    using Il2CppScheduleOne.Networking;

    /// <summary>The lobby screen, built for four portraits.</summary>
    public class LobbyInterface : MonoBehaviour
    {
        public Lobby Lobby;
        public RectTransform Container;
        public TextMeshProUGUI LobbyTitle;
        public Il2CppReferenceArray<RectTransform> PlayerSlots;
        public Button InviteButton;

        public void Start() => UpdateUI();
        public void LateUpdate() { }

        public void UpdateUI()
        {
            LobbyTitle.text = $"Lobby ({Lobby.PlayerCount}/4)";
            UpdateButtons();
            UpdatePlayers();
        }

        void UpdateButtons()
        {
            bool canInvite = Lobby.IsHost && Lobby.PlayerCount < 4;
            InviteButton.gameObject.SetActive(canInvite);
            InviteButton.interactable = canInvite;
        }

        public void UpdatePlayers()
        {
            var members = Lobby != null && Lobby.IsInLobby ? Lobby.GetLobbyMemberIDs() : null;
            for (int i = 0; i < 4; i++)
                if (members != null && i < members.Count) DisplayPlayer(i, members[i]); else ClearPlayer(i);
        }

        /// <summary>
        /// The player's ID is ignored: this stub only shows the slot, where the game's lobby screen
        /// also fills it in with that player's details.
        /// </summary>
        public void DisplayPlayer(int index, CSteamID player) => PlayerSlots[index].gameObject.SetActive(true);
        public void ClearPlayer(int index) => PlayerSlots[index].gameObject.SetActive(false);
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : NetworkBehaviour
    {
        public string BakedGUID;
        public MSGConversation MSGConversation;
    }
}

namespace Il2CppScheduleOne.Messaging
{
    public class MSGConversation
    {
        public List<Response> currentResponses = [];
    }

    public class Response
    {
        public string label;
        public Il2CppSystem.Action callback;
        public bool disableDefaultResponseBehaviour;
    }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }

    public class Quest : MonoBehaviour
    {
        public static readonly List<Quest> ActiveQuests = [];
        public Guid GUID;
        public EQuestState State;
    }

    public class Contract : Quest
    {
        /// <summary>The customer's network object.</summary>
        public NetworkObject Customer;
    }

    public class QuestManager : NetworkSingleton<QuestManager>
    {
        /// <summary>Replicated from the host: the contract quest exists, but no customer is linked to it yet.</summary>
        public Contract RpcLogic___CreateContract_Networked_1398737152(Guid guid, NetworkObject customer)
        {
            var contract = new GameObject("Contract").AddComponent<Contract>();
            (contract.GUID, contract.Customer, contract.State) = (guid, customer, EQuestState.Active);
            Quest.ActiveQuests.Add(contract);
            return contract;
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer : NetworkBehaviour
    {
        public static readonly List<Customer> UnlockedCustomers = [], LockedCustomers = [];
        public NPC NPC;
        public Contract CurrentContract;
        public bool IsAwaitingDelivery;
        /// <summary>The deal on offer, if any.</summary>
        public object OfferedContractInfo;

        public void AssignContract(Contract contract) => CurrentContract = contract;
        public void SetIsAwaitingDelivery(bool value) => IsAwaitingDelivery = value;

        public bool IsReadyForHandover() => CurrentContract != null && IsAwaitingDelivery;

        public bool IsHandoverChoiceValid(out string invalidReason)
        {
            invalidReason = CurrentContract == null ? "no active contract" : "";
            return invalidReason.Length == 0;
        }

        public bool EvaluateCounteroffer(float price) => OfferedContractInfo != null && price > 0f;

        /// <summary>Rebuilds every response's callback for the offer on the phone; without an offer it throws.</summary>
        public void RpcLogic___SetUpResponseCallbacks_2166136261()
        {
            var responses = NPC.MSGConversation.currentResponses;
            foreach (var response in responses) response.callback = null;
            if (OfferedContractInfo == null) throw new InvalidOperationException("No contract offer to respond to.");
            foreach (var response in responses)
            {
                response.callback = response.label switch
                {
                    "ACCEPT_CONTRACT" => AcceptContractClicked,
                    "REJECT_CONTRACT" => () => OfferedContractInfo = null,
                    "COUNTEROFFER" => () => SendCounteroffer(1f),
                    _ => null,
                };
                response.disableDefaultResponseBehaviour = response.callback != null;
            }
        }

        public void AcceptContractClicked() => ContractAccepted();
        public void ContractAccepted() => OfferedContractInfo = null;
        public void SendCounteroffer(float price) => RpcLogic___ProcessCounterOfferServerSide_3906235478(price);
        public void RpcLogic___ProcessCounterOfferServerSide_3906235478(float price) => EvaluateCounteroffer(price);

        /// <summary>Hands the goods over for the current contract; there must be one.</summary>
        public void ProcessHandover()
        {
            if (CurrentContract == null) throw new InvalidOperationException("No contract to hand over.");
            RpcLogic___ProcessHandoverServerSide_2810530718();
        }

        public void RpcLogic___ProcessHandoverServerSide_2810530718()
        {
            CurrentContract.State = EQuestState.Completed;
            RpcLogic___ProcessHandoverClient_1284924421();
        }

        public void RpcLogic___ProcessHandoverClient_1284924421() => (CurrentContract, IsAwaitingDelivery) = (null, false);
        public void RpcLogic___ReceiveCustomerData_2280245436(string data) { }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    /// <summary>Leaves the sleep to whoever starts it: the stand-in has no clock of its own.</summary>
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 400;
        public bool SleepInProgress;
        public void StartSleep() => SleepInProgress = true;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : NetworkBehaviour
    {
        public static readonly List<Player> PlayerList = [];
        public bool IsReadyToSleep;
    }
}

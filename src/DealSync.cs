/*
 * Mirrors the host's per-customer deal state to clients through lobby chat. Tick runs repeatedly.
 * On the host, every 2 seconds Queue turns each customer's active contract GUID and delivery-ready
 * flag into a snapshot and queues only changed ones in outgoing. Tick then sends at most one
 * queued message per 0.15 s through JoinExchange.Send. On a client, every 2 seconds it repairs
 * missing deal-response callbacks and runs Apply on snapshots that Receive stored in incoming, and
 * every 30 seconds it asks the host for a full resend. All state is static and is wiped by Reset
 * when the lobby changes or the game is not loaded. The Harmony patches below only log deal gates
 * and deal RPC flow.
 */
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using MethodBase = System.Reflection.MethodBase;
using Il2CppFishNet.Serializing;
using Il2CppFishNet.Transporting;
using UnityEngine;

namespace ScheduleIPlayerLimit;

internal static class DealSync
{
    /// <summary>
    /// Last value broadcast to everyone (target 0) per customer GUID, so Queue can skip unchanged
    /// customers.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> sent = [];
    /// <summary>
    /// Keyed by "target|customerId", so a newer snapshot for the same member and customer replaces
    /// an unsent one instead of queuing twice.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> outgoing = [];
    /// <summary>
    /// Latest host snapshot per customer GUID on a client; an empty Contract means no active
    /// contract. Entries stay after Apply, so they are re-applied on every poll.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string Contract, bool ReadyForDelivery)> incoming = [];
    private static float nextPoll;
    private static float nextSend;
    private static float nextRequest;
    private static ulong lobbyId;
    private static readonly System.Collections.Generic.Dictionary<ulong, (float At, System.IntPtr Contract)> refreshes = [];

    /// <summary>
    /// Yields unlocked then locked customers. Native pointers are used to de-duplicate, so a
    /// customer present in both lists is visited once; null lists and null entries are skipped.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Customer> Customers()
    {
        var seen = new System.Collections.Generic.HashSet<System.IntPtr>();
        foreach (var source in new[] { Customer.UnlockedCustomers, Customer.LockedCustomers })
        {
            if (source is null) continue;
            for (var i = 0; i < source.Count; i++)
            {
                var customer = source[i];
                if (customer != null && seen.Add(customer.Pointer)) yield return customer;
            }
        }
    }

    public static void Tick()
    {
        var service = Singleton<Lobby>.Instance?._lobbyService?.TryCast<SteamLobbyService>();
        var load = Singleton<LoadManager>.Instance;
        // Leaving the lobby or any load in progress discards everything, so the next session
        // starts with nothing sent, queued or received.
        if (service is null || !service.IsInLobby || load?.IsGameLoaded != true || load.IsLoading)
        {
            Reset();
            return;
        }
        // Reset zeroes lobbyId, so the new id must be stored after it.
        if (lobbyId != service._lobbyID)
        {
            Reset();
            lobbyId = service._lobbyID;
        }

        if (Time.realtimeSinceStartup >= nextPoll)
        {
            nextPoll = Time.realtimeSinceStartup + 2f;
            foreach (var customer in Customers())
            {
                // The host only broadcasts (target 0, unforced); a client repairs callbacks before
                // Apply so a relinked contract has working responses.
                if (service.IsHost) Queue(customer, 0UL, false); else { RepairCallbacks(customer); Apply(customer); }
            }
            if (!service.IsHost && Time.realtimeSinceStartup >= nextRequest)
            {
                // This is checked only inside the 2-second poll, so the real interval lands on
                // poll ticks; nextRequest starts at 0, so the first request goes out on the first
                // poll.
                nextRequest = Time.realtimeSinceStartup + 30f;
                JoinExchange.Send(service, "deal-refresh");
            }
        }

        if (service.IsHost && outgoing.Count > 0 && Time.realtimeSinceStartup >= nextSend)
        {
            // Throttles to one lobby message per 0.15 s; e.g. 20 queued snapshots take about 3 s
            // to drain. The entry sent is whichever the dictionary enumerates first.
            nextSend = Time.realtimeSinceStartup + .15f;
            var first = System.Linq.Enumerable.First(outgoing);
            JoinExchange.Send(service, first.Value);
            outgoing.Remove(first.Key);
        }
    }

    private static void Reset()
    {
        lobbyId = 0UL;
        sent.Clear();
        outgoing.Clear();
        incoming.Clear();
        refreshes.Clear();
        nextPoll = nextSend = nextRequest = 0f;
    }
    private static void Queue(Customer customer, ulong target, bool force)
    {
        var customerId = customer.NPC?.BakedGUID ?? "";
        // Customers whose baked GUID does not parse as a GUID are never sent, which also keeps '|'
        // out of the id field.
        if (!System.Guid.TryParse(customerId, out _)) return;
        var contract = customer.CurrentContract;
        var guid = contract != null && contract.State == EQuestState.Active ? contract.GUID.ToString() : "-";
        // Readiness is only reported alongside an active contract; with "-" it is always "0".
        var ready = guid != "-" && customer.IsAwaitingDelivery;
        var value = guid + "|" + (ready ? "1" : "0");
        // Unforced: skip if identical to the last broadcast, or, with no broadcast yet, skip
        // customers without a contract. Example: contract appears, not ready → "g|0" queued; next
        // poll unchanged → skipped; becomes ready → "g|1"; contract ends → "-|0".
        if (!force && (sent.TryGetValue(customerId, out var last) ? last == value : guid == "-")) return;
        // Only broadcasts move the baseline; a forced resend to one member leaves it untouched.
        if (target == 0UL) sent[customerId] = value;
        // Produces the five-field "deal|target|customerId|contract|ready" form that Receive checks
        // for.
        outgoing[target + "|" + customerId] = "deal|" + target + "|" + customerId + "|" + value;
    }

    /// <summary>
    /// Every member's protocol message, the host's own echo included. The host answers
    /// "deal-refresh" from another member with a forced resend of every customer to that member;
    /// a client keeps the owner's "deal|target|customerId|contract or -|1 or 0" snapshots addressed
    /// to everyone (0) or to itself for Apply. Anything else, or a message cut short, is ignored.
    /// </summary>
    public static void Receive(SteamLobbyService service, ulong sender, string command)
    {
        // Used to ignore the host's own echo and to pick out messages addressed to this client.
        ulong self = SteamUser.GetSteamID().m_SteamID;
        if (service.IsHost)
        {
            // A forced Queue addressed to the asker resends every customer, including those with
            // no contract.
            if (command == "deal-refresh" && sender != self)
                foreach (var customer in Customers()) Queue(customer, sender, true);
            return;
        }
        var parts = command.Split('|');
        // Only the current lobby owner is trusted, and the message must split into exactly five
        // fields.
        if (parts.Length != 5 || parts[0] != "deal" || sender != SteamMatchmaking.GetLobbyOwner(service._lobbySteamID).m_SteamID) return;
        if (parts[1] != "0" && parts[1] != self.ToString()) return;
        // "-" means no active contract; Apply then only syncs readiness.
        incoming[parts[2]] = (parts[3] == "-" ? "" : parts[3], parts[4] == "1");
    }

    private static void Apply(Customer customer)
    {
        var customerId = customer.NPC?.BakedGUID ?? "";
        // No snapshot from the host for this customer means nothing to do yet.
        if (!incoming.TryGetValue(customerId, out var value)) return;

        var contract = customer.CurrentContract;
        var restored = false;
        if (value.Contract.Length > 0)
        {
            var expected = contract is not null ? contract.GUID : default;
            // When the local link already matches the host's GUID (case-insensitive), no relink is
            // attempted.
            if (!string.Equals(expected.ToString(), value.Contract, System.StringComparison.OrdinalIgnoreCase))
            {
                Contract match = null;
                // Looks for an active quest with the host's GUID that is a Contract owned by this
                // customer's network object; the last such quest wins.
                foreach (var quest in Quest.ActiveQuests)
                {
                    if (quest is null) continue;
                    if (!string.Equals(quest.GUID.ToString(), value.Contract, System.StringComparison.OrdinalIgnoreCase)) continue;
                    var candidate = quest.TryCast<Contract>();
                    if (candidate?.Customer is not null && customer.NetworkObject is not null && candidate.Customer.Pointer == customer.NetworkObject.Pointer)
                        match = candidate;
                }
                // Without a local quest to link, readiness is also left alone, and the next poll
                // tries again.
                if (match is null) return;
                customer.AssignContract(match);
                restored = true;
                ModLog.Msg($"Deal sync: restored customer contract link {customerId}/{value.Contract} from an existing native quest.");
            }
        }
        // Readiness is written only after a relink or on a mismatch, so an in-sync customer causes
        // no call or log every 2 seconds.
        if (restored || customer.IsAwaitingDelivery != value.ReadyForDelivery)
        {
            customer.SetIsAwaitingDelivery(value.ReadyForDelivery);
            ModLog.Msg($"Deal sync: customer {customerId} delivery-ready={value.ReadyForDelivery} from host snapshot.");
        }
    }

    public static void RepairCallbacks(Customer customer)
    {
        // Only a pure client repairs; the server keeps its native callbacks.
        if (InstanceFinder.IsServer) return;
        var responses = customer.NPC?.MSGConversation?.currentResponses;
        if (responses is null) return;
        // Callbacks and default-behaviour flags that exist now are saved, because the native setup
        // call below may overwrite them.
        var restored = new System.Collections.Generic.List<(Response Response, Il2CppSystem.Action Callback, bool NativeFallback)>();
        var missingDeal = false;
        for (var i = 0; i < responses.Count; i++)
        {
            var response = responses[i];
            if (response is null) continue;
            if (response.callback is not null)
                restored.Add((response, response.callback, response.disableDefaultResponseBehaviour));
            else if (response.label is "ACCEPT_CONTRACT" or "REJECT_CONTRACT" or "COUNTEROFFER")
                missingDeal = true;
        }
        // Repair runs only when at least one of the three deal responses lacks a callback.
        if (!missingDeal) return;
        try
        {
            customer.RpcLogic___SetUpResponseCallbacks_2166136261();
        }
        finally
        {
            // Runs even if the native call throws: saved callbacks are put back, so only responses
            // that had none keep what the setup call assigned.
            foreach (var item in restored)
            {
                item.Response.callback = item.Callback;
                item.Response.disableDefaultResponseBehaviour = item.NativeFallback;
            }
        }
        ModLog.Msg("Deal sync: repaired missing native phone response callbacks for " + customer.NPC!.BakedGUID + ".");
    }

}

internal static class DealDiagnostics
{
    /// <summary>
    /// Last log time per customer pointer; once it holds more than 256 entries it is cleared all at
    /// once to bound its size.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<nint, float> reported = [];

    /// <summary>
    /// One-line state summary shared by all deal logging below.
    /// </summary>
    public static string State(Customer customer)
        => $"customer={customer.NPC?.BakedGUID}, contract={customer.CurrentContract?.GUID}, " +
           $"awaitingDelivery={customer.IsAwaitingDelivery}, offered={customer.OfferedContractInfo is not null}, " +
           $"clientInitialized={customer.IsClientInitialized}, serverInitialized={customer.IsServerInitialized}, " +
           $"time={NetworkSingleton<TimeManager>.Instance?.CurrentTime}";

    /// <summary>
    /// At most one line per customer per 10 s, shared across both gate patches; e.g. gates at t=0,
    /// 4 and 11 log only at 0 and 11.
    /// </summary>
    public static void Gate(Customer customer, string gate)
    {
        if (!ModLog.Enabled) return;
        if (reported.TryGetValue(customer.Pointer, out var lastReport) && Time.realtimeSinceStartup - lastReport < 10f) return;
        if (reported.Count > 256) reported.Clear();
        reported[customer.Pointer] = Time.realtimeSinceStartup;
        ModLog.Msg($"Deal dialogue gate: {gate}; {State(customer)}.");
    }
}

[HarmonyPatch(typeof(Customer), nameof(Customer.IsHandoverChoiceValid))]
internal static class TraceHandoverChoice
{
    /// <summary>
    /// __0 is the patched method's first argument, logged as the reason.
    /// </summary>
    private static void Postfix(Customer __instance, bool __result, string __0)
        => DealDiagnostics.Gate(__instance, $"choiceValid={__result}, reason={__0}");
}

[HarmonyPatch(typeof(Customer), nameof(Customer.IsReadyForHandover))]
internal static class TraceHandoverReadiness
{
    private static void Postfix(Customer __instance, bool __result)
        => DealDiagnostics.Gate(__instance, $"readyForHandover={__result}");
}

[HarmonyPatch]
internal static class TraceDealFlow
{
    /// <summary>
    /// Patches Customer methods by exact name plus generated RPC-logic methods by name prefix, and
    /// QuestManager's networked contract-creation RPC logic; every overload with a matching name is
    /// included.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(Customer)))
            if (method.Name is "AcceptContractClicked" or "ContractAccepted" or "SendCounteroffer" or "ProcessHandover" ||
                method.Name.StartsWith("RpcLogic___ProcessCounterOfferServerSide_", System.StringComparison.Ordinal) ||
                method.Name.StartsWith("RpcLogic___ProcessHandoverServerSide_", System.StringComparison.Ordinal) ||
                method.Name.StartsWith("RpcLogic___ProcessHandoverClient_", System.StringComparison.Ordinal) ||
                method.Name.StartsWith("RpcLogic___ReceiveCustomerData_", System.StringComparison.Ordinal))
                yield return method;
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(QuestManager)))
            if (method.Name.StartsWith("RpcLogic___CreateContract_Networked_", System.StringComparison.Ordinal))
                yield return method;
    }

    private static void Prefix(object __instance, MethodBase __originalMethod)
    {
        if (!ModLog.Enabled) return;
        // For the QuestManager target the instance is not a Customer, so a fixed label is logged
        // instead.
        string state = __instance is Customer customer ? DealDiagnostics.State(customer) : "native quest replication";
        ModLog.Msg($"Deal flow: {__originalMethod.Name}; {state}.");
    }

    /// <summary>
    /// Returning the exception unchanged keeps it thrown after logging.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception, MethodBase __originalMethod)
    {
        if (__exception is not null) ModLog.Error("Deal flow failed: " + __originalMethod.Name, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(Customer), nameof(Customer.EvaluateCounteroffer))]
internal static class TraceCounterofferResult
{
    /// <summary>
    /// Unlike the gate patches, this log is not throttled.
    /// </summary>
    private static void Postfix(Customer __instance, bool __result)
        => ModLog.Msg($"Native counteroffer evaluation: accepted={__result}; {DealDiagnostics.State(__instance)}.");
}

/*
 * Checks the deal sync the mod sends as lobby chat in the form
 * LLBL/1|deal|target|BakedGUID|contract GUID or -|1 or 0 for awaiting delivery. A target of 0
 * reaches every member, and a Steam ID reaches one. The host must send only deals that changed and
 * resend all of them on request. A client must link contracts only from valid owner snapshots and
 * must keep its phone callbacks.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppSteamworks;
using Xunit;

namespace ScheduleIPlayerLimit.Tests;

public class DealTests : World
{
    /// <summary>
    /// Creates the contract the way a replicated one arrives: the contract holds the customer, but
    /// Customer.CurrentContract is still unset.
    /// </summary>
    static Contract NewContract(Customer customer) =>
        QuestManager.Instance.RpcLogic___CreateContract_Networked_1398737152(Guid.NewGuid(), customer.NetworkObject);

    /// <summary>This player in the friend's session with a loaded game.</summary>
    CSteamID LoadedClient()
    {
        var id = JoinFriend();
        // LoadAsClient needs a non-empty Steam ID, and the stub's default load lasts one second,
        // which the 1.5-second run is longer than.
        LoadManager.Instance.LoadAsClient(friend.Id.ToString());
        Host.Run(1.5f);
        return id;
    }

    [Fact]
    public void Host_broadcasts_changed_deals_once_and_resends_all_to_a_member_that_asks()
    {
        var id = Host.HostGame(lobby)._lobbySteamID;
        var active = NewCustomer();
        var contract = NewContract(active);
        active.AssignContract(contract);
        active.SetIsAwaitingDelivery(true);
        var idle = NewCustomer();
        friend.Join(id);
        Host.Run(5f);
        // Exactly one line is expected over five seconds, for the active customer only, because
        // the idle one has no contract and is not awaiting delivery.
        Assert.Equal([$"LLBL/1|deal|0|{active.NPC.BakedGUID}|{contract.GUID}|1"], Chat.Where(text => text.StartsWith("LLBL/1|deal|")));
        friend.Chat(id, "LLBL/1|deal-refresh");
        Host.Run(1f);
        var resent = Chat.Where(text => text.StartsWith($"LLBL/1|deal|{Host.FriendId}|")).ToList();
        Assert.Equal(2, resent.Count);
        // A refresh answered to one member lists every customer, and a customer without a contract
        // goes out as - with 0.
        Assert.Contains($"LLBL/1|deal|{Host.FriendId}|{idle.NPC.BakedGUID}|-|0", resent);
    }

    [Fact]
    public void Client_relinks_the_contract_and_readiness_from_the_host_snapshot()
    {
        var id = LoadedClient();
        var customer = NewCustomer();
        var contract = NewContract(customer);
        friend.Chat(id, $"LLBL/1|deal|0|{customer.NPC.BakedGUID}|{contract.GUID}|1");
        Host.Run(2.5f);
        Assert.Same(contract, customer.CurrentContract);
        Assert.True(customer.IsAwaitingDelivery);
    }

    [Fact]
    public void Client_leaves_snapshots_it_cannot_apply_or_that_are_not_for_it()
    {
        var id = LoadedClient();
        var customer = NewCustomer();
        var other = new SteamPeer(Host.FriendId + 1);
        other.Join(id);
        // Each of these four must be left unapplied: one names an unknown contract GUID, one
        // targets FriendId + 1 (the other member, not this player), one comes from a sender who is
        // not the owner, and one lacks its awaiting field.
        friend.Chat(id, $"LLBL/1|deal|0|{customer.NPC.BakedGUID}|{Guid.NewGuid()}|1");
        friend.Chat(id, $"LLBL/1|deal|{Host.FriendId + 1}|{NewCustomer().NPC.BakedGUID}|-|1");
        other.Chat(id, $"LLBL/1|deal|0|{NewCustomer().NPC.BakedGUID}|-|1");
        friend.Chat(id, $"LLBL/1|deal|0|{NewCustomer().NPC.BakedGUID}|-");
        Host.Run(2.5f);
        Assert.All(Customer.UnlockedCustomers, c => Assert.False(c.IsAwaitingDelivery || c.CurrentContract != null));
    }

    [Fact]
    public void Client_repairs_lost_deal_callbacks_and_keeps_the_others_even_when_the_setup_throws()
    {
        LoadedClient();
        var customer = NewCustomer();
        Il2CppSystem.Action own = () => { };
        var accept = new Response { label = "ACCEPT_CONTRACT" };
        var custom = new Response { label = "ASK_PRICE", callback = own };
        customer.NPC.MSGConversation.currentResponses.AddRange([accept, custom]);
        Host.Run(2f);
        // The stub clears every callback before it throws for the missing offer, so the custom
        // callback can only still be there because it was put back.
        Assert.Contains("Deal synchronization update failed: System.InvalidOperationException", Log);
        Assert.Same(own, custom.callback);
        customer.OfferedContractInfo = new object();
        Host.Run(2f);
        // Once there is an offer, the setup gives ACCEPT_CONTRACT a callback and sets the unknown
        // ASK_PRICE label to null, so the custom one has to be restored again.
        Assert.NotNull(accept.callback);
        Assert.Same(own, custom.callback);
        Assert.Contains("repaired missing native phone response callbacks", Log);
    }

    [Fact]
    public void Deal_dialogue_and_flow_are_traced_and_failures_rethrown()
    {
        var customer = NewCustomer();
        customer.IsHandoverChoiceValid(out _);
        Host.Run(9f);
        customer.IsReadyForHandover();
        // Two gate checks nine seconds apart give one line, and a check one second later gives a
        // second line, so the gate logs at most once per 10 seconds.
        Assert.Equal(1, Count("Deal dialogue gate"));
        Host.Run(1f);
        customer.IsReadyForHandover();
        Assert.Contains("Deal dialogue gate: choiceValid=False, reason=no active contract", Log);
        Assert.Equal(2, Count("Deal dialogue gate"));
        customer.SendCounteroffer(5f);
        Assert.Contains("Deal flow: SendCounteroffer;", Log);
        Assert.Contains("Deal flow: RpcLogic___ProcessCounterOfferServerSide_3906235478;", Log);
        // accepted=False follows from OfferedContractInfo being null, which makes the stub's
        // EvaluateCounteroffer false for any price.
        Assert.Contains("Native counteroffer evaluation: accepted=False", Log);
        // With no contract the stub throws, and the exception must be both logged and passed on to
        // the caller.
        Assert.Throws<InvalidOperationException>(customer.ProcessHandover);
        Assert.Contains("Deal flow failed: ProcessHandover: System.InvalidOperationException", Log);
    }
}

/*
 * Checks the mod's diagnostic log for loading, the game's network state and the Steam handshake.
 * Each traced step logs an entry, and each exception is logged and then rethrown. Repeated
 * exception lines are muted for 10 seconds, settings can drop stack traces or all logging, and a
 * state that stops changing is warned of.
 */
using System;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppSteamworks;
using UnityEngine;
using Xunit;

namespace ScheduleIPlayerLimit.Tests;

public class DiagnosticsTests : World
{
    [Fact]
    public void Load_failures_are_logged_with_or_without_stacks_muted_for_10_seconds_and_rethrown()
    {
        // An empty Steam ID makes the stub's LoadAsClient throw, which gives a failure on demand.
        Assert.Throws<ArgumentException>(() => LoadManager.Instance.LoadAsClient(""));
        Assert.Contains("Loading entry: LoadAsClient.", Log);
        Assert.Contains("Loading exception in LoadAsClient: System.ArgumentException", Log);
        Setting("IncludeStackTraces", false);
        Host.Run(9f);
        Assert.Throws<ArgumentException>(() => LoadManager.Instance.LoadAsClient(""));
        // Nine seconds after the first failure, the second one's exception line is muted, but its
        // entry is still written, as the final count of three entries shows.
        Assert.Equal(1, Count("Loading exception"));
        Host.Run(1f);
        Assert.Throws<ArgumentException>(() => LoadManager.Instance.LoadAsClient(""));
        // At ten seconds the mute has run out, and without stack traces the line carries the
        // message rather than the exception's type and stack.
        Assert.Contains("Loading exception in LoadAsClient: No host to connect to.", Log);
        Setting("EnableLogging", false);
        Assert.Throws<ArgumentException>(() => LoadManager.Instance.LoadAsClient(null!));
        LoadManager.Instance.LoadAsClient(Host.FriendId.ToString());
        Host.Run(0.5f);
        // Of the five calls, only the three made before logging was disabled left entries, and
        // only the first and third left exceptions. The load started with logging off left no
        // state line.
        Assert.Equal((2, 3), (Count("Loading exception"), Count("Loading entry")));
        Assert.DoesNotContain("loading=True", Log);
    }

    [Fact]
    public void State_changes_are_logged_and_a_stalled_load_is_warned_of_once()
    {
        LoadManager.Instance.LoadSeconds = 200f;
        LoadManager.Instance.StartGame("SaveGame_1");
        Host.Run(50f);
        Time.timeScale = 0.5f;
        // Setting timeScale at 50 seconds counts as a state change and restarts the 60-second
        // wait. Without that restart the warning would already have fired here.
        Host.Run(59f);
        Assert.Equal(0, Count("has not changed for 60 seconds"));
        Host.Run(40f);
        Assert.Equal(1, Count("has not changed for 60 seconds"));
        // The changed state is logged once, not again on each later check.
        Assert.Equal(1, Count("loading=True server=False client=False timeScale=0.5"));
    }

    [Fact]
    public void Handshake_steps_are_traced_and_failures_rethrown()
    {
        var auth = new GameObject("Authenticator").AddComponent<FishNetSteamAuthenticator>();
        auth.SetAuthMode(FishNetSteamAuthenticator.EAuthMode.Host);
        // The non-empty ticket passes the stub's check, and the stub's SendAuthenticationResponse
        // calls OnHostAuthenticationResult directly, which produces the accepted=True result line.
        auth.OnSteamAuthBroadcast(1, [1, 2, 3], new CSteamID(Host.FriendId));
        auth.OnResponseBroadcast(true);
        auth.ClientManager_OnClientConnectionState(new ClientConnectionStateArgs { ConnectionState = LocalConnectionState.Started });
        auth.ServerManager_OnRemoteConnectionState(1, new RemoteConnectionStateArgs { ConnectionState = RemoteConnectionState.Started });
        // A null ticket throws inside the stub's BeginAuthSession, and the expected lines log it
        // in that step and again in the OnSteamAuthBroadcast call around it.
        Assert.Throws<NullReferenceException>(() => auth.OnSteamAuthBroadcast(2, null!, default));
        foreach (var line in new[] {
            "Authentication mode set: Host.", "Host received authentication ticket; mode=Host.",
            "Steam BeginAuthSession result: k_EBeginAuthSessionResultOK.", "Host sending authentication response: accepted=True.",
            "Host authentication result: accepted=True.", "Client received authentication response.",
            "Client connection transition: Started.", "Host remote connection transition: Started.",
            "Handshake exception in BeginAuthSession: System.NullReferenceException", "Handshake exception in OnSteamAuthBroadcast" })
            Assert.Contains(line, Log);
    }
}

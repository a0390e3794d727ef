/*
 * Prepares the local host so clients can connect over Steam. EnsureReady finds the Steam transport
 * inside the Multipass transport, makes sure the server uses the Steam authenticator, and starts
 * the Steam listener when it is stopped. It returns true only when the listener is already Started
 * or becomes Started from this call. Callers poll it, and nextStart allows at most one start
 * attempt per 5 seconds.
 */
using Il2CppFishNet;
using Il2CppFishNet.Managing.Transporting;
using Il2CppFishNet.Transporting;
using Il2CppFishNet.Transporting.Multipass;
using Il2CppFishySteamworks;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Managing.Server;
using UnityEngine;

namespace ScheduleIPlayerLimit;

internal static class HostSession
{
    private static float nextStart;

    public static bool EnsureReady()
    {
        var server = InstanceFinder.ServerManager;
        var transport = InstanceFinder.TransportManager;
        if (server == null || transport == null) return false;
        var steam = transport.Transport.TryCast<Multipass>()?.GetTransport<FishySteamworks>();
        if (steam == null) { ModLog.Warning("Cannot prepare host: Steam transport not found."); return false; }

        if (server.Authenticator?.TryCast<FishNetSteamAuthenticator>() == null)
        {
            // An authenticator component already on the server object is reused before a new one
            // is added.
            var existing = server.gameObject.GetComponent<FishNetSteamAuthenticator>();
            var replacement = existing != null ? existing : server.gameObject.AddComponent<FishNetSteamAuthenticator>();
            server.Authenticator = replacement;
            ModLog.Msg("Installed native Steam authenticator for active host.");
        }

        var state = steam.GetConnectionState(true);
        if (state == LocalConnectionState.Started) return true;
        if (state == LocalConnectionState.Starting) return false;
        // Stopping or any other state, or a start within the last 5 s, waits for a later call.
        if (state != LocalConnectionState.Stopped || Time.realtimeSinceStartup < nextStart) return false;

        nextStart = Time.realtimeSinceStartup + 5f;
        // Binds to the local Steam id and caps clients at Mod.Limit before starting.
        steam.SetServerBindAddress(SteamUser.GetSteamID().ToString(), IPAddressType.IPv4);
        steam.SetMaximumClients(Mod.Limit);
        var accepted = steam.StartConnection(true);
        ModLog.Msg($"Steam listener start requested: accepted={accepted}, state={steam.GetConnectionState(true)}.");
        return accepted && steam.GetConnectionState(true) == LocalConnectionState.Started;
    }
}

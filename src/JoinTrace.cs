/*
 * Harmony patches that log each step of the Steam authentication and connection handshake: the
 * auth-session result, the auth mode, the ticket the host receives, the response sent and
 * received, the host's auth result, and connection-state changes on both sides.
 * TraceAuthenticationExceptions adds a finalizer to four handshake methods that logs any exception
 * they throw without swallowing it. Each patch only reads its arguments or instance.
 */
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet.Transporting;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Platform;
using Il2CppSteamworks;

namespace ScheduleIPlayerLimit;

[HarmonyPatch(typeof(PlatformAuth), nameof(PlatformAuth.BeginAuthSession))]
internal static class TraceSteamAuthentication
{
    private static void Postfix(EBeginAuthSessionResult __result)
        => ModLog.Msg($"[PlayerLimit] Steam BeginAuthSession result: {__result}.");
}

[HarmonyPatch(typeof(FishNetSteamAuthenticator), nameof(FishNetSteamAuthenticator.SetAuthMode))]
internal static class TraceAuthenticationMode
{
    private static void Postfix(FishNetSteamAuthenticator __instance)
        => ModLog.Msg($"[PlayerLimit] Authentication mode set: {__instance._authMode}.");
}

[HarmonyPatch(typeof(FishNetSteamAuthenticator), nameof(FishNetSteamAuthenticator.OnSteamAuthBroadcast))]
internal static class TraceAuthenticationTicket
{
    private static void Prefix(FishNetSteamAuthenticator __instance)
        => ModLog.Msg($"[PlayerLimit] Host received authentication ticket; mode={__instance._authMode}.");
}

[HarmonyPatch(typeof(FishNetSteamAuthenticator), nameof(FishNetSteamAuthenticator.SendAuthenticationResponse))]
internal static class TraceAuthenticationResponse
{
    /// <summary>
    /// __1 is the patched method's second argument, logged as the accepted flag.
    /// </summary>
    private static void Prefix(bool __1)
        => ModLog.Msg($"[PlayerLimit] Host sending authentication response: accepted={__1}.");
}

[HarmonyPatch(typeof(FishNetSteamAuthenticator), nameof(FishNetSteamAuthenticator.OnHostAuthenticationResult))]
internal static class TraceHostAuthentication
{
    /// <summary>
    /// __1 is the second argument, logged as the host-side accepted flag.
    /// </summary>
    private static void Prefix(bool __1)
        => ModLog.Msg($"[PlayerLimit] Host authentication result: accepted={__1}.");
}

[HarmonyPatch(typeof(FishNetSteamAuthenticator), nameof(FishNetSteamAuthenticator.OnResponseBroadcast))]
internal static class TraceClientAuthenticationResponse
{
    private static void Prefix() => ModLog.Msg("[PlayerLimit] Client received authentication response.");
}

[HarmonyPatch(typeof(FishNetSteamAuthenticator), nameof(FishNetSteamAuthenticator.ClientManager_OnClientConnectionState))]
internal static class TraceClientConnection
{
    private static void Prefix(ClientConnectionStateArgs __0)
        => ModLog.Msg($"Client connection transition: {__0.ConnectionState}.");
}

[HarmonyPatch(typeof(FishNetSteamAuthenticator), nameof(FishNetSteamAuthenticator.ServerManager_OnRemoteConnectionState))]
internal static class TraceRemoteConnection
{
    /// <summary>
    /// __1 is the second argument, holding the remote connection-state change.
    /// </summary>
    private static void Prefix(RemoteConnectionStateArgs __1)
        => ModLog.Msg($"Host remote connection transition: {__1.ConnectionState}.");
}

[HarmonyPatch]
internal static class TraceAuthenticationExceptions
{
    /// <summary>
    /// Looks methods up by name, so every listed method gets the finalizer below.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(FishNetSteamAuthenticator), "OnSteamAuthBroadcast");
        yield return AccessTools.Method(typeof(FishNetSteamAuthenticator), "OnResponseBroadcast");
        yield return AccessTools.Method(typeof(PlatformAuth), "BeginAuthSession");
        yield return AccessTools.Method(typeof(SteamLobbyService), "JoinAsClient");
    }

    private static System.Exception Finalizer(System.Exception __exception, MethodBase __originalMethod)
    {
        if (__exception is not null)
        {
            ModLog.Error("Handshake exception in " + __originalMethod.Name, __exception);
        }

        // Returning the exception rethrows it, so the handshake fails exactly as it would without
        // the patch.
        return __exception;
    }
}

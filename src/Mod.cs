/*
 * Entry point that creates the MaxPlayers preference, sets up logging and runs the mod's polling
 * ticks every frame.
 */
using System;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(ScheduleIPlayerLimit.Mod), "ScheduleI.PlayerLimit", "1.4.0", "SeldeLia's Mods")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace ScheduleIPlayerLimit;

public sealed class Mod : MelonMod
{
    static MelonPreferences_Entry<int>? limit;

    /// <summary>
    /// The value is clamped on every read, so a configured 50 gives 32 and 2 gives 4. The entry is
    /// null until OnInitializeMelon creates it.
    /// </summary>
    public static int Limit => Math.Clamp(limit!.Value, 4, 32);

    public override void OnInitializeMelon()
    {
        limit = MelonPreferences.CreateCategory("ScheduleIPlayerLimit")
            .CreateEntry("MaxPlayers", 8, "Maximum players",
                "Includes the host. Restart the game after changing. Allowed range: 4–32.");
        // Logging preferences must exist before Enabled is checked, otherwise Enabled reads false.
        ModLog.Initialize();
        if (ModLog.Enabled)
        {
        MelonLogger.Msg(ConsoleColor.Magenta, "+----------------------------------------+");
        MelonLogger.Msg(ConsoleColor.Cyan,    "|          SeldeLia's Mods           |");
        MelonLogger.Msg(ConsoleColor.Magenta, "|      SCHEDULE I  /  PLAYER LIMIT       |");
        MelonLogger.Msg(ConsoleColor.Cyan,    $"|          READY FOR {Limit,2} PLAYERS          |");
        MelonLogger.Msg(ConsoleColor.Magenta, "+----------------------------------------+");
        ModLog.Msg($"Player limit configured to {Limit}. Experimental; test with a fifth client.");
        }
    }

    public override void OnUpdate()
    {
        // The ticks are split into three try blocks, so an exception in one group is logged
        // without skipping the later groups. Within this first block, an exception skips the ticks
        // that follow it.
        try { PauseTimeGuard.Tick(); LateJoin.Tick(); JoinExchange.Tick(); ModLog.Observe(); }
        catch (Exception error) { ModLog.Error("Mod update failed", error); }
        try { DealSync.Tick(); }
        catch (Exception error) { ModLog.Error("Deal synchronization update failed", error); }
        try { SleepGuard.Tick(); }
        catch (Exception error) { ModLog.Error("Sleep guard update failed", error); }
    }
}

using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BiasedFeatures.Nocturnal;

/// <summary>
/// The per-round state the nocturnal mode keeps: whether the crew voted to
/// leave, and how far past midnight the ship waits. It is reset when a
/// round's ship has left.
/// </summary>
internal static class NocturnalMode
{
    /// <summary>
    /// The point of the day at which the ship leaves automatically.
    /// </summary>
    public const float MidnightLeaveTime = 0.998f;

    /// <summary>
    /// Midnight itself, as a share of the day.
    /// </summary>
    public const float EndOfDay = 1.0f;

    /// <summary>
    /// Whether the crew voted to leave early this round.
    /// </summary>
    public static bool VotePassed;

    /// <summary>
    /// Where the vote left the ship, when that is past midnight, or zero.
    /// </summary>
    public static float OvertimeLeaveAt;

    /// <summary>
    /// How much extra time has already been used this round.
    /// </summary>
    public static float Overtime;

    /// <summary>
    /// Whether the ship has been let go after the extra time.
    /// </summary>
    public static bool DepartureReleased;

    public static bool Enabled => BiasedFeatures.Settings.NocturnalEnabled.Value;

    /// <summary>
    /// The vote left the ship past midnight this round.
    /// </summary>
    public static bool InOvertime => Enabled && OvertimeLeaveAt > EndOfDay;

    /// <summary>
    /// How much extra time past midnight the vote allows, as a share of the
    /// day.
    /// </summary>
    public static float MaxOvertime => Mathf.Max(0f, OvertimeLeaveAt - EndOfDay);

    private static readonly AccessTools.FieldRef<TimeOfDay, bool> ShipLeavingOnMidnight =
        AccessTools.FieldRefAccess<TimeOfDay, bool>("shipLeavingOnMidnight");

    /// <summary>
    /// Clears the game's "leaving on midnight" flag so a departure can be
    /// asked for again.
    /// </summary>
    public static void AllowAnotherDeparture(TimeOfDay timeOfDay)
    {
        // This writes the game's private field through a Harmony field reference. The game's own
        // flag is what blocks a second request.
        ShipLeavingOnMidnight(timeOfDay) = false;
    }

    public static void ResetRound()
    {
        VotePassed = false;
        OvertimeLeaveAt = 0f;
        Overtime = 0f;
        DepartureReleased = false;
    }
}

/// <summary>
/// Keeps the ship from leaving at midnight unless the crew voted to leave,
/// and lets a vote past midnight hold the ship until the extra time is up.
/// </summary>
[HarmonyPatch(typeof(TimeOfDay))]
internal static class NocturnalTimeOfDayPatches
{
    /// <summary>
    /// The game's own "it is midnight, leave now" request. Skipped on the
    /// server unless the crew voted to leave.
    /// </summary>
    [HarmonyPatch(nameof(TimeOfDay.SetShipToLeaveOnMidnightClientRpc))]
    [HarmonyPrefix]
    private static bool SkipMidnightDeparture(TimeOfDay __instance)
    {
        // Clients always run the game's code; only the server holds the ship back, and it does so
        // only before a vote has passed.
        if (!NocturnalMode.Enabled || NocturnalMode.VotePassed || !__instance.IsServer)
        {
            return true;
        }

        BiasedFeatures.Logger.LogDebug("Nocturnal: midnight reached, not sending the ship away.");
        return false;
    }

    /// <summary>
    /// The crew's vote: a leave time past the automatic leave time is kept,
    /// no earlier than midnight, for the extra wait.
    /// </summary>
    [HarmonyPatch(nameof(TimeOfDay.SetShipLeaveEarlyClientRpc))]
    [HarmonyPrefix]
    private static void VotePassedPrefix(TimeOfDay __instance, float timeToLeaveEarly)
    {
        if (!NocturnalMode.Enabled)
        {
            return;
        }

        NocturnalMode.VotePassed = true;
        // A new vote starts the release afresh, even after an earlier release this round.
        NocturnalMode.DepartureReleased = false;
        // A vote at or before the automatic leave time leaves OvertimeLeaveAt at zero, so
        // InOvertime stays false. A vote at 0.999 is raised to exactly 1.0, which still gives no
        // extra time. A vote at 1.05 gives MaxOvertime 0.05.
        NocturnalMode.OvertimeLeaveAt = timeToLeaveEarly > NocturnalMode.MidnightLeaveTime
            ? Mathf.Max(timeToLeaveEarly, NocturnalMode.EndOfDay)
            : 0f;

        if (__instance.IsServer)
        {
            // Clear the marker so the game can ask for the departure again.
            NocturnalMode.AllowAnotherDeparture(__instance);
        }

        BiasedFeatures.Logger.LogDebug(
            $"Nocturnal: leave vote passed, the ship leaves at {timeToLeaveEarly:F3} of the day" +
            (NocturnalMode.OvertimeLeaveAt > 0f ? " (after midnight)." : "."));
    }

    /// <summary>
    /// Counts the extra time past midnight at the game's own day speed,
    /// with the moon's day speed multiplier, and releases the departure on
    /// the server when it is up.
    /// </summary>
    [HarmonyPatch("TimeOfDayEvents")]
    [HarmonyPostfix]
    private static void OvertimePostfix(TimeOfDay __instance)
    {
        if (!NocturnalMode.InOvertime)
        {
            return;
        }

        // Only counted once the day's time has run out.
        if (__instance.globalTime < __instance.globalTimeAtEndOfDay - 0.001f
            || __instance.totalTime <= 0f)
        {
            return;
        }

        var dayMultiplier = __instance.currentLevel != null
            ? __instance.currentLevel.DaySpeedMultiplier
            : 1f;
        // Speed is a share of the day per second. For example, with multipliers of 1 and a
        // totalTime of 900, one second adds about 0.0011.
        var speed = __instance.globalTimeSpeedMultiplier * dayMultiplier / __instance.totalTime;
        // Overtime is capped at MaxOvertime, so the clock that reads it never runs past the voted
        // leave time.
        NocturnalMode.Overtime = Mathf.Min(
            NocturnalMode.Overtime + (Time.deltaTime * speed),
            NocturnalMode.MaxOvertime);

        // Once the extra time is up, the automatic leave time is set back
        // and the flag cleared, so the game sends the ship away.
        if (__instance.IsServer
            && !NocturnalMode.DepartureReleased
            && NocturnalMode.Overtime >= NocturnalMode.MaxOvertime - 0.00001f)
        {
            NocturnalMode.DepartureReleased = true;
            // The automatic leave time is put back to its usual point of the day before the flag
            // is cleared, so the game's next check sends the ship away.
            __instance.shipLeaveAutomaticallyTime = NocturnalMode.MidnightLeaveTime;
            NocturnalMode.AllowAnotherDeparture(__instance);
            BiasedFeatures.Logger.LogDebug("Nocturnal: the extra time after midnight is up, the ship leaves.");
        }
    }
}

/// <summary>
/// While HUDManager updates, the game's "ship leaving" flag is hidden unless
/// the crew voted to leave, so the HUD acts as if no departure was
/// announced; the flag is put back afterwards.
/// </summary>
[HarmonyPatch(typeof(HUDManager), "Update")]
internal static class NocturnalSpectatorVotePatch
{
    [HarmonyPrefix]
    private static void Prefix(out bool __state)
    {
        var timeOfDay = TimeOfDay.Instance;
        // __state is true whenever the alert was on, whether or not it was hidden. Restoring it to
        // true afterwards therefore never turns on an alert that was off.
        __state = timeOfDay != null && timeOfDay.shipLeavingAlertCalled;
        if (__state && NocturnalMode.Enabled && !NocturnalMode.VotePassed)
        {
            timeOfDay.shipLeavingAlertCalled = false;
        }
    }

    /// <summary>
    /// A finalizer runs even when Update throws, so the flag is never left cleared.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer(bool __state)
    {
        var timeOfDay = TimeOfDay.Instance;
        if (__state && timeOfDay != null)
        {
            timeOfDay.shipLeavingAlertCalled = true;
        }
    }
}

/// <summary>
/// Skips the game's "leaving soon" dialogue while the nocturnal mode is on.
/// </summary>
[HarmonyPatch(typeof(HUDManager), "ReadDialogue")]
internal static class NocturnalLeavingSoonWarningPatch
{
    [HarmonyPrefix]
    private static bool Prefix(DialogueSegment[] dialogueArray)
    {
        var timeOfDay = TimeOfDay.Instance;
        // This compares references: only the game's own leaving-soon array is skipped, and other
        // dialogue with the same lines still plays.
        return !NocturnalMode.Enabled || timeOfDay == null
            || dialogueArray != timeOfDay.shipLeavingSoonDialogue;
    }
}

/// <summary>
/// Clears the round's state when a round's ship has left, so the next round
/// starts from nothing.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
internal static class NocturnalRoundEndPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // This runs after every departure, so a vote or overtime from one round cannot carry into
        // the next.
        NocturnalMode.ResetRound();
    }
}

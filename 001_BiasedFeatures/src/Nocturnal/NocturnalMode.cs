using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BiasedFeatures.Nocturnal;

/// <summary>
/// Nocturnal mode: the ship no longer leaves on its own at midnight, and a passed leave vote that asks for
/// a departure past the end of the day grants extra time after midnight before the ship leaves.
/// </summary>
internal static class NocturnalMode
{
    public const float MidnightLeaveTime = 0.998f; // the ship leaves on its own at this point
    public const float EndOfDay = 1f;

    public static bool VotePassed;
    public static float OvertimeLeaveAt;  // requested departure beyond the normal day, 0 when there is none
    public static float Overtime;         // countdown progress, in days
    public static bool DepartureReleased;

    public static bool Enabled => BiasedFeatures.Settings.NocturnalEnabled.Value;

    /// <summary>
    /// Overtime applies only when the vote asked for a departure past the end of the day.
    /// </summary>
    public static bool InOvertime => Enabled && OvertimeLeaveAt > EndOfDay;

    /// <summary>
    /// A departure at 1.1 allows 0.1 days of overtime.
    /// </summary>
    public static float MaxOvertime => Mathf.Max(0f, OvertimeLeaveAt - EndOfDay);

    /// <summary>
    /// The game stops looking for another midnight departure once it has seen one.
    /// </summary>
    public static void AllowAnotherDeparture(TimeOfDay timeOfDay)
    {
        ShipLeavingOnMidnight(timeOfDay) = false;
    }

    public static void ResetRound()
    {
        VotePassed = false;
        OvertimeLeaveAt = 0f;
        Overtime = 0f;
        DepartureReleased = false;
    }

    private static readonly AccessTools.FieldRef<TimeOfDay, bool> ShipLeavingOnMidnight =
        AccessTools.FieldRefAccess<TimeOfDay, bool>("shipLeavingOnMidnight");
}

/// <summary>
/// The ship is not sent away at midnight unless a leave vote has passed, and a vote for a departure after
/// midnight is counted down as overtime.
/// </summary>
[HarmonyPatch(typeof(TimeOfDay))]
internal static class NocturnalTimeOfDayPatches
{
    [HarmonyPatch(nameof(TimeOfDay.SetShipToLeaveOnMidnightClientRpc))]
    [HarmonyPrefix]
    private static bool SkipMidnightDeparture(TimeOfDay __instance)
    {
        // Only the server withholds the midnight departure until a vote passes; clients run the
        // call as the game does.
        if (!NocturnalMode.Enabled || NocturnalMode.VotePassed || !__instance.IsServer)
        {
            return true;
        }

        BiasedFeatures.Logger.LogDebug("Nocturnal: midnight reached, not sending the ship away.");
        return false;
    }

    /// <summary>
    /// Remember the departure the vote asked for and allow a further departure request.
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
        // Cleared so a new vote can release the ship again.
        NocturnalMode.DepartureReleased = false;
        // A departure after the midnight leave time is raised to at least EndOfDay; 0.999 gives
        // exactly 1, which is not overtime.
        NocturnalMode.OvertimeLeaveAt = timeToLeaveEarly > NocturnalMode.MidnightLeaveTime
            ? Mathf.Max(timeToLeaveEarly, NocturnalMode.EndOfDay)
            : 0f;

        if (__instance.IsServer)
        {
            NocturnalMode.AllowAnotherDeparture(__instance);
        }

        BiasedFeatures.Logger.LogDebug($"Nocturnal: leave vote passed, the ship leaves at {timeToLeaveEarly:F3} of the day"
            + (NocturnalMode.OvertimeLeaveAt > 0f ? " (after midnight)." : "."));
    }

    [HarmonyPatch("TimeOfDayEvents")]
    [HarmonyPostfix]
    private static void OvertimePostfix(TimeOfDay __instance)
    {
        if (!NocturnalMode.InOvertime)
        {
            return;
        }

        // Only once the day is done.
        if (__instance.globalTime < __instance.globalTimeAtEndOfDay - 0.001f || __instance.totalTime <= 0f)
        {
            return;
        }

        // totalTime was checked above to be positive, so the division below is defined.
        var daySpeed = __instance.currentLevel != null ? __instance.currentLevel.DaySpeedMultiplier : 1f;
        // Days gained per second. With both multipliers 1 and totalTime 900, 0.1 days of overtime
        // take 90 seconds.
        var gain = __instance.globalTimeSpeedMultiplier * daySpeed / __instance.totalTime;

        // Capped so the clock never runs past the requested departure.
        NocturnalMode.Overtime = Mathf.Min(NocturnalMode.Overtime + Time.deltaTime * gain, NocturnalMode.MaxOvertime);

        // Every peer advances overtime for its own clock; only the server releases the ship, once,
        // with a small tolerance for float rounding.
        if (!__instance.IsServer || NocturnalMode.DepartureReleased || NocturnalMode.Overtime < NocturnalMode.MaxOvertime - 0.00001f)
        {
            return;
        }

        NocturnalMode.DepartureReleased = true;

        // The extra time is used up, so the ship is made to leave now.
        __instance.shipLeaveAutomaticallyTime = NocturnalMode.MidnightLeaveTime;
        // Without clearing the flag the game would not react to this second departure.
        NocturnalMode.AllowAnotherDeparture(__instance);

        BiasedFeatures.Logger.LogDebug("Nocturnal: the extra time after midnight is up, the ship leaves.");
    }
}

/// <summary>
/// While nocturnal mode is on and no vote has passed, HUDManager.Update runs as if the leaving alert had not
/// been called yet; the flag is put back afterwards.
/// </summary>
[HarmonyPatch(typeof(HUDManager), "Update")]
internal static class NocturnalSpectatorVotePatch
{
    [HarmonyPrefix]
    private static void Prefix(out bool __state)
    {
        var timeOfDay = TimeOfDay.Instance;
        // Records whether the flag was set, so only a flag found set is put back.
        __state = timeOfDay != null && timeOfDay.shipLeavingAlertCalled;

        if (__state && NocturnalMode.Enabled && !NocturnalMode.VotePassed)
        {
            timeOfDay.shipLeavingAlertCalled = false;
        }
    }

    /// <summary>
    /// A finalizer runs even when Update throws, so the flag is always restored.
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
/// The "the ship is leaving soon" warning is not shown while nocturnal mode is on.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ReadDialogue))]
internal static class NocturnalLeavingSoonWarningPatch
{
    [HarmonyPrefix]
    private static bool Prefix(DialogueSegment[] dialogueArray)
    {
        var timeOfDay = TimeOfDay.Instance;

        // Compared by reference with the game's own array, so other dialogues pass through.
        return !NocturnalMode.Enabled || timeOfDay == null || dialogueArray != timeOfDay.shipLeavingSoonDialogue;
    }
}

/// <summary>
/// A round is over once the ship has left.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
internal static class NocturnalRoundEndPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Clears the vote and overtime so the next round starts without them.
        NocturnalMode.ResetRound();
    }
}

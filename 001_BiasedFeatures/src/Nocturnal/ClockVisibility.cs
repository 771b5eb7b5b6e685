/*
 * Decides whether the HUD clock may be shown during nocturnal mode. The SetClockVisible prefix
 * turns a request to show into a request to hide whenever AllowedNow is false. The setting is
 * parsed once for each distinct string into one of three results: empty means never show, "always
 * show", or a time in minutes. An unreadable value is logged once and leaves the clock as the game
 * has it.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using BiasedFeatures.Nocturnal;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.Nocturnal;

internal static class ClockVisibility
{
    private const string AlwaysShow = "always show";
    private const int DayStart = 6 * 60;
    private const int FullDay = 24 * 60;

    public static bool AllowedNow()
    {
        if (!NocturnalMode.Enabled)
        {
            return true;
        }

        Parse(BiasedFeatures.Settings.ClockHiddenUntil.Value ?? string.Empty);

        // Both an unreadable setting and "always show" fall back to the game's own behaviour.
        if (!parsedValid || parsedAlwaysShow)
        {
            return true;
        }

        if (parsedNever)
        {
            return false;
        }

        var timeOfDay = TimeOfDay.Instance;

        // With no TimeOfDay instance, the clock is allowed.
        if (timeOfDay == null)
        {
            return true;
        }

        return CurrentMinutes(timeOfDay) >= shownFrom;
    }

    private static bool TryParseTime(string text, out int minutes)
    {
        minutes = 0;

        var match = Time.Match(text);

        if (!match.Success)
        {
            return false;
        }

        // The groups match digits only, so these parses cannot fail.
        var hours = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var mins = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;

        if (mins > 59)
        {
            return false;
        }

        if (match.Groups[3].Success)
        {
            if (hours is < 1 or > 12)
            {
                return false;
            }

            var afternoon = char.ToLowerInvariant(match.Groups[3].Value[0]) == 'p';
            // Worked values: 12am becomes 0, 12pm becomes 12, and 7pm becomes 19.
            hours = hours % 12 + (afternoon ? 12 : 0);
        }
        else if (hours > 23)
        {
            return false;
        }

        minutes = hours * 60 + mins;
        return true;
    }

    private static void Parse(string value)
    {
        // The result is cached against the raw string; a changed setting is parsed again on the
        // next call.
        if (value == parsedFrom)
        {
            return;
        }

        parsedFrom = value;
        // Earlier results are reset before parsing, so an old result cannot carry over.
        parsedValid = parsedNever = parsedAlwaysShow = false;

        var text = value.Trim();

        if (text.Length == 0)
        {
            parsedNever = parsedValid = true;
            return;
        }

        if (string.Equals(text, AlwaysShow, StringComparison.OrdinalIgnoreCase))
        {
            parsedAlwaysShow = parsedValid = true;
            return;
        }

        if (TryParseTime(text, out var minutes))
        {
            // Times before 6:00 count as the next day. For example, 2am is 120, which becomes
            // 1560; at 1:00 AM (1500) the clock stays hidden.
            shownFrom = minutes < DayStart ? minutes + FullDay : minutes;
            parsedValid = true;
            return;
        }

        if (!warned)
        {
            warned = true;
            BiasedFeatures.Logger.LogWarning("Nocturnal: can't read ClockHiddenUntil '" + value
                + "' (expected a time like '10:00pm', empty, or 'always show'). The clock is left as the game has it.");
        }
    }

    private static int CurrentMinutes(TimeOfDay timeOfDay)
    {
        var timeNormalized = timeOfDay.normalizedTimeOfDay;

        if (NocturnalMode.InOvertime && NocturnalMode.Overtime > 0f)
        {
            timeNormalized += NocturnalMode.Overtime;
        }

        // Uses the same formula as the clock text, normalized time times minutes per day plus 360,
        // with any overtime added so that after-midnight times exceed 1440.
        return (int)(timeNormalized * (60f * timeOfDay.numberOfHours)) + DayStart;
    }

    private static readonly Regex Time = new(
        @"^\s*(\d{1,2})(?::(\d{2}))?\s*(am|pm|a\.m\.|p\.m\.)?\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static string parsedFrom;
    private static bool parsedAlwaysShow;
    private static bool parsedNever;
    private static bool parsedValid;
    private static int shownFrom;
    private static bool warned;
}

/// <summary>
/// Keeps the clock hidden until the configured time of day.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetClockVisible))]
internal static class ClockVisibilityPatch
{
    [HarmonyPrefix]
    private static void Prefix(ref bool visible)
    {
        if (visible && !ClockVisibility.AllowedNow())
        {
            visible = false;
        }
    }
}

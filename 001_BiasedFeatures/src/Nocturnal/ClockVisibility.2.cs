using System;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.Nocturnal;

/// <summary>
/// Keeps the clock off before the set time and lets it on from that time,
/// as the ClockHiddenUntil setting asks.
/// </summary>
internal static class ClockVisibility
{
    private const string AlwaysShow = "always show";

    /// <summary>
    /// Six o'clock in the morning, when the game's day starts, in minutes
    /// since midnight.
    /// </summary>
    private const int DayStart = 6 * 60;

    /// <summary>
    /// Minutes in a day.
    /// </summary>
    private const int FullDay = 24 * 60;

    /// <summary>
    /// A time of day the way the setting takes it: "5", "5pm" or
    /// "05:30 p.m.".
    /// </summary>
    private static readonly Regex Time = new(
        @"^\s*(\d{1,2})(?::(\d{2}))?\s*(am|pm|a\.m\.|p\.m\.)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Setting already parsed, with its meaning: a setting is read a few
    /// times a second.
    /// </summary>
    private static string? parsedFrom;

    private static bool parsedAlwaysShow;

    private static bool parsedNever;

    private static bool parsedValid;

    private static int shownFrom;

    /// <summary>
    /// One warning only, not one per second.
    /// </summary>
    private static bool warned;

    /// <summary>
    /// A time of day into minutes since midnight, or false when the text is
    /// not one.
    /// </summary>
    private static bool TryParseTime(string text, out int minutes)
    {
        minutes = 0;
        var match = Time.Match(text);
        if (!match.Success)
        {
            return false;
        }

        var hour = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var minute = match.Groups[2].Success
            ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)
            : 0;
        // The pattern takes any two digits for minutes, so 60 to 99 are refused here.
        if (minute > 59)
        {
            return false;
        }

        if (match.Groups[3].Success)
        {
            // With am or pm only 1 to 12 are hours, so "0am" and "13pm" are refused rather than
            // wrapped.
            if (hour is < 1 or > 12)
            {
                return false;
            }

            var isPm = char.ToLowerInvariant(match.Groups[3].Value[0]) == 'p';
            // Maps a twelve-hour time onto a day: 12am becomes 0, 12pm stays 12, and 5pm becomes
            // 17 (5 + 12).
            hour = (hour % 12) + (isPm ? 12 : 0);
        }
        else if (hour > 23)
        {
            return false;
        }

        minutes = (hour * 60) + minute;
        return true;
    }

    /// <summary>
    /// Reads the clock setting, but only when it has changed since it was
    /// last read.
    /// </summary>
    private static void Parse(string value)
    {
        // parsedFrom starts null and the caller never passes null, so the first call always
        // parses.
        if (value == parsedFrom)
        {
            return;
        }

        parsedFrom = value;
        // All three flags are cleared first, so nothing from an earlier setting survives a new
        // one.
        parsedValid = parsedNever = parsedAlwaysShow = false;

        var text = value.Trim();
        if (text.Length == 0)
        {
            // Empty: the clock stays hidden.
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
            // In the same minutes into the day as the game counts them, so
            // times before six in the morning are the early hours of the
            // next day.
            shownFrom = minutes < DayStart ? minutes + FullDay : minutes;
            parsedValid = true;
            return;
        }

        // A wrong time must not leave the clock hidden: it is logged once
        // and the clock is left as the game has it.
        if (!warned)
        {
            warned = true;
            BiasedFeatures.Logger.LogWarning(
                $"Nocturnal: can't read ClockHiddenUntil '{value}' " +
                "(expected a time like '10:00pm', empty, or 'always show'). " +
                "The clock is left as the game has it.");
        }
    }

    /// <summary>
    /// Minutes since midnight now, counted from the day's start at six and
    /// on past midnight.
    /// </summary>
    private static int CurrentMinutes(TimeOfDay timeOfDay)
    {
        var normalized = timeOfDay.normalizedTimeOfDay;
        if (NocturnalMode.InOvertime && NocturnalMode.Overtime > 0f)
        {
            // Past midnight the game's time stops; overtime is the running
            // total past it, so the clock carries on with it.
            normalized += NocturnalMode.Overtime;
        }

        // With 18 hours in the day and half of it gone, 0.5 × 1080 = 540 minutes after six, so
        // 900, which is three in the afternoon. Past midnight the result grows beyond 1440.
        return (int)(normalized * (60f * timeOfDay.numberOfHours)) + DayStart;
    }

    /// <summary>
    /// Whether the clock may be on at this moment, under the setting.
    /// </summary>
    public static bool AllowedNow()
    {
        if (!NocturnalMode.Enabled)
        {
            return true;
        }

        Parse(BiasedFeatures.Settings.ClockHiddenUntil.Value ?? string.Empty);
        // An unreadable setting falls through to showing the clock, matching the warning's
        // promise.
        if (!parsedValid || parsedAlwaysShow)
        {
            return true;
        }

        if (parsedNever)
        {
            return false;
        }

        var timeOfDay = TimeOfDay.Instance;
        // Without a TimeOfDay there is no time to compare, so the request is let through.
        return timeOfDay == null || CurrentMinutes(timeOfDay) >= shownFrom;
    }
}

/// <summary>
/// Turns a request to show the clock through HUDManager.SetClockVisible
/// into a hide while the setting keeps the clock off.
/// </summary>
[HarmonyPatch(typeof(HUDManager), "SetClockVisible")]
internal static class ClockVisibilityPatch
{
    [HarmonyPrefix]
    private static void Prefix(ref bool visible)
    {
        // Only requests to show are changed; a request to hide is never blocked.
        if (visible && !ClockVisibility.AllowedNow())
        {
            visible = false;
        }
    }
}

using HarmonyLib;
using TMPro;

namespace BiasedFeatures.Nocturnal
{
    /// <summary>
    /// These only change the clock text when the time is past midnight.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager))]
    internal static class NocturnalClockPatches
    {
        // Where 12:00am sits on the clock, in minutes counted from the midnight before the day; the game's day starts at 6:00am.
        private const int MinutesAtMidnight = 1440;

        /// <summary>
        /// Minutes since the midnight before the day starts. Example: 0.5 of an 18-hour day gives
        /// 540 + 360 = 900, which is 3:00pm.
        /// </summary>
        private static int ClockMinutes(float timeNormalized, float numberOfHours) =>
            (int)(timeNormalized * (60f * numberOfHours)) + 360;

        // The clock formatter's after-midnight branch, for a time the game is left to format.
        private static string AfterMidnight(int minutes, bool createNewLine)
        {
            // Hours after midnight. Example: 1530 minutes gives 25 - 24 = 1 and prints "1:30 AM".
            int hours = minutes / 60 - 24;
            if (hours == 0)
            {
                hours = 12; // 12:00am, not 0:00am
            }
            else if (hours > 12)
            {
                hours %= 12;
            }

            // The leading zero is removed, so 01:30 becomes 1:30, while 12:05 stays as it is.
            string time = $"{hours:00}:{minutes % 60:00}".TrimStart('0');
            return time + (createNewLine ? "\n" : " ") + "AM";
        }

        // Runs before the game sets the text: in overtime, the time past midnight is added on.
        [HarmonyPatch("SetClock")]
        [HarmonyPrefix]
        private static void SetClockPrefix(ref float timeNormalized)
        {
            // The time past midnight is added to the normalised time, so the clock goes on past
            // the end of the day.
            if (NocturnalMode.InOvertime && NocturnalMode.Overtime > 0f)
            {
                timeNormalized += NocturnalMode.Overtime;
            }
        }

        // Runs after the game sets the text: from midnight, format the time the way the game does.
        [HarmonyPatch("SetClock")]
        [HarmonyPostfix]
        private static void SetClockPostfix(HUDManager __instance, float timeNormalized,
            float numberOfHours, bool createNewLine)
        {
            if (!NocturnalMode.InOvertime || NocturnalMode.Overtime <= 0f)
            {
                return;
            }

            int minutes = ClockMinutes(timeNormalized, numberOfHours);
            // Before midnight the game's own text is kept.
            if (minutes >= MinutesAtMidnight)
            {
                __instance.clockNumber.text = AfterMidnight(minutes, createNewLine);
            }
        }
        
        [HarmonyPatch("GetClockTimeFormatted")]
        [HarmonyPrefix]
        private static bool FormatPrefix(float timeNormalized, float numberOfHours, bool createNewLine,
            ref string __result)
        {
            if (!NocturnalMode.Enabled)
            {
                return true;
            }

            int minutes = ClockMinutes(timeNormalized, numberOfHours);
            // Exactly midnight (1440) and anything earlier is left to the game; only later times
            // are formatted here.
            if (minutes <= MinutesAtMidnight)
            {
                return true;
            }

            __result = AfterMidnight(minutes, createNewLine);
            // Returning false skips the game's formatter, so __result is the only output.
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterVC
{
    // All per-frame work lives here. Calls come from two drivers that do not
    // depend on each other: the plugin's own Update/OnGUI and the small Runner
    // object (keeps the mod running if those stop).
    // Whichever driver runs first in a given frame does the work; the other one
    // does nothing. A single compare on the frame number stops the drivers from
    // doing the work twice when both is running.
    internal static class FrameDriver
    {
        /// <summary>
        /// These sets only decide that each driver's first call is logged once; they take no part
        /// in deduplication.
        /// </summary>
        private static readonly HashSet<string> SeenUpdate = new HashSet<string>();
        private static readonly HashSet<string> SeenGui = new HashSet<string>();
        private static int lastUpdateFrame = -1;
        private static int lastRepaintFrame = -1;
        private static int lastLateFrame = -1;
        private static bool guiFailed;

        internal static void Tick(string source)
        {
            if (SeenUpdate.Add(source))
            {
                Plugin.Debug("[driver] update driver '" + source + "' is running");
            }
            int frame = Time.frameCount;
            // Both drivers call in the same frame; the frame number makes the second call do
            // nothing.
            if (frame == lastUpdateFrame)
            {
                return;
            }
            lastUpdateFrame = frame;
            Plugin.PerFrame(Time.unscaledDeltaTime);
        }


        internal static void TickLate()
        {
            int frame = Time.frameCount;
            if (frame == lastLateFrame)
            {
                return;
            }
            lastLateFrame = frame;
            try
            {
                VoiceRouter.ReassertBlendLate();
            }
            catch (Exception ex)
            {
                // no repeat guard (unlike OnGUI): this runs every frame
                Plugin.Debug("[blend] late re-assert failed: " + ex.Message);
            }
        }

        internal static void Draw(string source)
        {
            Event current = Event.current;
            // OnGUI runs several times per frame for layout and input; drawing only on Repaint
            // keeps the HUD at one draw per frame.
            if (current == null || current.type != EventType.Repaint)
            {
                return;
            }
            if (SeenGui.Add(source))
            {
                Plugin.Debug("[driver] OnGUI driver '" + source + "' is running");
            }
            int frame = Time.frameCount;
            if (frame == lastRepaintFrame)
            {
                return;
            }
            lastRepaintFrame = frame;
            // Once a draw throws, the HUD stays off until restart; there is no retry.
            if (guiFailed)
            {
                return;
            }
            try
            {
                VoiceHud.Draw();
            }
            catch (Exception ex)
            {
                guiFailed = true; // stop repeating the same error every frame
                Plugin.Logger.LogError($"HUD drawing failed, disabling it: {ex}");
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace BetterVC
{
    // Several plugins can patch the same game method, and two patches that both need to change
    // the same behavior can interfere with each other in order-dependent ways. Logging which
    // methods are shared at all is what makes any of those incidents readable without first
    // reproducing and decompiling them.
    internal static class Compat
    {
        // run after PatchAll, so that this mod's own patches are already in place
        internal static void ReportOverlaps(string ownHarmonyId)
        {
            try
            {
                List<string> shared = new List<string>();
                // ToList takes a snapshot so that patches applied while the loop runs cannot
                // change the collection under it.
                foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
                {
                    HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
                    if (info == null)
                    {
                        continue;
                    }
                    HashSet<string> owners = new HashSet<string>(info.Owners);
                    // Remove returns false when this mod is not among the owners; after removal,
                    // an empty set means only this mod patches it.
                    if (!owners.Remove(ownHarmonyId) || owners.Count == 0)
                    {
                        continue; // not patched by this mod at all, or only by this mod
                    }
                    // DeclaringType can be null for global methods, which gives a name with
                    // nothing before the dot.
                    shared.Add(method.DeclaringType?.Name + "." + method.Name + ": also patched by " +
                        string.Join(", ", owners.OrderBy(o => o)));
                }
                if (shared.Count == 0)
                {
                    Plugin.Debug("[compat] no other plugin patches a game method that this mod patches");
                    return;
                }
                Plugin.Logger.LogInfo($"[compat] {shared.Count} game method(s) are patched by this mod and by other plugins. " +
                    "This is normal and usually fine; if voices sound wrong, include these lines in a bug report:");
                // Sorted so the report is in the same order in every log and can be compared.
                foreach (string line in shared.OrderBy(l => l))
                {
                    Plugin.Logger.LogInfo("[compat]   " + line);
                }
            }
            catch (Exception ex)
            {
                Plugin.Debug("[compat] could not list overlapping patches: " + ex.Message);
            }
        }
    }
}

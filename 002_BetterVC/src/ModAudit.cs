using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BetterVC
{
    // Lists other mods that may fight BetterVC. Every method that currently has a Harmony patch is
    // filtered down to the ones that touch Dissonance, the game's own voice/walkie code or a few
    // generic Unity calls, and every patch records its owner's id. The result is a suggested small
    // test set (BetterVC + the mods that patch the same code + their dependencies), so the right mod
    // is tried first instead of bisecting all of them. An unchanged result is not logged again.
    internal static class ModAudit
    {
        // Game and Unity types whose patched methods count as relevant. "*" matches every patched
        // method on the type.
        private static readonly Dictionary<string, string[]> GameMethods = new Dictionary<string, string[]>
        {
            { "PlayerVoiceIngameSettings", new[] { "*" } },
            { "WalkieTalkie", new[] { "*" } },
            { "StartOfRound", new[] { "UpdatePlayerVoiceEffects", "RefreshPlayerVoicePlaybackObjects",
                  "OnClientDisconnect", "OnPlayerConnectedClientRpc", "OnPlayerDC" } },
            { "PlayerControllerB", new[] { "ConnectClientToPlayerObject", "Update", "LateUpdate",
                  "KillPlayer", "SpawnDeadBody" } },
            { "AudioSource", new[] { "Stop", "Play", "set_spatialBlend", "set_volume", "set_mute" } },
            { "Behaviour", new[] { "set_enabled" } },
            { "GameObject", new[] { "SetActive" } },
        };

        // Plugins whose name or GUID contains one of these are listed as possibly touching audio.
        private static readonly string[] NameHints =
        {
            "voice", "dissonance", "mic", "audio", "sound", "walkie", "scream", "mute",
            "proximity", "radio", "speak", "talk", "company", "noise",
        };

        private static bool ranLobby;
        private static string lastSignature = "";

        internal static void Run(string reason)
        {
            // Any failure is logged at Info and swallowed, so the audit never breaks the caller.
            try { RunCore(reason); } catch (Exception e) { Plugin.Logger.LogInfo($"[audit] could not audit mods ({reason}): {e.GetType().Name}: {e.Message}"); }
        }

        internal static void TickLobby()
        {
            // Waits until a round object exists, then audits once per process; ranLobby is never
            // reset here, so later lobbies do not re-run it.
            if (ranLobby || StartOfRound.Instance == null)
                return;
            ranLobby = true;
            Run("lobby");
        }

        // A patch is "relevant" when it sits on a Dissonance type or on one of the listed game or
        // Unity methods.
        private static bool Relevant(MethodBase m, out string why)
        {
            why = "";
            var type = m.DeclaringType;
            if (type == null)
                return false;
            // A type with no namespace is treated as "" so the prefix test does not throw.
            if ((type.Namespace ?? "").StartsWith("Dissonance", StringComparison.Ordinal))
            {
                why = "voice chat (Dissonance)";
                return true;
            }
            // Lookup is by the short type name, so a same-named type in any namespace also
            // matches. A "*" entry must come first in its array.
            if (GameMethods.TryGetValue(type.Name, out var list) &&
                (list[0] == "*" || list.Contains(m.Name)))
            {
                why = type.Name == "AudioSource" || type.Name == "Behaviour" || type.Name == "GameObject"
                    ? "generic Unity call"
                    : "game voice/walkie code";
                return true;
            }
            return false;
        }

        private static void RunCore(string reason)
        {
            var plugins = Chainloader.PluginInfos.Values.ToList();

            // Owner id -> methods it patches, split into strong evidence (Dissonance or the game's
            // own voice/walkie code) and weak evidence (the generic Unity calls it goes through).
            var strong = new Dictionary<string, List<string>>();
            var weak = new Dictionary<string, List<string>>();
            // The patched-method list is copied first so that walking it does not depend on
            // Harmony's live state.
            foreach (var m in Harmony.GetAllPatchedMethods().ToList())
            {
                if (!Relevant(m, out var why))
                    continue;
                var info = Harmony.GetPatchInfo(m);
                // GetPatchInfo can return null for a method with no patch info; such methods are
                // skipped.
                if (info == null)
                    continue;
                Add(info.Prefixes, "prefix");
                Add(info.Postfixes, "postfix");
                Add(info.Transpilers, "transpiler");
                Add(info.Finalizers, "finalizer");

                void Add(IEnumerable<Patch> list, string kind)
                {
                    foreach (var p in list)
                    {
                        // BetterVC's own patches are skipped so the audit only reports other mods;
                        // the same GUID is also left out of the hinted list.
                        if (p.owner == "galvaNo.BetterVC")
                            continue;
                        // The bucket follows the reason Relevant gave, so a mod that patches both
                        // AudioSource.Play and WalkieTalkie lands in both strong and weak.
                        var bucket = why == "generic Unity call" ? weak : strong;
                        if (!bucket.TryGetValue(p.owner, out var methods))
                            bucket[p.owner] = methods = new List<string>();
                        var label = $"{m.DeclaringType?.Name}.{m.Name} ({kind})";
                        // A method can carry several patches of one kind from the same owner; the
                        // label check keeps each method listed once per owner and kind.
                        if (!methods.Contains(label))
                            methods.Add(label);
                    }
                }
            }

            string NameOf(string owner)
            {
                // Harmony ids are compared with plugin GUIDs ignoring case, so an owner id
                // differing only in case still resolves to the plugin.
                var p = plugins.FirstOrDefault(x => string.Equals(x.Metadata.GUID, owner, StringComparison.OrdinalIgnoreCase));
                return p == null ? owner : $"{p.Metadata.Name} [{p.Metadata.GUID}]";
            }

            string GuidOf(string owner)
            {
                var p = plugins.FirstOrDefault(x => string.Equals(x.Metadata.GUID, owner, StringComparison.OrdinalIgnoreCase));
                // An empty result means the owner is not a loaded plugin GUID; the unidentified
                // list and the suggested-set seeding both rely on that.
                return p == null ? "" : p.Metadata.GUID;
            }

            // Loaded plugins that are not strong patch owners but whose name or GUID suggests they
            // still might touch audio settings - listed just in case.
            var hinted = plugins.Where(p => !strong.ContainsKey(p.Metadata.GUID))
                .Where(p => NameHints.Any(h => p.Metadata.Name.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                               p.Metadata.GUID.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
                .Where(p => p.Metadata.GUID != "galvaNo.BetterVC")
                .Select(p => $"{p.Metadata.Name} [{p.Metadata.GUID}]")
                .OrderBy(s => s)
                .ToList();

            // Patch owners that are not a plugin GUID; shown separately so they can still be
            // matched by name.
            var unidentified = strong.Keys.Where(o => GuidOf(o) == "").OrderBy(o => o).ToList();

            // BetterVC itself, every mod that touches voice code, plus all of their (hard)
            // dependencies: the smallest set worth testing together first.
            var suggested = new HashSet<string> { "galvaNo.BetterVC" };
            foreach (var owner in strong.Keys)
            {
                var g = GuidOf(owner);
                if (g != "")
                    suggested.Add(g);
            }
            // Breadth-first walk over dependencies, seeded with BetterVC and every identified
            // strong owner.
            var queue = new Queue<string>(suggested);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Unlike the earlier lookups, this match is case-sensitive on the exact GUID.
                var p = plugins.FirstOrDefault(x => x.Metadata.GUID == current);
                if (p == null)
                    continue;
                foreach (var dep in p.Dependencies)
                    if (plugins.Any(x => x.Metadata.GUID == dep.DependencyGUID) && suggested.Add(dep.DependencyGUID))
                        queue.Enqueue(dep.DependencyGUID);
            }

            // A stable fingerprint of the result, so the same answer is not logged again when a
            // later audit finds nothing new.
            var signature = string.Join("|", strong.Keys.OrderBy(k => k)) + "#" +
                            string.Join("|", hinted) + "#" + plugins.Count;
            // lastSignature starts empty and any real signature contains "#", so the first audit
            // always logs.
            if (signature == lastSignature)
            {
                Plugin.Logger.LogInfo($"[audit] ({reason}) same result as before; nothing new");
                return;
            }
            // The signature is stored before logging; if logging throws, the next identical run is
            // still reported as unchanged.
            lastSignature = signature;

            Plugin.Logger.LogInfo($"[audit] ({reason}) {plugins.Count} plugins loaded. " +
                                  $"{strong.Count} other patch owner(s) change Dissonance or the game's voice/walkie code:");
            // Owners patching the most methods come first; only the first 8 labels, sorted, are
            // shown, with "..." if there are more.
            foreach (var kv in strong.OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key))
                Plugin.Logger.LogInfo($"[audit]   {NameOf(kv.Key)} - {kv.Value.Count} method(s): " +
                                      string.Join(", ", kv.Value.OrderBy(v => v).Take(8)) +
                                      (kv.Value.Count > 8 ? ", ..." : ""));
            if (weak.Count > 0)
            {
                Plugin.Logger.LogInfo($"[audit] {weak.Count} other patch owner(s) only touch generic Unity calls " +
                                      "(AudioSource.Stop/Play, enabled, SetActive); common and weak evidence:");
                foreach (var kv in weak.OrderBy(k => k.Key))
                    Plugin.Logger.LogInfo($"[audit]   {NameOf(kv.Key)}: " +
                                          string.Join(", ", kv.Value.OrderBy(v => v).Take(6)));
            }
            if (unidentified.Count > 0)
            {
                Plugin.Logger.LogInfo("[audit] patch owners that are not a plugin GUID (match them to a mod by name): " +
                                      string.Join(", ", unidentified));
            }
            if (hinted.Count > 0)
            {
                Plugin.Logger.LogInfo($"[audit] {hinted.Count} plugin(s) whose name suggests audio/voice but that " +
                                      "patch none of the above (they may change audio settings directly):");
                foreach (var h in hinted)
                    Plugin.Logger.LogInfo($"[audit]   {h}");
            }
            Plugin.Logger.LogInfo($"[audit] SUGGESTED SMALL TEST SET ({suggested.Count} plugins): BetterVC + mods that " +
                                  "patch voice code + their dependencies:");
            foreach (var g in suggested.OrderBy(g => g))
            {
                var p = plugins.FirstOrDefault(x => x.Metadata.GUID == g);
                Plugin.Logger.LogInfo($"[audit]   {(p == null ? g : p.Metadata.Name)} [{g}]");
            }
            Plugin.Logger.LogInfo("[audit] how to use: test with only the suggested set. If the voice " +
                                  "problem is gone, add the 'hinted' plugins, then the weak ones, in halves, " +
                                  "until it comes back. If it never comes back, the cause is a mod with no " +
                                  "voice patch (settings, scene or memory) - bisect the rest of the pack in halves.");
        }
    }
}

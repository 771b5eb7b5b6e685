using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// Gives each poster a terminal keyword that returns it from storage,
    /// with its own confirmation screen, in the same shape the game uses
    /// for its other unlockables.
    /// </summary>
    internal static class PosterTerminal
    {
        /// <summary>
        /// Must match PosterStorage.PosterCount.
        /// </summary>
        private const int PosterCount = 4;

        // The terminal the keywords were last attached to.
        private static Terminal _registeredOn;

        // Each poster's "already on the ship" screen, made once rather than on
        // every visit.
        private static readonly TerminalNode[] AlreadyOnShipNodes = new TerminalNode[PosterCount];

        /// <summary>
        /// One cancel page shared by every poster. It is kept across terminals and never rebuilt.
        /// </summary>
        private static TerminalNode _cancelNode;

        /// <summary>
        /// Before the first attempt, IsReady and Failed are both false. The storage side takes
        /// posters out only on Failed, not merely because the terminal is not ready yet.
        /// </summary>
        internal static bool IsReady { get; private set; }

        internal static bool Failed { get; private set; }

        /// <summary>The word that returns one poster from storage.</summary>
        internal static string Keyword(int index)
        {
            // Index 0 gives "poster1", index 3 gives "poster4".
            return "poster" + (index + 1);
        }

        /// <summary>What that word returns.</summary>
        private static string DisplayName(int index)
        {
            return "Poster " + (index + 1);
        }

        /// <summary>
        /// Attach the keywords to the terminal. Runs when the terminal wakes up;
        /// re-attaching to the same terminal is skipped, so it is safe to call
        /// again.
        /// </summary>
        internal static void TryRegister()
        {
            try
            {
                // Returning early still runs the finally block, so canBeStored is set to false
                // until registration succeeds.
                if (!PosterUnlockables.Initialized)
                {
                    return;
                }

                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null)
                {
                    return;
                }

                // Only the same terminal instance is skipped. A new terminal in a new scene is
                // registered again.
                if (IsReady && ReferenceEquals(_registeredOn, terminal))
                {
                    return;
                }

                TerminalKeyword[] allKeywords = terminal.terminalNodes.allKeywords;
                TerminalKeyword buyKeyword = Find(allKeywords, "buy");
                TerminalKeyword confirmKeyword = Find(allKeywords, "confirm");
                TerminalKeyword denyKeyword = Find(allKeywords, "deny");
                if (buyKeyword == null || confirmKeyword == null || denyKeyword == null)
                {
                    // Thrown so that the catch below records Failed and storage is switched off.
                    throw new InvalidOperationException("the terminal's buy/confirm/deny keywords were not found");
                }

                if (_cancelNode == null)
                {
                    _cancelNode = CreateNode("Cancelled.\n\n", 15);
                }

                // If a later poster throws, the earlier ones stay registered, but IsReady stays
                // false.
                for (int index = 0; index < PosterCount; index++)
                {
                    RegisterOne(terminal, index, buyKeyword, confirmKeyword, denyKeyword);
                }

                // Recorded only after all four posters succeed.
                _registeredOn = terminal;
                IsReady = true;
                Failed = false;
            }
            catch (Exception ex)
            {
                // With the terminal unavailable the posters cannot be handed back
                // by anyone, so leaving them in storage would be a way to lose
                // one. Until this work is healthy the setting is switched off and
                // anything already in storage is taken back out.
                IsReady = false;
                Failed = true;
                Plugin.Logger.LogWarning($"[Storage] Could not set up the terminal ({ex.Message}); posters cannot be stored.");
            }
            finally
            {
                // Runs on every path, including the early returns, so canBeStored mirrors IsReady
                // after each call.
                PosterStorage.ApplyCanBeStored();
            }
        }

        /// <summary>
        /// One poster's keyword. When the game already added that word its
        /// returning entry is repurposed in place; otherwise a keyword is added.
        /// Either way the screen and the confirmation carry the poster's own id
        /// and name, and the buy branch learns to recognise that id.
        /// </summary>
        private static void RegisterOne(Terminal terminal, int index, TerminalKeyword buyKeyword, TerminalKeyword confirmKeyword, TerminalKeyword denyKeyword)
        {
            int posterId = PosterUnlockables.GetId(index);
            // Throws rather than skipping, so one poster without an id marks the whole setup
            // failed instead of leaving a keyword with no target.
            if (posterId < 0)
            {
                throw new InvalidOperationException("poster " + (index + 1) + " has no unlockable yet");
            }

            string word = Keyword(index);
            string displayName = DisplayName(index);
            TerminalKeyword keyword = Find(terminal.terminalNodes.allKeywords, word);

            // When both the game's return page and its confirm page exist, only their ids are
            // retargeted and the method returns. Otherwise it falls through and builds new pages
            // for the existing keyword.
            if (keyword != null)
            {
                // Point the game's own entry at this poster's id.
                CompatibleNoun entry = buyKeyword.compatibleNouns?.FirstOrDefault(noun => noun != null && noun.noun == keyword);
                TerminalNode returnResult = entry?.result;
                if (returnResult != null)
                {
                    returnResult.shipUnlockableID = posterId;

                    TerminalNode returnConfirm = returnResult.terminalOptions?.FirstOrDefault(o => o != null && o.noun == confirmKeyword)?.result;
                    if (returnConfirm != null)
                    {
                        returnConfirm.shipUnlockableID = posterId;
                        return;
                    }
                }
            }
            else
            {
                keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                keyword.name = word;
                keyword.word = word;
                keyword.isVerb = false;
                keyword.defaultVerb = buyKeyword;
                // Append and ToArray build a new array that replaces allKeywords, so the old array
                // is not modified.
                terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(keyword).ToArray();
            }

            // The "return from storage" page.
            TerminalNode returned = CreateNode(displayName + " was returned to the ship.\n\n", 25);
            // buyUnlockable with shipUnlockableID is what BeforeLoadNewNodeIfAffordable checks to
            // recognise a poster return.
            returned.buyItemIndex = -1;
            returned.shipUnlockableID = posterId;
            returned.buyUnlockable = true;
            returned.creatureName = displayName;
            returned.isConfirmationNode = false;
            returned.itemCost = 0;
            returned.playSyncedClip = 0;

            TerminalNode confirm = CreateNode("Return " + displayName + " from storage?\n\nPlease CONFIRM or DENY.\n\n", 35);
            confirm.buyItemIndex = -1;
            confirm.shipUnlockableID = posterId;
            confirm.creatureName = displayName;
            confirm.isConfirmationNode = true;
            // The confirmation page offers only its own confirm and deny options.
            confirm.overrideOptions = true;
            confirm.itemCost = 0;
            confirm.terminalOptions = new[]
            {
                new CompatibleNoun(confirmKeyword, returned),
                new CompatibleNoun(denyKeyword, _cancelNode)
            };

            // A fresh entry, so repeated setups never stack up identical ones.
            var nouns = buyKeyword.compatibleNouns?.Where(noun => noun != null && noun.noun != keyword).ToList()
                ?? new System.Collections.Generic.List<CompatibleNoun>();
            // Any earlier entry for this keyword was filtered out above, so after any number of
            // setups each poster has exactly one entry.
            nouns.Add(new CompatibleNoun(keyword, confirm));
            buyKeyword.compatibleNouns = nouns.ToArray();
        }

        private static TerminalKeyword Find(TerminalKeyword[] keywords, string word)
        {
            // Exact, case-sensitive match on the word; null entries are skipped.
            return keywords.FirstOrDefault(k => k != null && k.word == word);
        }

        private static TerminalNode CreateNode(string text, int maxCharactersToType)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            // Named by typing length, so two nodes with the same length would share a name. The
            // lengths in use here are 15, 25, 30 and 35.
            node.name = "MovePosters_" + maxCharactersToType;
            node.displayText = text;
            node.clearPreviousText = true;
            node.maxCharactersToType = maxCharactersToType;
            return node;
        }

        /// <summary>
        /// Keeps the keywords in place: before the terminal wakes up, before it
        /// buys a node, and after it finishes writing a page out. Each is a
        /// separate patch, and a patch that cannot be put on does not take the
        /// others with it.
        /// </summary>
        internal static void InstallHooks(Harmony harmony)
        {
            // A prefix, so the keywords are in place before the terminal's own Awake runs.
            TryHook(harmony, AccessTools.Method(typeof(Terminal), "Awake"), "Terminal.Awake", prefixName: nameof(BeforeTerminalAwake));
            TryHook(harmony, AccessTools.Method(typeof(Terminal), "LoadNewNodeIfAffordable"), "Terminal.LoadNewNodeIfAffordable", prefixName: nameof(BeforeLoadNewNodeIfAffordable));
            TryHook(harmony, AccessTools.Method(typeof(Terminal), "TextPostProcess"), "Terminal.TextPostProcess", postfixName: nameof(AfterTextPostProcess));
        }

        private static void TryHook(Harmony harmony, System.Reflection.MethodBase original, string label, string prefixName = null, string postfixName = null)
        {
            try
            {
                if (original == null)
                {
                    Plugin.Logger.LogWarning($"[Storage] Could not find {label}; that part is skipped.");
                    return;
                }

                harmony.Patch(original,
                    prefix: prefixName != null ? new HarmonyMethod(typeof(PosterTerminal), prefixName) : null,
                    postfix: postfixName != null ? new HarmonyMethod(typeof(PosterTerminal), postfixName) : null);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[Storage] Could not hook {label}: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Patches
        // ------------------------------------------------------------------

        /// <summary>
        /// Attach the keywords before the terminal wakes up.
        /// </summary>
        private static void BeforeTerminalAwake()
        {
            TryRegister();
        }

        /// <summary>
        /// A poster that is already out of storage keeps its entry in the menu,
        /// and without this the game would hand it over again. Turns the buy into
        /// that screen instead. Everything else that can be bought goes through
        /// untouched.
        /// </summary>
        private static bool BeforeLoadNewNodeIfAffordable(Terminal __instance, TerminalNode node)
        {
            try
            {
                // Only unlockable purchases are examined; item purchases pass straight through.
                if (node == null || !node.buyUnlockable)
                {
                    return true;
                }

                int posterIndex = PosterFeature.GetPosterIndexByUnlockableId(node.shipUnlockableID);
                // Ids that are not posters, and posters that really are in storage, go on to the
                // game's own handling.
                if (posterIndex < 0 || PosterStorage.IsStored(posterIndex))
                {
                    return true;
                }

                if (AlreadyOnShipNodes[posterIndex] == null)
                {
                    // Built once per poster and reused for every terminal after that.
                    AlreadyOnShipNodes[posterIndex] = CreateNode(DisplayName(posterIndex) + " is already on the ship.\n\n", 30);
                }

                __instance.LoadNewNode(AlreadyOnShipNodes[posterIndex]);
                // Returning false skips the game's method, so nothing is handed over.
                return false;
            }
            catch (Exception)
            {
                // On any failure the game's own purchase logic runs.
                return true;
            }
        }

        /// <summary>
        /// Rewrites each poster's listed name into "Poster N (type: posterN)",
        /// so the word to type for it is visible.
        /// </summary>
        private static void AfterTextPostProcess(ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result))
                {
                    return;
                }

                for (int index = 0; index < PosterCount; index++)
                {
                    // Only the first match for each poster is replaced, ignoring case. For
                    // example, "MovePosters Poster 2" becomes "Poster 2 (type: poster2)".
                    __result = ReplaceIgnoreCase(__result, "MovePosters " + DisplayName(index), DisplayName(index) + " (type: " + Keyword(index) + ")");
                }
            }
            catch (Exception)
            {
                // Display text is cosmetic; never let it break rendering.
            }
        }

        private static string ReplaceIgnoreCase(string text, string find, string replacement)
        {
            // Ordinal comparison, so the match does not depend on the player's culture.
            int index = text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return text;
            }

            return text.Substring(0, index) + replacement + text.Substring(index + find.Length);
        }
    }
}

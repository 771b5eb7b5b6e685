using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace moveposters
{
    /// <summary>
    /// Fades the game's own HUD out while a poster is being looked at, and puts it back.
    ///
    /// The HUD parts around the screen are faded through canvas groups, and past halfway the visor's renderers are hidden too.
    /// The HUD is found again whenever the screen changes, rather than kept.
    /// Groups this class added are reset in full; groups that were there before get back the alpha they had.
    /// </summary>
    internal static class PosterHudFade
    {
        private const string OverlayPrefix = "MovePosters_Overlay";
        // The visor is hidden once the fade reaches this point.
        private const float VisorHideAt = 0.5f;

        private static readonly List<Faded> Roots = new List<Faded>();
        private static readonly HashSet<CanvasGroup> OurGroups = new HashSet<CanvasGroup>();
        private static readonly List<Renderer> HiddenVisor = new List<Renderer>();

        private static RawImage _screen;
        private static bool _active;
        private static bool _visorHidden;

        /// <summary>
        /// Turns the first-person HUD down by <paramref name="fade"/>, 0 leaving it exactly as it was and 1 hiding it.
        /// </summary>
        internal static void Apply(RawImage screen, PlayerControllerB player, float fade)
        {
            fade = Mathf.Clamp01(fade);
            // A fade this close to 0 counts as off and restores everything.
            if (screen == null || fade <= 0.001f)
            {
                Restore();
                return;
            }

            // The HUD is collected again whenever the fade starts or the screen changes, after the
            // old groups have been reset.
            if (!_active || _screen != screen)
            {
                Restore();
                Collect(screen);
                _screen = screen;
                _active = true;
            }

            var alpha = 1f - fade;
            foreach (var faded in Roots)
            {
                if (faded.Group == null) continue;
                // A group that was already there is never raised above the alpha it had, and Restore
                // puts that alpha back.
                faded.Group.alpha = faded.Added ? alpha : Mathf.Min(faded.Original, alpha);
            }

            SetVisorHidden(player, fade >= VisorHideAt);
        }

        internal static void Restore()
        {
            // Nothing to undo if no fade is applied and the visor is shown.
            if (!_active && !_visorHidden) return;

            foreach (var faded in Roots)
            {
                if (faded.Group != null) faded.Group.alpha = faded.Added ? 1f : faded.Original;
            }

            // Cleared, so the HUD is found again the next time a fade starts.
            Roots.Clear();
            ShowVisor();
            _screen = null;
            _active = false;
        }

        /// <summary>
        /// The screen's children, and the siblings of each parent up to the root canvas.
        /// Menus and this mod's own overlays are left out.
        /// </summary>
        private static void Collect(RawImage screen)
        {
            Roots.Clear();

            var names = new System.Text.StringBuilder();
            AddChildren(screen.transform, null, names);

            var below = screen.transform;
            // Each level adds the siblings of the branch it came up through. That branch is
            // skipped, because its own contents have already been covered.
            for (var parent = below.parent; parent != null; parent = parent.parent)
            {
                AddChildren(parent, below, names);
                var canvas = parent.GetComponent<Canvas>();
                // Stops at the root canvas, so other canvases are not faded.
                if (canvas != null && canvas.isRootCanvas) break;
                below = parent;
            }
        }

        private static void AddChildren(Transform parent, Transform skip, System.Text.StringBuilder names)
        {
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                // Children that are not UI, this mod's overlays and menus are skipped.
                if (child == skip || child.name.StartsWith(OverlayPrefix) || !(child is RectTransform) || IsMenu(child.name)) continue;
                var existing = child.GetComponent<CanvasGroup>();
                var added = false;
                if (existing == null)
                {
                    existing = child.gameObject.AddComponent<CanvasGroup>();
                    // Kept for as long as the mod runs: the added group stays on the object, so a
                    // later collect still sees it as ours.
                    OurGroups.Add(existing);
                    added = true;
                }
                else if (OurGroups.Contains(existing))
                {
                    // A group this class added earlier is still ours to reset.
                    added = true;
                }

                Roots.Add(new Faded { Group = existing, Added = added, Original = existing.alpha });
                if (names.Length > 0) names.Append(", ");
                names.Append(parent.name).Append('/').Append(child.name);
            }
        }

        private static bool IsMenu(string name)
        {
            var lower = name.ToLowerInvariant();
            // A case-insensitive match anywhere in the name.
            return lower.Contains("menu") || lower.Contains("pause");
        }

        /// <summary>
        /// Switches off the visor's enabled renderers and remembers them, so only those are switched back on.
        /// </summary>
        private static void SetVisorHidden(PlayerControllerB player, bool hide)
        {
            if (!hide)
            {
                ShowVisor();
                return;
            }

            // Hides only once, so repeated calls do not record the renderers again.
            if (_visorHidden || player == null || player.localVisor == null) return;
            _visorHidden = true;

            foreach (var renderer in player.localVisor.GetComponentsInChildren<Renderer>(false))
            {
                // Renderers the game already had off are not recorded, so they stay off when the
                // visor is shown again.
                if (!renderer.enabled) continue;
                renderer.enabled = false;
                HiddenVisor.Add(renderer);
            }
        }

        private static void ShowVisor()
        {
            foreach (var renderer in HiddenVisor)
            {
                // Renderers destroyed in the meantime are skipped.
                if (renderer != null) renderer.enabled = true;
            }
            HiddenVisor.Clear();
            _visorHidden = false;
        }

        private sealed class Faded
        {
            public CanvasGroup Group;
            public bool Added;
            public float Original;
        }
    }
}

/*
 * A hidden runner object with execution order 10000 calls Tick from LateUpdate every frame, once
 * Enable has created it. Tick looks up the replacement library's body type by reflection a single
 * time. While the setting is on, it takes the view model from the body whose controller is the
 * local player and records it in Taken so it can be undone later. When the setting goes off,
 * GiveBack puts the stored view models back. Entries whose body has been destroyed are dropped on
 * each tick, and their stored view model is destroyed with them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.ModelReplacement;

/// <summary>
/// Runs the first-person hands check after everything else each frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class ModelReplacementHandsRunner : MonoBehaviour
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after components with a lower order, so
    /// the check sees what they changed this frame.
    /// </summary>
    private void LateUpdate()
    {
        ModelReplacementHands.Tick();
    }
}

/// <summary>
/// While the setting is on, the local player's replaced model gives up its first-person view model, so the
/// game's own first-person hands show; when the setting is turned off, the view models are given back.
/// </summary>
internal static class ModelReplacementHands
{
    private static GameObject _runner;

    /// <summary>
    /// Holds what is needed to undo one body's change: the view model, its activeSelf before
    /// hiding, and the view-state object whose field was also cleared (null when the body has
    /// none).
    /// </summary>
    private sealed class Held
    {
        public GameObject ViewModel;
        public bool WasActive;
        public object Manager;
    }

    /// <summary>
    /// A key present here means that body's view model is already set aside, so the body is not
    /// handled twice. Destroyed keys compare equal to null through Unity's equality.
    /// </summary>
    private static readonly Dictionary<UnityEngine.Object, Held> Taken = new();
    /// <summary>
    /// Scratch list reused every tick, because Taken cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<UnityEngine.Object> Gone = new();

    /// <summary>
    /// The reflection lookup is tried once, even if it fails; after that Look only checks the
    /// cached members.
    /// </summary>
    private static bool _looked;
    private static FieldInfo _allBodies;
    private static PropertyInfo _controller;
    private static FieldInfo _viewModel;
    private static FieldInfo _viewState;
    /// <summary>
    /// Resolved lazily from the first view-state object seen, then reused for every later one.
    /// </summary>
    private static FieldInfo _managerViewModel;

    /// <summary>
    /// Creates the hidden object that runs the check every frame.
    /// </summary>
    public static void Enable()
    {
        if (_runner != null)
        {
            return;
        }

        // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
        // DontDestroyOnLoad keeps it across scene loads.
        _runner = new GameObject("BiasedFeatures.ModelReplacementHands")
        {
            hideFlags = HideFlags.HideAndDontSave
        };

        UnityEngine.Object.DontDestroyOnLoad(_runner);
        _runner.AddComponent<ModelReplacementHandsRunner>();
    }

    internal static void Tick()
    {
        // Without a recognised library layout nothing is done, not even GiveBack.
        if (!Look())
        {
            return;
        }

        var enabled = BiasedFeatures.Settings.UseVanillaFirstPersonHands.Value;

        if (!enabled)
        {
            // GiveBack empties Taken, so after the setting is turned off later ticks return here
            // without further work.
            if (Taken.Count > 0)
            {
                GiveBack();
            }

            return;
        }

        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        if (local == null || _allBodies.GetValue(null) is not IEnumerable all)
        {
            return;
        }

        try
        {
            foreach (var search in all)
            {
                var body = search as UnityEngine.Object;

                if (body == null)
                {
                    continue;
                }

                // Only the local player's body is changed; the bodies of other players are left as
                // they are.
                var controller = _controller.GetValue(search) as GameNetcodeStuff.PlayerControllerB;

                // Skipping bodies already taken keeps WasActive as the state from before the first
                // hide.
                if (controller == null || controller != local || Taken.ContainsKey(body))
                {
                    continue;
                }

                var viewModel = _viewModel.GetValue(search) as GameObject;

                if (viewModel == null)
                {
                    continue;
                }

                var manager = _viewState?.GetValue(search);

                // The field is searched for only once and then shared by every view-state object.
                if (manager != null && _managerViewModel == null)
                {
                    _managerViewModel = FindManagerField(manager.GetType());
                }

                // The entry is recorded before anything is cleared, so GiveBack can still restore
                // this body if a later step throws.
                Taken[body] = new Held
                {
                    ViewModel = viewModel,
                    WasActive = viewModel.activeSelf,
                    Manager = manager
                };

                // The skin's view model is set aside and hidden.
                _viewModel.SetValue(search, null);
                // The view-state object's copy of the view model is cleared too, so that it no
                // longer holds the skin's view model either.
                _managerViewModel?.SetValue(manager, null);
                viewModel.SetActive(false);

                BiasedFeatures.Logger.LogDebug("Model replacement: using the game's own first-person hands" +
                    $" instead of the skin's ('{viewModel.name}').");
            }
        }
        catch (Exception exception)
        {
            // An exception ends the loop for this tick only; the next tick tries again and skips
            // bodies already taken.
            BiasedFeatures.Logger.LogDebug("Model replacement: could not read the skin's arms: " + exception.Message);
        }

        // A body that is gone takes its set-aside view model with it.
        Gone.Clear();

        foreach (var pair in Taken)
        {
            if (pair.Key == null)
            {
                Gone.Add(pair.Key);
            }
        }

        foreach (var key in Gone)
        {
            if (Taken.TryGetValue(key, out var held) && held.ViewModel != null)
            {
                // The body is gone, so nothing can take the hidden view model back; it is
                // destroyed instead.
                UnityEngine.Object.Destroy(held.ViewModel);
            }

            Taken.Remove(key);
        }
    }

    /// <summary>
    /// Returns true when allBodies, controller and replacementViewModel were all found; viewState
    /// is optional.
    /// </summary>
    private static bool Look()
    {
        if (!_looked)
        {
            _looked = true;

            try
            {
                var type = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");

                if (type != null)
                {
                    _allBodies = type.GetField("allBodies", BindingFlags.Public | BindingFlags.Static);
                    _controller = type.GetProperty("controller", BindingFlags.Public | BindingFlags.Instance);
                    _viewModel = type.GetField("replacementViewModel", BindingFlags.Public | BindingFlags.Instance);
                    _viewState = type.GetField("viewState", BindingFlags.Public | BindingFlags.Instance);

                    BiasedFeatures.Logger.LogDebug("Model replacement: ModelReplacementAPI found" +
                        (_allBodies != null && _controller != null && _viewModel != null ? " (compatible)." : " (unrecognised layout, ignored)."));
                }
            }
            catch (Exception exception)
            {
                BiasedFeatures.Logger.LogDebug("Model replacement: lookup failed: " + exception.Message);
            }
        }

        return _allBodies != null && _controller != null && _viewModel != null;
    }

    /// <summary>
    /// Finds the view model field on the view state's type or one of its base types.
    /// </summary>
    private static FieldInfo FindManagerField(Type type)
    {
        // Fields are searched type by type with DeclaredOnly, so private fields declared on base
        // classes are found. The walk stops at MonoBehaviour.
        for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            var field = t.GetField("replacementViewModel",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

            if (field != null)
            {
                return field;
            }
        }

        return null;
    }

    private static void GiveBack()
    {
        // Only bodies still listed in allBodies get their view model back. Taken is cleared either
        // way, so the next enable starts afresh.
        if (_allBodies?.GetValue(null) is IEnumerable all)
        {
            foreach (var search in all)
            {
                var body = search as UnityEngine.Object;

                if (body == null || !Taken.TryGetValue(body, out var held) || held.ViewModel == null)
                {
                    continue;
                }

                _viewModel.SetValue(search, held.ViewModel);

                if (held.Manager != null)
                {
                    _managerViewModel?.SetValue(held.Manager, held.ViewModel);
                }

                // Restores activeSelf as it was before hiding, rather than forcing the view model
                // on.
                held.ViewModel.SetActive(held.WasActive);
            }
        }

        Taken.Clear();
    }

}

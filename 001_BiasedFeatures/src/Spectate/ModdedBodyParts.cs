using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.Spectate
{
    // Body parts that other mods give a player outside the game's own model.
    internal static class ModdedBodyParts
    {
        private static bool _looked;
        private static FieldInfo _allBodies;
        private static PropertyInfo _controller;
        private static FieldInfo _replacementModel;

        // The ModelReplacementAPI model worn by the player, or null without that mod or a skin.
        internal static GameObject ReplacementModelOf(PlayerControllerB player)
        {
            if (!_looked)
            {
                // Looked up by name once per session, as the other ModelReplacementAPI readers do.
                _looked = true;
                Type type = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
                if (type != null)
                {
                    _allBodies = type.GetField("allBodies", BindingFlags.Public | BindingFlags.Static);
                    _controller = type.GetProperty("controller", BindingFlags.Public | BindingFlags.Instance);
                    _replacementModel = type.GetField("replacementModel", BindingFlags.Public | BindingFlags.Instance);
                }
            }
            if (_allBodies == null || _controller == null || _replacementModel == null
                || !(_allBodies.GetValue(null) is IEnumerable all))
                return null;
            foreach (object entry in all)
            {
                // Destroyed bodies linger in the list until their controller is torn down.
                if (!(entry is UnityEngine.Object alive) || alive == null)
                    continue;
                if (_controller.GetValue(entry) is PlayerControllerB controller && controller == player)
                    return _replacementModel.GetValue(entry) as GameObject;
            }
            return null;
        }

        // Adds the cosmetics the player wears that are not parented under the player. No mod
        // reached in this version hangs any there, so nothing is added.
        internal static void AddLooseCosmetics(PlayerControllerB player, List<GameObject> into)
        {
        }
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BiasedFeatures.Optimizations
{
	/// <summary>
	/// Bounds how far point and spot lights draw their shadows; directional lights are left alone.
	///
	/// Values from the game stay where they are: the per-light distance is lowered at most to the cap and what was
	/// there before is remembered, so switching the optimizations off or changing the cap returns the game to
	/// itself.  Lights near the main entrance keep theirs (<see cref="MainEntrance"/>).
	/// </summary>
	internal static class ShadowDistance
	{
		private const float ScanSeconds = 20f;
		private static float _nextScan;
		/// <summary>
		/// The game's own distance for each light that was lowered; only these are put back by
		/// Restore.
		/// </summary>
		private static readonly Dictionary<HDAdditionalLightData, float> Changed = new Dictionary<HDAdditionalLightData, float>();
		/// <summary>
		/// Instance ids of lights already judged since the last Restore, so that a lowered value is
		/// never taken as the game's own.
		/// </summary>
		private static readonly HashSet<int> Seen = new HashSet<int>();
		/// <summary>
		/// -1 means nothing applied, so the first enabled Tick always restores and scans at once.
		/// </summary>
		private static float _appliedCap = -1f;
		private static float _appliedZone = -1f;

		public static void Tick(bool enabled, float cap, float zone)
		{
			// A cap of zero or less counts as off.
			if (!enabled || cap <= 0f)
			{
				if (Changed.Count > 0) Restore();
				_appliedCap = -1f;
				_appliedZone = -1f;
				return;
			}

			// A new cap or safe zone starts again from the game's own distances, never on top of lowered
			// values (which would only ever make them smaller).
			if (Math.Abs(cap - _appliedCap) > 0.01f || Math.Abs(zone - _appliedZone) > 0.01f)
			{
				Restore();
				_appliedCap = cap;
				_appliedZone = zone;
				_nextScan = 0;
			}

			// Lights that appear later are picked up at the next scan, up to 20 seconds later.
			if (Time.unscaledTime < _nextScan) return;
			_nextScan = Time.unscaledTime + ScanSeconds;

			// After this clear, lowered lights are judged again; they now sit at the cap, count as
			// already shorter, and keep their saved distance.
			if (Seen.Count > 5000) Seen.Clear();
			int lowered = 0, alreadyShorter = 0;
			Camera camera = Optimizations.PlayerCamera();
			List<(float Distance, string Text)> near = new List<(float Distance, string Text)>();
			foreach (Light light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
			{
				if (light == null || light.shadows == LightShadows.None || light.type == LightType.Directional) continue;
				if (!light.TryGetComponent(out HDAdditionalLightData data)) continue;
				bool protectedLight = MainEntrance.Near(light.transform.position, zone);
				// Shadow-casting lights more than 3 m from the camera are listed, nearest first.
				if (camera != null && (light.transform.position - camera.transform.position).sqrMagnitude > 9f)
				{
					float away = (light.transform.position - camera.transform.position).magnitude;
					// The logged distance is the game's own, not the lowered one.
					float gameDistance = Changed.TryGetValue(data, out float original) ? original : data.shadowFadeDistance;
					near.Add((away, $"{light.transform.parent?.name ?? "-"}/{light.name} {away:0.#} m away, game distance {gameDistance:0.#} m{(protectedLight ? ", spared" : "")}"));
				}
				// Lights near the main entrance get the game's distance back.
				if (protectedLight)
				{
					if (Changed.TryGetValue(data, out float original))
					{
						data.shadowFadeDistance = original;
						Changed.Remove(data);
					}
					// Spared lights are never added to Seen, so they are judged again on every
					// scan, for example once they are no longer near the entrance.
					continue;
				}
				if (!Seen.Add(light.GetInstanceID())) continue;
				float distance = data.shadowFadeDistance;
				// A distance equal to the cap is left alone.
				if (distance <= cap)
				{
					alreadyShorter++;
					continue;
				}
				Changed[data] = distance;
				data.shadowFadeDistance = cap;
				lowered++;
			}
			if (near.Count > 0)
			{
				near.Sort((a, b) => a.Distance.CompareTo(b.Distance));
				BiasedFeatures.Logger.LogInfo($"Optimizations: the three nearest lights that cast shadows: {string.Join("; ", near.GetRange(0, Math.Min(3, near.Count)).ConvertAll(n => n.Text))}");
			}
			if (lowered > 0 || alreadyShorter > 0)
				BiasedFeatures.Logger.LogInfo($"Optimizations: lights draw shadows up to {cap:0} m from the camera at most; {lowered} lights were lowered to that, {alreadyShorter} already had a shorter distance.");
		}

		private static void Restore()
		{
			foreach (KeyValuePair<HDAdditionalLightData, float> pair in Changed)
			{
				// Lights destroyed in the meantime are skipped.
				if (pair.Key != null) pair.Key.shadowFadeDistance = pair.Value;
			}
			Changed.Clear();
			// Clearing Seen lets every light be judged again from its restored distance.
			Seen.Clear();
		}
	}
}

/*
 * A hidden object that survives scene loads runs OptimizationsRunner, which calls Tick on every
 * LateUpdate. Tick does real work only every half second of unscaled time, and it stops for the
 * rest of the session after the first exception. Run needs the local player's camera to draw into
 * a render texture. It then hands the enabled flag, cap and safe zone to ShadowDistance.Tick, and
 * it forces the cap off while test 4 is running. If setup logging is on, it writes up to six
 * descriptions two minutes apart, covering the screen, render target, quality settings, HDRP
 * pipeline, cameras, lights and renderers. Experiment turns off HDRP frame settings on that camera
 * and keeps the previous values so that the next call can put them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BiasedFeatures.Optimizations
{
	/// <summary>
	/// Performance work and the numbers behind it: the shadow distance cap, render tests that switch single
	/// features off, and a description of what is being drawn written to the log.
	/// </summary>
	internal static class Optimizations
	{
		private static GameObject _runner;
		private const float CheckSeconds = 0.5f;
		/// <summary>
		/// Unscaled time before which Tick returns at once. Setting it to zero makes the next
		/// LateUpdate do the work.
		/// </summary>
		private static float _nextCheck;
		/// <summary>
		/// Set by the first exception in Run and never cleared.
		/// </summary>
		private static bool _failed;
		private const float DescribeEverySeconds = 120f;
		private const int MaxDescriptions = 6;
		/// <summary>
		/// Counts descriptions written. With six allowed 120 s apart, the last one comes 600 s
		/// after the first.
		/// </summary>
		private static int _described;
		private static int _experiment;
		/// <summary>
		/// True while test 4 runs. Run passes it to ShadowDistance as "disabled", which restores
		/// the game's distances.
		/// </summary>
		private static bool _distanceOff;
		/// <summary>
		/// The camera data a test has changed, or null. Together with the three arrays below and
		/// _experimentCustom, it holds everything the undo puts back.
		/// </summary>
		private static HDAdditionalCameraData _experimentData;
		private static bool _experimentCustom;

		/// <summary>Render tests: 0 none, 1 shadow maps off, 2 volumetrics off, 3 motion vectors off, 4 the shadow distance cap off.</summary>
		internal static void Experiment(int mode)
		{
			try
			{
				// Repeating the current mode returns here, so the saved originals are not
				// overwritten by values the test itself set.
				if (mode == _experiment) return;
				// The previous test is undone first: each field gets back its saved state and
				// override bit, and the camera its custom-settings flag.
				if (_experimentData != null)
				{
					for (int i = 0; i < _experimentFields.Length; i++)
					{
						_experimentData.renderingPathCustomFrameSettings.SetEnabled(_experimentFields[i], _experimentValues[i]);
						_experimentData.renderingPathCustomFrameSettingsOverrideMask.mask[(uint) _experimentFields[i]] = _experimentOverrides[i];
					}

					_experimentData.customRenderingSettings = _experimentCustom;
					_experimentData = null;
				}

				_experiment = mode;
				bool turnedOff = mode == 4;
				// Only a change in test 4 resets the timer, so the cap is applied or restored on
				// the next LateUpdate rather than up to half a second later.
				if (_distanceOff != turnedOff)
				{
					_distanceOff = turnedOff;
					_nextCheck = 0;
				}

				// Test 4 changes no frame settings. Mode 0, a missing camera, or a camera without
				// HDRP data ends after the undo above.
				if (mode >= 4) return;
				Camera camera = PlayerCamera();
				if (mode == 0 || camera == null || !camera.TryGetComponent(out HDAdditionalCameraData additional)) return;
				_experimentData = additional;
				// Mode 1 targets shadow maps and 2 volumetrics. Any other value below 4, negatives
				// included, falls to the two motion-vector fields.
				FrameSettingsField[] fields = mode switch
				{
					1 => new[] { FrameSettingsField.ShadowMaps },
					2 => new[] { FrameSettingsField.Volumetrics },
					_ => new[] { FrameSettingsField.MotionVectors, FrameSettingsField.ObjectMotionVectors },
				};
				_experimentFields = fields;
				_experimentValues = new bool[fields.Length];
				_experimentOverrides = new bool[fields.Length];
				// The camera's own flag is saved before it is forced on, so that its custom frame
				// settings and override mask are used.
				_experimentCustom = additional.customRenderingSettings;
				additional.customRenderingSettings = true;
				for (int i = 0; i < fields.Length; i++)
				{
					// Both the enabled state and the override bit are read before either is
					// changed, so the undo can restore exactly what was there.
					_experimentValues[i] = additional.renderingPathCustomFrameSettings.IsEnabled(fields[i]);
					_experimentOverrides[i] = additional.renderingPathCustomFrameSettingsOverrideMask.mask[(uint) fields[i]];
					additional.renderingPathCustomFrameSettingsOverrideMask.mask[(uint) fields[i]] = true;
					additional.renderingPathCustomFrameSettings.SetEnabled(fields[i], false);
				}
			}
			catch (Exception error)
			{
				// A failure is only logged. By now _experiment may already hold the new mode.
				BiasedFeatures.Logger.LogInfo($"Optimizations: test {mode} could not be run ({error.Message}).");
			}
		}
		private static FrameSettingsField[] _experimentFields = Array.Empty<FrameSettingsField>();
		private static bool[] _experimentValues = Array.Empty<bool>();
		private static bool[] _experimentOverrides = Array.Empty<bool>();

		/// <summary>Switches the optimizations on.  They run from a script of their own on an object that survives scene loads.</summary>
		public static void Enable()
		{
			// A second call does nothing while the runner object exists.
			if (_runner != null) return;

			_runner = new GameObject("BiasedFeatures.Optimizations")
			{
				hideFlags = HideFlags.HideAndDontSave
			};
			// HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
			// DontDestroyOnLoad keeps it alive across loads.
			UnityEngine.Object.DontDestroyOnLoad(_runner);
			_runner.AddComponent<OptimizationsRunner>();
		}

		internal static void Tick()
		{
			// Unscaled time keeps the half-second rhythm running even when the time scale is zero.
			if (_failed || Time.unscaledTime < _nextCheck) return;
			_nextCheck = Time.unscaledTime + CheckSeconds;

			try
			{
				Run();
			}
			catch (Exception error)
			{
				// After this no further Run happens, so any shadow distances already lowered stay
				// lowered.
				_failed = true;
				BiasedFeatures.Logger.LogWarning($"Optimizations stopped after an error: {error}");
			}
		}

		/// <summary>The local player's gameplay camera, or null while there is no local player.</summary>
		internal static Camera PlayerCamera()
		{
			GameNetworkManager manager = GameNetworkManager.Instance;
			if (manager == null) return null;
			PlayerControllerB player = manager.localPlayerController;
			return player != null ? player.gameplayCamera : null;
		}

		private static void Run()
		{
			BiasedConfig config = BiasedFeatures.Settings;
			if (config == null) return;

			Camera camera = PlayerCamera();
			RenderTexture texture = camera != null ? camera.targetTexture : null;
			// With no local player, or a camera drawing straight to the screen, nothing at all
			// happens, not even the shadow cap.
			if (camera == null || texture == null) return;
			ShadowDistance.Tick(config.OptimizationsEnabled.Value && !_distanceOff, config.ShadowDistance.Value, config.EntranceSafeZone.Value);

			if (!config.OptimizationsLogSetup.Value) return;
			// Descriptions are spaced by their own timer, independent of the half-second check.
			if (_described >= MaxDescriptions || Time.unscaledTime < _nextDescribe) return;
			_nextDescribe = Time.unscaledTime + DescribeEverySeconds;
			_described++;
			Describe(camera, texture);
		}
		private static float _nextDescribe;

		/// <summary>Writes what is being drawn and how, so that the numbers in a log can be matched to the cause.</summary>
		private static void Describe(Camera camera, RenderTexture texture)
		{
			ManualLogSource log = BiasedFeatures.Logger;
			try
			{
				log.LogInfo(
					$"Optimizations setup: {Screen.width}x{Screen.height} {(Screen.fullScreen ? "fullscreen" : "windowed")}, " +
					$"camera '{camera.name}' draws to '{texture.name}' {texture.width}x{texture.height} " +
					$"({texture.format}, depth {texture.depth}, msaa {texture.antiAliasing}, filter {texture.filterMode}), " +
					$"fov {camera.fieldOfView:0.#}, far {camera.farClipPlane:0}, " +
					$"cameras enabled {Camera.allCameras.Length}, shadows {QualitySettings.shadows} up to {QualitySettings.shadowDistance:0} m, " +
					$"lod bias {QualitySettings.lodBias:0.##}, textures {(QualitySettings.globalTextureMipmapLimit == 0 ? "full" : "reduced " + QualitySettings.globalTextureMipmapLimit)}, " +
					$"anisotropic {QualitySettings.anisotropicFiltering}.");

				HDRenderPipelineAsset pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
				if (pipeline != null)
				{
					RenderPipelineSettings settings = pipeline.currentPlatformRenderPipelineSettings;
					log.LogInfo(
						$"Optimizations setup: HDRP dynamic resolution {settings.dynamicResolutionSettings.enabled}, msaa {settings.msaaSampleCount}, " +
						$"lit shader mode {settings.supportedLitShaderMode}, ssr {settings.supportSSR}, ssao {settings.supportSSAO}, volumetrics {settings.supportVolumetrics}, " +
						$"decals {settings.supportDecals}, transparent depth prepass {settings.supportTransparentDepthPrepass}, motion vectors {settings.supportMotionVectors}.");
				}

				// Every enabled camera draws the scene, so one that nobody watches is work spent for nothing.
				log.LogInfo($"Optimizations setup: cameras drawing: {string.Join("; ", Camera.allCameras.Select(c => $"{c.name} (depth {c.depth:0.#}, {(c.targetTexture != null ? $"{c.targetTexture.width}x{c.targetTexture.height}" : "to the screen")}, far {c.farClipPlane:0}, sees {CountLayers(c.cullingMask)} layers)"))}.");

				DescribeLights(log);
				DescribeRenderers(log, camera);
			}
			catch (Exception error)
			{
				log.LogInfo($"Optimizations setup: could not describe everything ({error.Message}).");
			}
		}

		/// <summary>
		/// Counts the set bits of the mask. For example, 0b1011 gives 3, and -1 (every layer) gives
		/// 32.
		/// </summary>
		private static int CountLayers(int mask)
		{
			int count = 0;
			for (int layer = 0; layer < 32; layer++)
			{
				if ((mask & (1 << layer)) != 0) count++;
			}
			return count;
		}

		private static void DescribeLights(ManualLogSource log)
		{
			Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
			SortedDictionary<string, int> kinds = new SortedDictionary<string, int>();
			int on = 0;
			foreach (Light light in lights)
			{
				// Only lights that are enabled on an active object count as on. Each is grouped by
				// type, shadow setting and HDRP update mode.
				if (light == null || !light.enabled || !light.gameObject.activeInHierarchy) continue;
				on++;
				string mode = "no HDRP data";
				if (light.TryGetComponent(out HDAdditionalLightData additional)) mode = additional.shadowUpdateMode.ToString();
				string kind = $"{light.type}, shadows {light.shadows}, update {mode}";
				kinds[kind] = kinds.TryGetValue(kind, out int count) ? count + 1 : 1;
			}
			List<float> fadeDistances = new List<float>();
			foreach (Light light in lights)
			{
				// This second pass does not check activeInHierarchy. It collects the fade distance
				// of every enabled point or spot light that casts shadows.
				if (light == null || !light.enabled || light.shadows == LightShadows.None || light.type == LightType.Directional) continue;
				if (light.TryGetComponent(out HDAdditionalLightData data)) fadeDistances.Add(data.shadowFadeDistance);
			}
			fadeDistances.Sort();
			// Once the list is sorted, Count / 2 picks the middle entry. Five distances give index
			// 2; four give index 2, the upper of the two middle ones.
			if (fadeDistances.Count > 0)
				log.LogInfo($"Optimizations setup: {fadeDistances.Count} point and spot lights cast shadows, out to a distance of {fadeDistances[0]:0.#} m at the shortest, {fadeDistances[fadeDistances.Count / 2]:0.#} m typically and {fadeDistances[^1]:0.#} m at the longest.");
			StringBuilder breakdown = new StringBuilder();
			// Each group is prefixed with "; ", so the breakdown follows the totals directly.
			// Largest groups come first.
			foreach (KeyValuePair<string, int> pair in kinds.OrderByDescending(p => p.Value))
				breakdown.Append("; ").Append(pair.Value).Append(" x ").Append(pair.Key);
			log.LogInfo($"Optimizations setup: {on} lights switched on of {lights.Length}{breakdown}.");
		}

		private static void DescribeRenderers(ManualLogSource log, Camera camera)
		{
			Renderer[] renderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
			// Batching (SRP / GPU instancing) only helps when many renderers share one material and one shader:
			// one batch can then be drawn with a single call.  Every distinct material in the scene is one group
			// of draw calls.
			Dictionary<string, int> shaders = new Dictionary<string, int>();
			Dictionary<string, int> materials = new Dictionary<string, int>();
			Dictionary<string, Renderer> sample = new Dictionary<string, Renderer>();
			int active = 0, casting = 0, skinned = 0, multiple = 0, particles = 0, lodSet = 0;
			foreach (Renderer renderer in renderers)
			{
				// Disabled renderers, and those on inactive objects, are left out of every count
				// below.
				if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
				active++;
				if (renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) casting++;
				if (renderer is SkinnedMeshRenderer) skinned++;
				else if (renderer is ParticleSystemRenderer) particles++;
				Material[] mats = renderer.sharedMaterials;
				if (mats.Length > 1) multiple++;
				// Counting is per material slot, so one renderer with three materials adds three
				// to the shader and material tallies.
				foreach (Material material in mats)
				{
					if (material == null || material.shader == null) continue;
					string shader = material.shader.name;
					shaders[shader] = shaders.TryGetValue(shader, out int count) ? count + 1 : 1;
					string materialName = material.name;
					materials[materialName] = materials.TryGetValue(materialName, out int count2) ? count2 + 1 : 1;
					// The first renderer found for each material name is kept as the example shown
					// in the detailed lines.
					if (!sample.ContainsKey(materialName)) sample[materialName] = renderer;
				}
			}
			foreach (LODGroup _ in UnityEngine.Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None))
				lodSet++;

			log.LogInfo($"Optimizations setup: {active} renderers on of {renderers.Length}, {casting} casting shadows, {skinned} skinned, {particles} particle, {multiple} with several materials, {lodSet} LOD groups; " +
				$"batching: {Top(shaders, 8)}; most used materials: {Top(materials, 12)}.");
			// Only the six most used materials get a detailed line.
			foreach (KeyValuePair<string, int> item in materials.OrderByDescending(p => p.Value).Take(6))
			{
				Renderer renderer = sample[item.Key];
				int layer = renderer.gameObject.layer;
				// The material is "seen" when the bit for its renderer's layer is set in the
				// player camera's culling mask.
				bool seen = (camera.cullingMask & (1 << layer)) != 0;
				StringBuilder path = new StringBuilder(renderer.name);
				// Parents are prepended until the text reaches 90 characters. The last name added
				// can push the path past 90, and higher ancestors are dropped.
				for (Transform up = renderer.transform.parent; up != null && path.Length < 90; up = up.parent)
				{
					path.Insert(0, up.name + "/");
				}
				log.LogInfo($"Optimizations setup: '{item.Key}' x{item.Value}: layer {LayerMask.LayerToName(layer)}, {(seen ? "seen" : "not seen")} by the camera, shadows {renderer.shadowCastingMode}, for example {path}.");
			}
		}

		/// <summary>
		/// Highest counts come first, with at most count entries, each written as "name xN".
		/// </summary>
		private static string Top(Dictionary<string, int> counts, int count) =>
			string.Join(", ", counts.OrderByDescending(p => p.Value).Take(count).Select(p => $"{p.Key} x{p.Value}"));
	}

	/// <summary>Ticks the optimizations.</summary>
	internal sealed class OptimizationsRunner : MonoBehaviour
	{
		/// <summary>
		/// LateUpdate runs after every Update of the frame.
		/// </summary>
		private void LateUpdate()
		{
			Optimizations.Tick();
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.Optimizations
{
	/// <summary>
	/// Times every Update, LateUpdate and FixedUpdate of the MonoBehaviours in the game's and the mods' assemblies
	/// (engine and library assemblies are skipped) with a prefix and a postfix, so that the scripts that spend the
	/// frame can be reported by their worst call and by their total.
	/// </summary>
	internal static class UpdateProfiler
	{
		private static bool _started;
		private static int _patched;
		private static readonly string[] SkippedAssemblies =
		{
			"UnityEngine", "Unity.", "System", "mscorlib", "Mono.", "netstandard", "0Harmony",
			"BepInEx", "MonoMod", "Newtonsoft", "Dissonance", "Steamworks", "Facepunch",
		};
		private static double _tick;
		private static readonly Dictionary<MethodBase, Stat> Stats = new Dictionary<MethodBase, Stat>();

		public static void Start()
		{
			if (_started) return;
			_started = true;
			// Milliseconds per Stopwatch tick: at a frequency of 10,000,000 that is 0.0001 ms.
			_tick = 1000.0 / Stopwatch.Frequency;
			try
			{
				Harmony harmony = new Harmony("galvaNo.BiasedFeatures.updateprofiler");
				HarmonyMethod before = new HarmonyMethod(typeof(UpdateProfiler).GetMethod(nameof(Before), BindingFlags.NonPublic | BindingFlags.Static));
				HarmonyMethod after = new HarmonyMethod(typeof(UpdateProfiler).GetMethod(nameof(After), BindingFlags.NonPublic | BindingFlags.Static));
				Stopwatch watch = Stopwatch.StartNew();
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					string name = assembly.GetName().Name ?? "";
					// Ordinal prefix match: "System" also skips "System.Core", and "Unity." every
					// assembly named Unity. with a dot.
					if (SkippedAssemblies.Any(skipped => name.StartsWith(skipped, StringComparison.Ordinal))) continue;
					foreach (Type type in TypesOf(assembly))
					{
						// Abstract types and open generic types are skipped.
						if (type.IsAbstract || type.ContainsGenericParameters || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
						foreach (string methodName in new[] { "Update", "LateUpdate", "FixedUpdate" })
						{
							try
							{
								// DeclaredOnly with no parameters: an inherited Update is patched
								// once, on the type that declares it, not again for each subclass.
								MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
								// Methods without an IL body are skipped.
								if (method == null || method.IsAbstract || method.GetMethodBody() == null) continue;
								// A method that fails to patch is left out without stopping the
								// others; only successful patches get a Stat and are counted.
								harmony.Patch(method, prefix: before, postfix: after);
								Stats[method] = new Stat { Name = $"[{name}] {type.Name}.{methodName}" };
								_patched++;
							}
							catch (Exception)
							{
							}
						}
					}
				}
				BiasedFeatures.Logger.LogInfo($"Optimizations: timing {_patched} Update, LateUpdate and FixedUpdate methods of the game and mods (patching took {watch.ElapsedMilliseconds} ms).");
			}
			catch (Exception error)
			{
				BiasedFeatures.Logger.LogInfo($"Optimizations: the scripts could not be timed ({error.Message}).");
			}
		}

		private static IEnumerable<Type> TypesOf(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException error)
			{
				return error.Types.Where(type => type != null)!;
			}
			catch (Exception)
			{
				return Array.Empty<Type>();
			}
		}

		/// <summary>
		/// Harmony hands this out value to the postfix as its __state argument.
		/// </summary>
		private static void Before(out long __state)
		{
			__state = Stopwatch.GetTimestamp();
		}

		private static void After(MethodBase __originalMethod, long __state)
		{
			double spent = (Stopwatch.GetTimestamp() - __state) * _tick;
			// Calls of a method without a Stat are not counted.
			if (!Stats.TryGetValue(__originalMethod, out Stat stat)) return;
			stat.Calls++;
			stat.Total += spent;
			if (spent > stat.Worst) stat.Worst = spent;
		}

		/// <summary>The eight methods with the worst single call and, in <paramref name="byTotal"/>, the eight that spent the most in all since the last report; the counts start again afterwards.  Null while nothing is timed.</summary>
		public static string Report(out string byTotal)
		{
			byTotal = "";
			// In that case byTotal stays empty.
			if (_patched == 0) return null;
			// Only methods called since the last report are ranked.
			List<Stat> used = Stats.Values.Where(s => s.Calls > 0).ToList();
			string byWorst = string.Join("; ", used.OrderByDescending(s => s.Worst).Take(8).Select(s => $"{s.Name} worst {s.Worst:0.0} ms ({s.Calls} calls)"));
			byTotal = string.Join("; ", used.OrderByDescending(s => s.Total).Take(8).Select(s => $"{s.Name} {s.Total:0} ms in all ({s.Calls} calls, worst {s.Worst:0.0})"));
			foreach (Stat stat in Stats.Values)
			{
				stat.Calls = 0;
				stat.Total = 0;
				// Worst starts again at zero, so the first call after a report sets it.
				stat.Worst = 0;
			}
			return byWorst;
		}

		/// <summary>
		/// A class, so After changes the entry in the dictionary directly without writing it back.
		/// </summary>
		private sealed class Stat
		{
			public int Calls;
			public double Total;
			public double Worst;
			public string Name = "";
		}
	}
}

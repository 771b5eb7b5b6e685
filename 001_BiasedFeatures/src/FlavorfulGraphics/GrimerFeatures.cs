/*
 * Sets the per-quality budgets for decoration work and provides a small shared random source.
 * QualityPlan.For maps a quality level to fixed counts and distances, and Scaled can raise the
 * per-tile counts; FlavorRandom supplies floats for placement.
 */
using System;

namespace BiasedFeatures.FlavorfulGraphics
{
	/// <summary>
	/// Everything one quality level turns on, including how far decorations are allowed to run.
	/// Lower levels keep the look and simply skip the small details.
	/// </summary>
	internal readonly struct QualityPlan
	{
		public readonly bool SurfaceSheen;
		public readonly int MaterialVariants;
		public readonly int DecalsPerTile;
		public readonly int MaxDecals;
		public readonly float DecalDistance;
		public readonly int FilletsPerTile;
		public readonly int JointsPerTile;
		public readonly int ClutterPerJoint;
		public readonly int DripsPerTile;
		public readonly int MoldPerTile;
		public readonly int CracksPerTile;
		public readonly int DamagePerTile;

		public QualityPlan(bool surfaceSheen, int materialVariants, int decalsPerTile, int maxDecals,
			float decalDistance, int filletsPerTile, int jointsPerTile, int clutterPerJoint, int dripsPerTile,
			int moldPerTile, int cracksPerTile, int damagePerTile)
		{
			SurfaceSheen = surfaceSheen;
			MaterialVariants = materialVariants;
			DecalsPerTile = decalsPerTile;
			MaxDecals = maxDecals;
			DecalDistance = decalDistance;
			FilletsPerTile = filletsPerTile;
			JointsPerTile = jointsPerTile;
			ClutterPerJoint = clutterPerJoint;
			DripsPerTile = dripsPerTile;
			MoldPerTile = moldPerTile;
			CracksPerTile = cracksPerTile;
			DamagePerTile = damagePerTile;
		}

		/// <summary>
		/// Only factors above 1.01 change anything; smaller factors return the plan unchanged.
		/// Per-tile counts are multiplied and rounded, while sheen, variants, MaxDecals,
		/// DecalDistance and ClutterPerJoint stay fixed; for example, High scaled by 1.5 gives 24
		/// decals and 36 joints per tile.
		/// </summary>
		public QualityPlan Scaled(float factor)
		{
			return factor > 1.01f
				? new QualityPlan(SurfaceSheen, MaterialVariants, UnityEngine.Mathf.RoundToInt(DecalsPerTile * factor), MaxDecals,
					DecalDistance, UnityEngine.Mathf.RoundToInt(FilletsPerTile * factor),
					UnityEngine.Mathf.RoundToInt(JointsPerTile * factor), ClutterPerJoint,
					UnityEngine.Mathf.RoundToInt(DripsPerTile * factor), UnityEngine.Mathf.RoundToInt(MoldPerTile * factor),
					UnityEngine.Mathf.RoundToInt(CracksPerTile * factor),
					UnityEngine.Mathf.RoundToInt(DamagePerTile * factor))
				: this;
		}

		public static QualityPlan For(FlavorQuality quality)
		{
			// Any level other than Low and High, including values outside the enum, gets the
			// middle plan.
			return quality switch
			{
				FlavorQuality.Low => new QualityPlan(false, 3, 6, 3500, 22f, 4, 6, 10, 3, 14, 12, 2),
				FlavorQuality.High => new QualityPlan(true, 6, 16, 17000, 36f, 16, 24, 44, 18, 100, 70, 14),
				_ => new QualityPlan(true, 4, 11, 10000, 28f, 10, 14, 26, 10, 60, 40, 8),
			};
		}
	}

	/// <summary>
	/// Small random helpers.
	/// </summary>
	internal static class FlavorRandom
	{
		/// <summary>
		/// One generator is shared by all callers of this class.
		/// </summary>
		private static readonly System.Random Source = new System.Random();

		public static float Value => (float)Source.NextDouble();

		/// <summary>
		/// A linear mapping of Value, so results lie in [min, max) when min &lt; max; for example,
		/// Range(2, 6) with Value 0.25 gives 3.
		/// </summary>
		public static float Range(float min, float max)
		{
			return min + ((max - min) * Value);
		}
	}
}

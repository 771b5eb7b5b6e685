/*
 * Spreads dungeon decoration work across frames. Tick runs once per frame: when inactive it tears
 * state down once; otherwise it pumps and culls the grime helper, re-evaluates room visibility
 * twice a second, and feeds tiles and enemies to the material and grime helpers in small slices.
 * Periodic sweeps find tiles and queue them by distance from the viewer. Tiles are processed one
 * at a time with a gap, only while the grime helper is idle, and are unloaded again when far away.
 * Outside the dungeon, a prewarm pass applies surface materials tile by tile ahead of time.
 * Changes to quality, diagnostics or the feature mask trigger either a full reset or a gradual
 * redo of decorated rooms.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BiasedFeatures.FlavorfulGraphics
{
	internal sealed class FlavorSurfaces
	{
		/// <summary>
		/// Period of the tile sweep, measured in game time (Time.time), so sweeps stop while the
		/// time scale is zero.
		/// </summary>
		private const float TileSweepSeconds = 2f;
		private const float EnemySweepSeconds = 4f;
		/// <summary>
		/// Unscaled seconds before the cached tile array is fetched again with FindObjectsByType;
		/// an empty cache or a destroyed entry forces an earlier fetch.
		/// </summary>
		private const float TileFindSeconds = 12f;
		private const int TilesPerFrame = 1;
		private const float MaxTileBudgetSeconds = 0.0020f; // frame rates above 80 fps
		private const float MidTileBudgetSeconds = 0.0012f; // medium frame rates
		private const float MinTileBudgetSeconds = 0.0007f; // low frame rates
		/// <summary>
		/// Minimum unscaled gap between two tile dequeues, so at most about ten tiles start per
		/// second even when the grime helper is idle.
		/// </summary>
		private const float TileGapSeconds = 0.10f;
		private const int EnemiesPerFrame = 3;
		/// <summary>
		/// Tiles are queued only within 60 units and unloaded only beyond 160, so a decorated tile
		/// between the two keeps its state instead of flickering as the viewer moves; both are
		/// compared against squared distances.
		/// </summary>
		private const float LoadDistance = 60f;
		private const float UnloadDistance = 160f;

		public string Place { get; private set; } = "outside";
		public int EnemyCount { get; private set; }

		readonly FlavorMaterials _materials = new();
		readonly FlavorGrime _grime = new();
		/// <summary>
		/// Holds every tile already handed to ProcessTile, including one parked in _surfaceTile;
		/// sweeps skip these, and removing one lets the next sweep queue it again.
		/// </summary>
		readonly HashSet<Tile> _doneTiles = new();
		/// <summary>
		/// Rebuilt from scratch by each SweepTiles call; the stored squared distance is used only
		/// for the sort there.
		/// </summary>
		readonly List<(Tile tile, float far)> _tileQueue = new();
		readonly HashSet<EnemyAI> _doneEnemies = new();
		readonly List<EnemyAI> _enemyQueue = new();
		/// <summary>
		/// _scratch receives the raw child renderers and _usable receives the filtered result from
		/// Collect; both are reused and stay valid only until the next tile or enemy is collected.
		/// </summary>
		readonly List<Renderer> _scratch = new();
		readonly List<Renderer> _usable = new();
		/// <summary>
		/// Bounds are computed once per tile and kept until Reset or until the tile is destroyed,
		/// so later renderer changes inside a tile do not move them.
		/// </summary>
		readonly Dictionary<Tile, Bounds> _tileBounds = new();
		readonly List<Tile> _staleBounds = new();
		Tile[] _allTiles = Array.Empty<Tile>();
		float _nextTileFind;
		float _nextTileSweep;
		float _nextEnemySweep;
		/// <summary>
		/// A tile whose surface pass reported no change; it takes priority over the queue in the
		/// next tile slot and is retried until ApplySurfaces returns true.
		/// </summary>
		Tile _surfaceTile;
		bool _wasInside;
		int _prewarmNext;
		bool _prewarmDone;
		float _nextPrewarm;
		float _nextVisibility;
		/// <summary>
		/// Visibility hysteresis: geometry shows within one doorway step or 32 units, and hides
		/// only beyond one step and beyond 36 units, so between 32 and 36 units a tile keeps its
		/// previous state; decals work the same way with 22 and 28 units.
		/// </summary>
		const int ShowDepth = 1;
		const int HideDepth = 1;
		const float ShowDistance = 32f;
		const float HideDistance = 36f;
		const int DecalShowDepth = 1;
		const int DecalHideDepth = 1;
		const float DecalShowDistance = 22f;
		const float DecalHideDistance = 28f;
		public (int geometry, int cullable) Counts() => _grime.Counts();
		/// <summary>
		/// Working state for the breadth-first walk in UpdateVisibility; only _hidden persists
		/// between calls, to remember which tiles were hidden last time.
		/// </summary>
		readonly Dictionary<Tile, int> _depth = new();
		readonly Queue<Tile> _frontier = new();
		readonly HashSet<Tile> _hidden = new();
		/// <summary>
		/// Decorated tiles still to be redone after a decoration feature change, sorted so the
		/// nearest is at the end.
		/// </summary>
		readonly List<Tile> _refresh = new();

		static float TileBudgetFor(float frameSeconds)
		{
			// Picks the decoration time slice from the last frame length: 10 ms gives 0.0020 s, 15
			// ms gives 0.0012 s and 20 ms gives 0.0007 s, so slower frames get less work.
			return frameSeconds < 1f / 80f ? MaxTileBudgetSeconds
				: frameSeconds < 0.0167f ? MidTileBudgetSeconds
				: MinTileBudgetSeconds;
		}

		float _nextTile;
		bool _hasState;
		FlavorQuality _quality;
		FlavorDiagnosticsMode _diagnostics;
		FlavorFeature _materialFeatures;
		FlavorFeature _decorationFeatures;

		/// <summary>
		/// True only when no tiles, refreshes or enemies are pending and the grime helper reports
		/// no work in progress.
		/// </summary>
		public bool Settled => _tileQueue.Count == 0 && _refresh.Count == 0 && _enemyQueue.Count == 0 && !_grime.Busy;

		public string Describe()
		{
			(int ready, int pending, int cells, int cullable, int enabled) = _grime.Stats();
			return $"rooms {_doneTiles.Count} decorated, {_tileQueue.Count} waiting; decal projectors {ready} ({pending} on, {cells} baked cells); geometry {cullable} ({enabled} on)";
		}

		public void Tick(bool active, bool inside, Transform viewer, in QualityPlan plan, FlavorQuality quality)
		{
			// When inactive, Reset(true) tears everything down once; later inactive calls return
			// at once because _hasState is already false.
			if (!active)
			{
				if (_hasState)
				{
					Reset(true);
					_hasState = false;
				}
				return;
			}

			// The mask is split in two: a change in the material half needs a full Reset, while a
			// change in the rest only redoes decorations room by room.
			var materialFeatures = FlavorFeatures.Mask & (FlavorFeature.Surfaces | FlavorFeature.Creatures
				| FlavorFeature.WallCrevices | FlavorFeature.SharpAngles | FlavorFeature.Doorways | FlavorFeature.MurkyWater);
			var decorationFeatures = FlavorFeatures.Mask & ~(FlavorFeature.Surfaces | FlavorFeature.Creatures
				| FlavorFeature.WallCrevices | FlavorFeature.SharpAngles | FlavorFeature.Doorways | FlavorFeature.MurkyWater);
			// The comparisons are skipped on the first active call, when the stored values are not
			// yet set; the current values are stored below for the next frame.
			if (_hasState && (quality != _quality || FlavorDiagnostics.Mode != _diagnostics || materialFeatures != _materialFeatures))
			{
				Reset(false);
			}
			else if (_hasState && decorationFeatures != _decorationFeatures)
			{
				BeginRefresh(viewer);
			}
			_diagnostics = FlavorDiagnostics.Mode;
			_materialFeatures = materialFeatures;
			_decorationFeatures = decorationFeatures;

			long started = FlavorDiagnostics.Begin();
			RefreshSome();
			FlavorDiagnostics.End(FlavorPhase.Refresh, started);
			_hasState = true;
			_quality = quality;
			started = FlavorDiagnostics.Begin();
			_grime.Pump();
			FlavorDiagnostics.End(FlavorPhase.Pump, started);
			started = FlavorDiagnostics.Begin();
			_materials.FinishWaiting();
			_materials.ShowOriginals(_grime.OriginalSurfaces);
			FlavorDiagnostics.End(FlavorPhase.Materials, started);
			started = FlavorDiagnostics.Begin();
			_grime.Cull(viewer, plan.DecalDistance);
			FlavorDiagnostics.End(FlavorPhase.Cull, started);

			float time = Time.time;
			// Visibility runs on unscaled time, so rooms keep updating while game time is paused.
			if (Time.unscaledTime >= _nextVisibility)
			{
				_nextVisibility = Time.unscaledTime + 0.5f;
				started = FlavorDiagnostics.Begin();
				UpdateVisibility(viewer);
				FlavorDiagnostics.End(FlavorPhase.Visibility, started);
			}

			// Entering the dungeon zeroes both timers, so the first frame inside fetches tiles and
			// sweeps at once.
			if (inside && !_wasInside)
			{
				_nextTileFind = 0f;
				_nextTileSweep = 0f;
			}
			_wasInside = inside;

			// Prewarm runs only outside, handling at most one tile per call, until every cached
			// tile has had its surfaces applied.
			if (!inside && !_prewarmDone)
			{
				PreWarm(in plan);
			}

			if (inside && time >= _nextTileSweep)
			{
				_nextTileSweep = time + TileSweepSeconds;
				started = FlavorDiagnostics.Begin();
				SweepTiles(viewer);
				FlavorDiagnostics.End(FlavorPhase.SweepTiles, started);
			}

			started = FlavorDiagnostics.Begin();
			_grime.WarmUp();
			FlavorDiagnostics.End(FlavorPhase.WarmUp, started);

			started = FlavorDiagnostics.Begin();
			_grime.Step(TileBudgetFor(Time.unscaledDeltaTime));
			FlavorDiagnostics.End(FlavorPhase.Decorate, started);

			// At most TilesPerFrame tiles start per frame, none while the grime helper is busy,
			// and none before the gap has passed; the gap is set before processing, so a slow tile
			// does not shorten it.
			for (int i = 0; i < TilesPerFrame && (_surfaceTile != null || _tileQueue.Count > 0)
				&& !_grime.Busy && Time.unscaledTime >= _nextTile; i++)
			{
				_nextTile = Time.unscaledTime + TileGapSeconds;
				Tile tile;
				if (_surfaceTile != null)
				{
					tile = _surfaceTile;
					_surfaceTile = null;
				}
				else
				{
					// Taking from the end returns the nearest queued tile, because SweepTiles
					// sorts farthest first.
					int last = _tileQueue.Count - 1;
					tile = _tileQueue[last].tile;
					_tileQueue.RemoveAt(last);
				}
				if (tile != null)
				{
					ProcessTile(tile, in plan);
				}
			}

			if (time >= _nextEnemySweep)
			{
				_nextEnemySweep = time + EnemySweepSeconds;
				started = FlavorDiagnostics.Begin();
				SweepEnemies();
				FlavorDiagnostics.End(FlavorPhase.Enemies, started);
			}

			// Up to three enemies are taken from the end of the queue each frame; a destroyed
			// entry still uses one of the three slots.
			for (int i = 0; i < EnemiesPerFrame && _enemyQueue.Count > 0; i++)
			{
				int last = _enemyQueue.Count - 1;
				EnemyAI enemy = _enemyQueue[last];
				_enemyQueue.RemoveAt(last);
				if (enemy != null)
				{
					started = FlavorDiagnostics.Begin();
					ProcessEnemy(enemy, in plan);
					FlavorDiagnostics.End(FlavorPhase.Enemies, started, enemy);
				}
			}
		}

		void BeginRefresh(Transform viewer)
		{
			_refresh.Clear();
			Vector3 origin = viewer != null ? viewer.position : Vector3.zero;
			foreach (Tile tile in _doneTiles)
			{
				if (tile != null)
				{
					_refresh.Add(tile);
				}
			}
			// Descending distance order puts the nearest tile last, which is where RefreshSome
			// takes from.
			_refresh.Sort((a, b) => TileBounds(b).SqrDistance(origin).CompareTo(TileBounds(a).SqrDistance(origin)));
		}

		void RefreshSome()
		{
			// Two tiles per frame are stripped of decorations and dropped from _doneTiles; zeroing
			// _nextTileSweep makes the next sweep queue them again for fresh decoration.
			for (int i = 0; i < 2 && _refresh.Count > 0; i++)
			{
				Tile tile = _refresh[_refresh.Count - 1];
				_refresh.RemoveAt(_refresh.Count - 1);
				if (tile == null)
				{
					continue;
				}
				_grime.Remove(tile);
				_doneTiles.Remove(tile);
				_nextTileSweep = 0f;
			}
		}

		public void Reset(bool everything)
		{
			_refresh.Clear();
			// The flag is passed only to the grime helper; the other collections, the cached tile
			// list, prewarm progress and the sweep timers are cleared either way.
			_grime.Clear(everything);
			_materials.RestoreAll();
			_doneTiles.Clear();
			_hidden.Clear(); _tileBounds.Clear();
			_tileQueue.Clear();
			_surfaceTile = null;
			_prewarmDone = false;
			_prewarmNext = 0;
			_allTiles = Array.Empty<Tile>();
			_nextTileFind = 0f;
			FlavorDoors.Forget();
			_doneEnemies.Clear();
			_enemyQueue.Clear();
			_nextTileSweep = 0f;
			_nextEnemySweep = 0f;
		}

		Bounds TileBounds(Tile tile)
		{
			if (_tileBounds.TryGetValue(tile, out Bounds cached))
			{
				return cached;
			}
			// A tile with no enabled, non-effect renderers gets zero-size bounds at its own
			// position, so distance checks still work for it.
			Bounds bounds = new Bounds(tile.transform.position, Vector3.zero);
			bool any = false;
			foreach (Renderer renderer in tile.GetComponentsInChildren<Renderer>(true))
			{
				if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
				{
					continue;
				}
				if (!any)
				{
					bounds = renderer.bounds;
					any = true;
				}
				else
				{
					bounds.Encapsulate(renderer.bounds);
				}
			}
			_tileBounds[tile] = bounds;
			return bounds;
		}

		void UpdateVisibility(Transform viewer)
		{
			// Destroyed tiles are dropped from _hidden first, even when the early return below
			// skips the rest.
			_hidden.RemoveWhere(tile => tile == null);
			if (viewer == null || _doneTiles.Count == 0 || _grime.GeometryOff)
			{
				return;
			}
			Vector3 position = viewer.position;
			// The walk starts from the decorated tile whose bounds are nearest the viewer by
			// squared distance, which is 0 when the viewer stands inside those bounds.
			Tile start = null;
			float near = float.MaxValue;
			foreach (Tile tile in _doneTiles)
			{
				if (tile == null)
				{
					continue;
				}
				float distance = TileBounds(tile).SqrDistance(position);
				if (distance < near)
				{
					near = distance;
					start = tile;
				}
			}
			if (start == null)
			{
				return;
			}
			_depth.Clear();
			_frontier.Clear();
			_depth[start] = 0;
			_frontier.Enqueue(start);
			while (_frontier.Count > 0)
			{
				Tile tile = _frontier.Dequeue();
				int distance = _depth[tile];
				// Tiles deeper than ShowDepth get a depth recorded but are not expanded, so with
				// ShowDepth 1 the walk reaches at most two doorway steps.
				if (distance > ShowDepth)
				{
					continue;
				}
				foreach (Doorway doorway in tile.UsedDoorways)
				{
					Tile next = doorway != null && doorway.ConnectedDoorway != null ? doorway.ConnectedDoorway.Tile : null;
					if (next == null || _depth.ContainsKey(next))
					{
						continue;
					}
					_depth[next] = distance + 1;
					_frontier.Enqueue(next);
				}
			}
			foreach (Tile tile in _doneTiles)
			{
				if (tile == null)
				{
					continue;
				}
				// Tiles the walk did not reach get depth 99, so only distance can reveal them.
				int depth = _depth.TryGetValue(tile, out int found) ? found : 99;
				float distance = TileBounds(tile).SqrDistance(position);
				// Example: a tile at depth 3 that is 34 units away (1156 squared) fails both
				// tests, since 1156 > 1024 and 1156 < 1296, so it keeps last time's state.
				bool reveal = (depth <= ShowDepth || distance <= ShowDistance * ShowDistance)
					? true
					: (depth > HideDepth && distance > HideDistance * HideDistance)
					? false
					: !_hidden.Contains(tile);
				if (reveal)
				{
					_hidden.Remove(tile);
				}
				else
				{
					_hidden.Add(tile);
				}
				_grime.SetGeometryVisible(tile, reveal);

				// The hide case is tested first; with the current thresholds the two cases cannot
				// both hold, so the order only matters if the constants change.
				bool hideDecals = (depth > DecalHideDepth && distance > DecalHideDistance * DecalHideDistance)
					? true
					: (depth <= DecalShowDepth || distance <= DecalShowDistance * DecalShowDistance)
					? false
					: _grime.DecalsHidden(tile);
				_grime.SetDecalsHidden(tile, hideDecals);
			}
		}

		void SweepTiles(Transform viewer)
		{
			// Destroyed tiles are dropped from the grime helper, from _doneTiles and from the
			// bounds cache before the queue is rebuilt.
			_grime.Prune();
			_doneTiles.RemoveWhere(tile => tile == null);
			_staleBounds.Clear();
			// Destroyed keys are gathered first and removed afterwards, because a dictionary
			// cannot be changed while its keys are being enumerated.
			foreach (Tile tile in _tileBounds.Keys)
			{
				if (tile == null)
				{
					_staleBounds.Add(tile);
				}
			}
			foreach (Tile tile in _staleBounds)
			{
				_tileBounds.Remove(tile);
			}
			_tileQueue.Clear();
			Tile[] tiles = _allTiles;
			// The tile list is fetched again on schedule, when it is empty, or as soon as any
			// cached tile has been destroyed.
			if (Time.unscaledTime >= _nextTileFind || tiles.Length == 0 || HasDestroyed(tiles))
			{
				_nextTileFind = Time.unscaledTime + TileFindSeconds;
				_allTiles = tiles = Object.FindObjectsByType<Tile>(FindObjectsSortMode.None);
			}
			_grime.Prepare(tiles);
			bool hasViewer = viewer != null;
			Vector3 origin = hasViewer ? viewer.position : Vector3.zero;
			foreach (Tile tile in tiles)
			{
				if (tile == null)
				{
					continue;
				}
				float far = TileBounds(tile).SqrDistance(origin);
				if (_doneTiles.Contains(tile))
				{
					// A decorated tile beyond UnloadDistance loses its decorations, and it is
					// queued again once the viewer comes within LoadDistance.
					if (hasViewer && far > UnloadDistance * UnloadDistance)
					{
						_grime.Remove(tile);
						_doneTiles.Remove(tile);
					}
					continue;
				}
				// Without a viewer, every undecorated tile is queued, with distances measured from
				// the world origin.
				if (!hasViewer || far <= LoadDistance * LoadDistance)
				{
					_tileQueue.Add((tile, far));
				}
			}
			// Sorted farthest first so the nearest tile sits at the end of the list and is
			// taken first by the per-frame dequeue in Tick.
			_tileQueue.Sort((a, b) => b.far.CompareTo(a.far));
		}

		void PreWarm(in QualityPlan plan)
		{
			if ((FlavorFeatures.Mask & (FlavorFeature.Surfaces | FlavorFeature.WallCrevices | FlavorFeature.SharpAngles)) == 0)
			{
				_prewarmDone = true;
				return;
			}
			if (Time.unscaledTime < _nextPrewarm)
			{
				return;
			}
			_nextPrewarm = Time.unscaledTime + 0.15f;
			// A call with no cached tiles only fetches them and resets the door data, then
			// returns, so surface work starts on a later call.
			if (_allTiles.Length == 0)
			{
				if (Time.unscaledTime < _nextTileFind)
				{
					return;
				}
				_nextTileFind = Time.unscaledTime + TileFindSeconds;
				_allTiles = Object.FindObjectsByType<Tile>(FindObjectsSortMode.None);
				_prewarmNext = 0;
				FlavorDoors.Forget();
				FlavorDoors.Refresh();
				return;
			}
			if (_prewarmNext >= _allTiles.Length)
			{
				_prewarmDone = true;
				return;
			}
			Tile tile = _allTiles[_prewarmNext];
			if (tile == null)
			{
				_prewarmNext++;
				return;
			}
			long started = FlavorDiagnostics.Begin();
			_scratch.Clear();
			tile.GetComponentsInChildren(true, _scratch);
			Collect(out Bounds tileBounds, out bool hasTile);
			// The index advances only when ApplySurfaces returns true, so the same tile is tried
			// again 0.15 s later.
			if (_materials.ApplySurfaces(_usable, hasTile ? tileBounds : default, plan.MaterialVariants, plan.SurfaceSheen, 1))
			{
				_prewarmNext++;
			}
			FlavorDiagnostics.End(FlavorPhase.TileSurfaces, started, tile);
		}

		static bool HasDestroyed(Tile[] tiles)
		{
			foreach (Tile tile in tiles)
			{
				if (tile == null)
				{
					return true;
				}
			}
			return false;
		}

		void SweepEnemies()
		{
			// Destroyed enemies are dropped so the set does not keep growing; EnemyCount reflects
			// the whole latest scan, including enemies already processed.
			_doneEnemies.RemoveWhere(enemy => enemy == null);
			_enemyQueue.Clear();
			EnemyAI[] enemies = Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None);
			EnemyCount = enemies.Length;
			foreach (EnemyAI enemy in enemies)
			{
				if (enemy != null && !_doneEnemies.Contains(enemy))
				{
					_enemyQueue.Add(enemy);
				}
			}
		}

		void ProcessTile(Tile tile, in QualityPlan plan)
		{
			// The tile is marked done before work begins, so a sweep does not queue it again while
			// it waits in _surfaceTile.
			_doneTiles.Add(tile);
			long started = FlavorDiagnostics.Begin();
			_scratch.Clear();
			tile.GetComponentsInChildren(true, _scratch);
			Collect(out Bounds tileBounds, out bool hasTile);
			FlavorDoors.Refresh();
			FlavorDiagnostics.End(FlavorPhase.TileCollect, started, tile);
			if ((FlavorFeatures.Mask & (FlavorFeature.Surfaces | FlavorFeature.WallCrevices | FlavorFeature.SharpAngles)) != 0)
			{
				started = FlavorDiagnostics.Begin();
				bool changed = _materials.ApplySurfaces(_usable, hasTile ? tileBounds : default, plan.MaterialVariants, plan.SurfaceSheen, 1);
				FlavorDiagnostics.End(FlavorPhase.TileSurfaces, started, tile);
				// When surfaces did not change, the tile is parked for a retry, and blockers,
				// water and grime are skipped until that retry succeeds.
				if (!changed)
				{
					_surfaceTile = tile;
					return;
				}
				started = FlavorDiagnostics.Begin();
				_materials.HideBlockers(tile, _usable, hasTile ? tileBounds : default);
				FlavorDiagnostics.End(FlavorPhase.TileBlockers, started, tile);
				started = FlavorDiagnostics.Begin();
				_materials.MurkWater(_usable);
				FlavorDiagnostics.End(FlavorPhase.TileWater, started, tile);
			}
			started = FlavorDiagnostics.Begin();
			// Grime needs real bounds, so a tile whose renderers are all disabled or filtered out
			// gets materials but no grime.
			if (hasTile && _grime.Available)
			{
				_grime.Decorate(tile, tileBounds, in plan, _materials);
			}
			FlavorDiagnostics.End(FlavorPhase.TileSetup, started, tile);
		}

		void ProcessEnemy(EnemyAI enemy, in QualityPlan plan)
		{
			_doneEnemies.Add(enemy);
			_scratch.Clear();
			enemy.GetComponentsInChildren(true, _scratch);
			// Only the usable renderer list matters for enemies; the bounds are discarded.
			Collect(out _, out _);
			if (FlavorFeatures.Has(FlavorFeature.Creatures))
			{
				_materials.ApplyCreature(_usable, plan.SurfaceSheen);
			}
		}

		void Collect(out Bounds bounds, out bool hasBounds)
		{
			_usable.Clear();
			bounds = default;
			hasBounds = false;
			foreach (Renderer renderer in _scratch)
			{
				// Particle, trail and line renderers are left out entirely; disabled renderers
				// still receive materials but do not widen the bounds.
				if (renderer == null
					|| renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
				{
					continue;
				}
				_usable.Add(renderer);
				if (!renderer.enabled)
				{
					continue;
				}
				if (!hasBounds)
				{
					bounds = renderer.bounds;
					hasBounds = true;
				}
				else
				{
					bounds.Encapsulate(renderer.bounds);
				}
			}
		}
	}
}

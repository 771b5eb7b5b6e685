using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace moveposters
{
    // A board in front of each poster that lists the players by state. Each
    // board shows who is still downloading the video, waiting, failed or has
    // video off.
    //
    // The board is its own quad, parented to the poster. It uses the poster's
    // mesh and a copy of the poster's material. That copy shows a private
    // texture that no other poster can change.
    internal static class PosterStandinOverlay
    {
        /// <summary>
        /// Boards exist only for indexes 0 to 3, and every method ignores other indexes.
        /// </summary>
        private const int PosterCount = 4;
        private const float FrontGap = 0.003f;
        /// <summary>
        /// Sizes handed to the canvas are in millimetres, and only their ratio shapes the texture.
        /// </summary>
        private const float ThousandthsPerMetre = 1000f;

        private static readonly Board[] _boards = new Board[PosterCount];
        private static readonly List<StandinEntry>[] _entries = new List<StandinEntry>[PosterCount];
        private static readonly bool[] _dirty = new bool[PosterCount];
        /// <summary>
        /// Texture slots tried on the copied material. Each slot it has receives the canvas
        /// texture.
        /// </summary>
        private static readonly string[] PictureProperties = { "_BaseColorMap", "_MainTex", "_EmissiveColorMap" };

        internal static void Set(int index, List<StandinEntry> entries)
        {
            if (index < 0 || index >= PosterCount)
            {
                return;
            }

            // An empty list reads the same as "no entry".
            _entries[index] = entries.Count == 0 ? null : entries;
            _dirty[index] = true;
        }

        internal static void Clear()
        {
            for (int i = 0; i < PosterCount; i++)
            {
                // Destroying the board also disposes its canvas texture and its copied material.
                Destroy(_boards[i]);
                _boards[i] = null;
                _entries[i] = null;
                _dirty[i] = false;
            }
        }

        // A blown board must not break the other three.
        internal static void Tick()
        {
            for (int i = 0; i < PosterCount; i++)
            {
                try
                {
                    // An exception leaves this board as it was, and Update runs for it again on
                    // the next Tick.
                    Update(i);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Update(int index)
        {
            List<StandinEntry> entries = _entries[index];
            Board board = _boards[index];

            // Hide the board in three cases: there are no entries, the poster
            // is missing, or the poster is stored.
            GameObject poster = entries != null ? PosterFeature.GetPoster(index) : null;
            if (entries == null || poster == null || PosterStorage.IsStoredPoster(poster))
            {
                if (board != null && board.Root != null && board.Root.activeSelf)
                {
                    // Hidden rather than destroyed, so the board comes back without a rebuild.
                    board.Root.SetActive(false);
                }

                return;
            }

            if (board == null || board.Root == null || board.Poster != poster)
            {
                // The board is gone or belongs to another poster object: build
                // a fresh one.
                Destroy(board);
                board = Create(poster);
                _boards[index] = board;
                // A new canvas has no list yet, so the entries must be drawn again.
                _dirty[index] = true;
                // A poster without a mesh or material stores no board, and building is tried again
                // on the next Tick.
                if (board == null)
                {
                    return;
                }
            }

            // Only when the picture could have changed; this runs every frame.
            if (_dirty[index])
            {
                _dirty[index] = false;
                var rows = new List<(string Name, StandinKind Kind, int Percent)>(entries.Count);
                foreach (StandinEntry entry in entries)
                {
                    // Names are looked up at redraw time, so a name change shows only after the
                    // next Set.
                    rows.Add((PosterStandinSync.PlayerName(entry.ClientId), entry.Kind, entry.Percent));
                }

                board.Canvas.SetEntries(rows);
            }

            // Shown after drawing, so the first visible frame already holds the list.
            if (!board.Root.activeSelf)
            {
                board.Root.SetActive(true);
            }
        }

        internal static bool IsActive(int index)
        {
            if (index < 0 || index >= PosterCount)
            {
                return false;
            }

            Board board = _boards[index];
            // Also false while the poster itself is inactive.
            return board != null && board.Root != null && board.Root.activeInHierarchy;
        }

        internal static bool TryGetTexture(GameObject poster, out Texture texture)
        {
            texture = null;
            for (int i = 0; i < PosterCount; i++)
            {
                Board board = _boards[i];
                // The first active board of this poster object wins.
                if (board != null && board.Root != null && board.Poster == poster
                    && board.Root.activeInHierarchy)
                {
                    texture = board.Canvas.Texture;
                    return true;
                }
            }

            return false;
        }

        private static Board Create(GameObject poster)
        {
            MeshFilter border = poster.GetComponent<MeshFilter>();
            MeshRenderer body = poster.GetComponent<MeshRenderer>();
            if (border == null || border.sharedMesh == null || body == null
                || body.sharedMaterial == null)
            {
                return null;
            }

            // The size in thousandths of a metre comes from the mesh bounds and
            // the poster's world scale. The board shares the poster's mesh.
            Bounds size = border.sharedMesh.bounds;
            // Mesh bounds are local, so world size is bounds times lossyScale. A 1 x 1.5 mesh at
            // scale 0.5 gives 500 x 750, which makes a 683 x 1024 texture.
            Vector3 scale = poster.transform.lossyScale;
            int boardWidth = Mathf.Max(1, Mathf.RoundToInt(
                Mathf.Abs(scale.x) * size.size.x * ThousandthsPerMetre));
            int boardHeight = Mathf.Max(1, Mathf.RoundToInt(
                Mathf.Abs(scale.y) * size.size.y * ThousandthsPerMetre));

            var go = new GameObject("MovePosters_Standin");
            // On the poster's layer, so it is rendered and culled like the poster.
            go.layer = poster.layer;
            // Passing false keeps the identity local transform, so the board lines up with the
            // poster.
            go.transform.SetParent(poster.transform, false);
            // Sits a small gap in front of the poster, on its front side. The
            // poster's own Z scale is divided out of that gap.
            float scaleZ = Mathf.Max(0.0001f, Mathf.Abs(scale.z));
            go.transform.localPosition = new Vector3(
                0f, 0f, -PosterBody.LocalBackSign(poster) * FrontGap / scaleZ);

            var filter = go.AddComponent<MeshFilter>();
            // The mesh is shared, not owned, so Destroy leaves it alone.
            filter.sharedMesh = border.sharedMesh;

            PosterProgressCanvas canvas = new PosterProgressCanvas(boardWidth, boardHeight);

            // The material is a copy of the poster's own, so the board is lit
            // like the poster. The picture goes into every texture slot the
            // material has.
            Material material = new Material(body.sharedMaterial);
            foreach (string property in PictureProperties)
            {
                if (material.HasProperty(property))
                {
                    material.SetTexture(property, canvas.Texture);
                }
            }

            Renderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // No shadows, so the board does not darken the poster just behind it.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            return new Board { Root = go, Poster = poster, Canvas = canvas, Material = material };
        }

        private static void Destroy(Board board)
        {
            if (board == null)
            {
                return;
            }

            if (board.Root != null)
            {
                UnityEngine.Object.Destroy(board.Root);
            }

            if (board.Material != null)
            {
                UnityEngine.Object.Destroy(board.Material);
            }

            board.Canvas?.Dispose();
        }

        private sealed class Board
        {
            public GameObject Root;
            public GameObject Poster;
            public PosterProgressCanvas Canvas;
            public Material Material;
        }
    }
}

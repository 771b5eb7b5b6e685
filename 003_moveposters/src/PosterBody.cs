using System.Collections.Generic;
using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// The poster's body: a back and edges behind the picture and a rail under it, all in the
    /// Poster Body colour, plus the thick ghost shown while a poster is carried in build mode.
    /// </summary>
    internal static class PosterBody
    {
        private const string BodyName = "MovePosters_Body";
        /// <summary>Thickness of the body in world units.</summary>
        private const float Depth = 0.03f;
        private static readonly Color DefaultColor = new Color(1f, 20f / 255f, 148f / 255f, 1f);

        private static readonly List<Material> Materials = new List<Material>();

        /// <summary>The configured body colour, or the default pink when the text is no colour.</summary>
        internal static Color CurrentColor()
        {
            string text = PosterConfig.PosterBodyColor != null ? PosterConfig.PosterBodyColor.Value : null;
            if (!string.IsNullOrWhiteSpace(text) && ColorUtility.TryParseHtmlString(text.Trim(), out Color color))
            {
                return color;
            }
            return DefaultColor;
        }

        /// <summary>Repaints every body, the progress pictures and (on their next draw) the control bar.</summary>
        internal static void ApplyColor()
        {
            Color color = CurrentColor();
            Materials.RemoveAll(m => m == null);
            foreach (Material material in Materials)
            {
                Paint(material, color);
            }
            PosterProgressCanvas.RefreshColors();
        }

        /// <summary>Gives the poster its body once; a later call rebuilds it to the poster's current mesh.</summary>
        internal static void Ensure(GameObject poster)
        {
            MeshFilter filter = poster != null ? poster.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null)
            {
                return;
            }

            Transform existing = poster.transform.Find(BodyName);
            GameObject body = existing != null ? existing.gameObject : null;
            if (body == null)
            {
                body = new GameObject(BodyName);
                body.layer = poster.layer;
                body.transform.SetParent(poster.transform, false);
                body.AddComponent<MeshFilter>();
                MeshRenderer renderer = body.AddComponent<MeshRenderer>();
                MeshRenderer source = poster.GetComponent<MeshRenderer>();
                Material material = source != null && source.sharedMaterial != null
                    ? new Material(source.sharedMaterial)
                    : new Material(Shader.Find("HDRP/Lit"));
                Paint(material, CurrentColor());
                renderer.sharedMaterial = material;
                Materials.Add(material);
            }

            Vector3 scale = poster.transform.lossyScale;
            float depth = Depth / Mathf.Max(0.0001f, Mathf.Abs(scale.z));
            float rail = RailHeightOf(poster) / Mathf.Max(0.0001f, Mathf.Abs(scale.y));
            MeshFilter bodyFilter = body.GetComponent<MeshFilter>();
            Mesh previous = bodyFilter.sharedMesh;
            bodyFilter.sharedMesh = BuildBox(filter.sharedMesh.bounds, LocalBackSign(poster), depth, rail);
            if (previous != null)
            {
                UnityEngine.Object.Destroy(previous);
            }
        }

        /// <summary>Rail height in world units for a poster of the given width.</summary>
        internal static float RailHeightFor(float width)
        {
            return Mathf.Clamp(width * 0.08f, 0.03f, 0.2f);
        }

        /// <summary>Rail height in world units for the poster's current width.</summary>
        internal static float RailHeightOf(GameObject poster)
        {
            return RailHeightFor(WorldSize(poster).x);
        }

        /// <summary>
        /// +1 when the back of the poster lies along its local +z, -1 along -z. A quad faces
        /// against its normals' z, so its back is where they point away from.
        /// </summary>
        internal static float LocalBackSign(GameObject poster)
        {
            MeshFilter filter = poster != null ? poster.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                return 1f;
            }
            float z = 0f;
            foreach (Vector3 normal in mesh.normals)
            {
                z += normal.z;
            }
            return z > 0f ? -1f : 1f;
        }

        /// <summary>The back's side along the poster's forward axis in the world, counting a mirrored scale.</summary>
        internal static float WorldBackSign(GameObject poster)
        {
            float sign = LocalBackSign(poster);
            return poster != null && poster.transform.lossyScale.z < 0f ? -sign : sign;
        }

        /// <summary>The direction the picture faces, in world space.</summary>
        internal static Vector3 FrontDirection(GameObject poster)
        {
            return -poster.transform.forward * WorldBackSign(poster);
        }

        /// <summary>
        /// The rail's front face under the picture in world space: a corner and its two edges
        /// (along the width, then up).
        /// </summary>
        internal static bool TryGetRailQuad(GameObject poster, out Vector3 origin, out Vector3 first, out Vector3 second)
        {
            origin = first = second = Vector3.zero;
            MeshFilter filter = poster != null ? poster.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null)
            {
                return false;
            }
            Bounds bounds = filter.sharedMesh.bounds;
            Transform t = poster.transform;
            float rail = RailHeightOf(poster) / Mathf.Max(0.0001f, Mathf.Abs(t.lossyScale.y));
            float front = bounds.center.z - LocalBackSign(poster) * bounds.extents.z;
            origin = t.TransformPoint(new Vector3(bounds.min.x, bounds.min.y - rail, front));
            first = t.TransformVector(new Vector3(bounds.size.x, 0f, 0f));
            second = t.TransformVector(new Vector3(0f, rail, 0f));
            return true;
        }

        /// <summary>A closed box around the poster's picture and rail, depth deep behind it.</summary>
        internal static Mesh BuildGhostMesh(GameObject poster, float depth, float railHeight)
        {
            MeshFilter filter = poster != null ? poster.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null)
            {
                return null;
            }
            Mesh mesh = BuildBox(filter.sharedMesh.bounds, LocalBackSign(poster), depth, railHeight);
            mesh.name = "MovePosters_Ghost";
            return mesh;
        }

        private static Vector2 WorldSize(GameObject poster)
        {
            MeshFilter filter = poster != null ? poster.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null)
            {
                return Vector2.zero;
            }
            Vector3 size = filter.sharedMesh.bounds.size;
            Vector3 scale = poster.transform.lossyScale;
            return new Vector2(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y));
        }

        /// <summary>Six faces from the picture's plane back by depth, reaching rail below the picture.</summary>
        private static Mesh BuildBox(Bounds bounds, float backSign, float depth, float rail)
        {
            float front = bounds.center.z - backSign * bounds.extents.z;
            Vector3 min = new Vector3(bounds.min.x, bounds.min.y - rail, Mathf.Min(front, front + backSign * depth));
            Vector3 max = new Vector3(bounds.max.x, bounds.max.y, Mathf.Max(front, front + backSign * depth));
            Vector3[] corners =
            {
                new Vector3(min.x, min.y, min.z), new Vector3(max.x, min.y, min.z),
                new Vector3(max.x, max.y, min.z), new Vector3(min.x, max.y, min.z),
                new Vector3(min.x, min.y, max.z), new Vector3(max.x, min.y, max.z),
                new Vector3(max.x, max.y, max.z), new Vector3(min.x, max.y, max.z),
            };
            int[][] faces =
            {
                new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 3, 7, 6, 2 }, new[] { 0, 4, 7, 3 }, new[] { 1, 2, 6, 5 },
            };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (int[] face in faces)
            {
                int start = vertices.Count;
                foreach (int corner in face)
                {
                    vertices.Add(corners[corner]);
                }
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = BodyName };
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Paint(Material material, Color color)
        {
            material.color = color;
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            // The copied poster material would otherwise still show the picture on the body.
            foreach (string property in new[] { "_BaseColorMap", "_MainTex", "_EmissiveColorMap" })
            {
                if (material.HasProperty(property))
                {
                    material.SetTexture(property, null);
                }
            }
        }
    }
}

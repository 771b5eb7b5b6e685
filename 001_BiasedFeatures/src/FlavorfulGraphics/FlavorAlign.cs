using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// Makes a panel's texture continue the UV mapping of the wall it sits on: the panel's mesh is cloned, every vertex gets
    /// the UV the wall triangle's affine mapping gives at its position, and vertices facing along the wall that lie close to
    /// its plane are moved onto it. The original meshes are kept so the change can be toggled or undone.
    /// </summary>
    internal sealed class FlavorAlign
    {
        /// <summary>
        /// Name prefix that marks meshes cloned here; IsAligned relies on it.
        /// </summary>
        private const string Prefix = "BiasedFeatures.Aligned ";

        /// <summary>
        /// Affine UV map: uv(p) = Uv + (GradientU·(p − Origin), GradientV·(p − Origin)), all in
        /// world space.
        /// </summary>
        public readonly struct WallFrame
        {
            public readonly Vector3 Origin;

            public readonly Vector2 Uv;

            public readonly Vector3 GradientU;

            public readonly Vector3 GradientV;

            public WallFrame(Vector3 origin, Vector2 uv, Vector3 gradientU, Vector3 gradientV)
            {
                Origin = origin;
                Uv = uv;
                GradientU = gradientU;
                GradientV = gradientV;
            }
        }

        public static bool IsAligned(Mesh mesh) => mesh != null && mesh.name.StartsWith(Prefix);

        /// <summary>
        /// The UV mapping of the wall triangle under the hit as an affine map in world space (origin, its UV and the U/V
        /// gradients) and the submesh that holds the triangle.
        /// </summary>
        public static bool Frame(RaycastHit hit, MeshRenderer renderer, out WallFrame frame, out int submesh)
        {
            frame = default;
            submesh = 0;
            // Only a non-batched renderer hit through a mesh collider whose mesh matches the renderer's own.
            if (renderer.isPartOfStaticBatch || hit.triangleIndex < 0
                || hit.collider is not MeshCollider collider || collider.sharedMesh == null
                || !renderer.TryGetComponent(out MeshFilter filter))
                return false;

            Mesh mesh = filter.sharedMesh;
            // Equal vertex counts are the only check that the collider's triangle index fits the
            // renderer's mesh.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount != collider.sharedMesh.vertexCount)
                return false;

            try
            {
                Vector2[] uv = mesh.uv;
                Vector3[] vertices = mesh.vertices;
                if (uv.Length != vertices.Length)
                    return false;

                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    UnityEngine.Rendering.SubMeshDescriptor descriptor = mesh.GetSubMesh(s);
                    // hit.triangleIndex counts triangles across all submeshes, so each submesh's
                    // range is its index start and count divided by three.
                    int first = descriptor.indexStart / 3;
                    int count = descriptor.indexCount / 3;
                    if (hit.triangleIndex < first || hit.triangleIndex >= first + count)
                        continue;

                    int[] indices = mesh.GetTriangles(s);
                    int k = (hit.triangleIndex - first) * 3;
                    int a = indices[k];
                    int b = indices[k + 1];
                    int c = indices[k + 2];
                    Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;
                    Vector3 origin = toWorld.MultiplyPoint3x4(vertices[a]);
                    Vector3 sb = toWorld.MultiplyPoint3x4(vertices[b]) - origin;
                    Vector3 sc = toWorld.MultiplyPoint3x4(vertices[c]) - origin;
                    float sbSb = Vector3.Dot(sb, sb), scSc = Vector3.Dot(sc, sc), sbSc = Vector3.Dot(sb, sc);
                    // Gram determinant, equal to |sb × sc|²; near zero means a degenerate triangle
                    // with no defined gradient.
                    float determinant = sbSb * scSc - sbSc * sbSc;
                    if (determinant < 1e-10f)
                        return false;

                    float du1 = uv[b].x - uv[a].x;
                    float du2 = uv[c].x - uv[a].x;
                    float dv1 = uv[b].y - uv[a].y;
                    float dv2 = uv[c].y - uv[a].y;
                    // Gradient in the triangle's plane with gradientU·sb = du1 and gradientU·sc =
                    // du2. Example: sb = (1,0,0), sc = (0,1,0), du1 = 0.5, du2 = 0 gives
                    // (0.5,0,0).
                    Vector3 gradientU = ((du1 * scSc - du2 * sbSc) * sb + (du2 * sbSb - du1 * sbSc) * sc) / determinant;
                    Vector3 gradientV = ((dv1 * scSc - dv2 * sbSc) * sb + (dv2 * sbSb - dv1 * sbSc) * sc) / determinant;
                    frame = new WallFrame(origin, uv[a], gradientU, gradientV);
                    submesh = s;
                    return true;
                }
            }
            catch (System.Exception)
            {
                // malformed data: the texture just doesn't move into place
            }

            return false;
        }

        public void Continue(Renderer renderer, in WallFrame frame, Vector3 planeNormal, Vector3 planePoint)
        {
            if (renderer is not MeshRenderer || renderer.isPartOfStaticBatch || !renderer.TryGetComponent(out MeshFilter filter))
                return;

            // Re-aligning a panel starts from its original mesh, so changes never stack on an
            // earlier clone.
            Mesh previous = _meshes.TryGetValue(filter, out (Mesh original, Mesh clone) ours) ? ours.clone : null;
            Mesh baseMesh = previous != null ? ours.original : filter.sharedMesh;
            // An aligned clone is never taken as a base.
            if (baseMesh == null || !baseMesh.isReadable || IsAligned(baseMesh))
                return;

            try
            {
                Vector3[] vertices = baseMesh.vertices;
                Vector3[] normals = baseMesh.normals;
                Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;
                Matrix4x4 toLocal = renderer.transform.worldToLocalMatrix;
                Vector2[] uv = new Vector2[vertices.Length];
                bool liftedVertices = false;
                for (int v = 0; v < uv.Length; v++)
                {
                    Vector3 world = toWorld.MultiplyPoint3x4(vertices[v]);
                    Vector3 delta = world - frame.Origin;
                    uv[v] = frame.Uv + new Vector2(Vector3.Dot(frame.GradientU, delta), Vector3.Dot(frame.GradientV, delta));
                    // Without one normal per vertex only the UVs change.
                    if (normals.Length != vertices.Length)
                        continue;

                    // Only vertices facing along the wall are moved onto its plane.
                    if (Vector3.Dot(toWorld.MultiplyVector(normals[v]).normalized, planeNormal) <= 0.7f)
                        continue;

                    // Signed distance along planeNormal, which must be unit length for the moved
                    // vertex to land on the plane.
                    float gap = Vector3.Dot(planePoint - world, planeNormal);
                    // and only those close to it
                    if (Mathf.Abs(gap) >= 0.8f)
                        continue;

                    vertices[v] = toLocal.MultiplyPoint3x4(world + planeNormal * gap);
                    liftedVertices = true;
                }

                // The shared mesh is never edited. The clone is hidden and unsaved, and is
                // destroyed by Clear or by the next Continue on the same filter.
                Mesh fit = Object.Instantiate(baseMesh);
                fit.name = Prefix + baseMesh.name;
                fit.hideFlags = HideFlags.HideAndDontSave;
                if (liftedVertices)
                {
                    fit.vertices = vertices;
                    fit.RecalculateBounds();
                }

                fit.uv = uv;
                // Tangents depend on the UVs, so they are rebuilt after the new UVs are set.
                fit.RecalculateTangents();
                filter.sharedMesh = fit;
                _meshes[filter] = (baseMesh, fit);
                // the clone this one replaces is no longer used
                if (previous != null)
                    Object.Destroy(previous);
            }
            catch (System.Exception e)
            {
                BiasedFeatures.Logger.LogWarning($"Flavorful Graphics: could not match the texture of the panel \"{renderer.name}\" to its wall ({e.Message}).");
            }
        }

        /// <summary>
        /// Swaps meshes without destroying anything, so it can be toggled any number of times.
        /// </summary>
        public void Show(bool original)
        {
            foreach (var entry in _meshes)
            {
                if (entry.Key != null)
                    entry.Key.sharedMesh = original ? entry.Value.original : entry.Value.clone;
            }
        }

        /// <summary>
        /// Restores every original and destroys every clone; filters already destroyed are skipped.
        /// </summary>
        public void Clear()
        {
            foreach (var entry in _meshes)
            {
                if (entry.Key != null)
                    entry.Key.sharedMesh = entry.Value.original;
                if (entry.Value.clone != null)
                    Object.Destroy(entry.Value.clone);
            }

            _meshes.Clear();
        }

        private readonly System.Collections.Generic.Dictionary<MeshFilter, (Mesh original, Mesh clone)> _meshes = new();
    }
}

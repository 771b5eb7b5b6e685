// Stand-in for the Unity engine's rendering: textures, shaders, materials, meshes, renderers,
// cameras, lights, Graphics, and the render-pipeline types (SRP core, HDRP). Plain: values are
// stored, nothing is drawn. Graphics.DrawMesh keeps the draws it was asked for; each frame ends
// with RenderPipelineManager's beginContextRendering for the enabled cameras, as a rendered frame would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, DXT1 = 10, DXT5 = 12, RFloat = 18, RGBAFloat = 20, R8 = 63 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public enum SpritePackingRotation { None = 0, FlipHorizontal = 1, FlipVertical = 2, Rotate180 = 3, Any = 15 }

    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount { get; protected set; } = 1;

        /// <summary>The pixels kept in memory (GetPixels32/SetPixels32, ReadPixels, Blit), rows from the bottom.</summary>
        internal Color32[] pixels;

        internal Color32[] Pixels => pixels != null && pixels.Length == width * height ? pixels : pixels = new Color32[width * height];

        /// <summary>
        /// Coordinates outside the texture are clamped to the edge whatever wrapMode says. Unity's
        /// GetPixel and GetPixelBilinear instead clamp or repeat by the texture's wrap mode.
        /// </summary>
        internal Color32 Pixel(int x, int y) => Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    }

    public class Texture2D : Texture
    {
        /// <summary>The raw pixel data last given with SetPixelData.</summary>
        public Array pixelData;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The mipChain and linear arguments are ignored, so mipmapCount stays 1. In Unity, asking
        /// for a mip chain gives one level per halving of the largest side.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear)
        {
            mipmapCount = Math.Max(1, mipCount);
        }

        /// <summary>The raw (for example block-compressed) data last given with LoadRawTextureData.</summary>
        public byte[] rawTextureData;

        public void LoadRawTextureData(byte[] data) => rawTextureData = (byte[])data.Clone();

        /// <summary>
        /// mipLevel and sourceDataStartIndex are ignored in this stub. Unity writes the data to
        /// that mip level, starting at that index.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) => pixelData = (T[])data.Clone();

        /// <summary>
        /// Apply does nothing in this stub, while Unity uploads the pixels to the GPU. Here the
        /// pixel arrays are read directly, so changes show without it.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        private static Texture2D white;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4);
                    Array.Fill(white.Pixels, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = null;
            return true;
        }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));

        public Color GetPixel(int x, int y) => Pixel(x, y);

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.Lerp(Pixel(x0, y0), Pixel(x0 + 1, y0), tx);
            Color top = Color.Lerp(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }

        /// <summary>Copies pixels of the active RenderTexture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            // With no active RenderTexture this stub copies nothing. Unity reads from the screen
            // in that case.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < width && ty < height) Pixels[ty * width + tx] = from.Pixel((int)source.x + x, (int)source.y + y);
                }
        }
    }

    /// <summary>Decodes PNG/JPG data with StbImageSharp, as the engine's image loading does.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// markNonReadable is ignored in this stub. In Unity, true makes the texture's pixels no
        /// longer readable from script.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Reinitialize(image.Width, image.Height);
            var pixels = tex.Pixels;
            for (int y = 0; y < image.Height; y++)
            {
                int row = (image.Height - 1 - y) * image.Width * 4;
                for (int x = 0; x < image.Width; x++)
                {
                    int i = row + x * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public SpritePackingRotation packingRotation { get; set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary>
        /// The pivot is stored as given, in normalized units. Unity's Sprite.pivot reports it in
        /// pixels from the rect's bottom-left corner. The extrude and meshType of the longer
        /// overload are dropped as well.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Texture3D : Texture
    {
        /// <summary>The raw voxel data last given with SetPixelData.</summary>
        public Array pixelData;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            format = textureFormat;
        }

        public int depth { get; }
        public TextureFormat format { get; }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) => pixelData = (T[])data.Clone();

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary does nothing. Unity pools temporary
        /// textures and may hand back a released one of the same size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) { }

        private bool created;

        public bool Create() => created = true;

        public void Release()
        {
            created = false;
            pixels = null;
        }

        public bool IsCreated() => created;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        public Shader(string name) => this.name = name;

        /// <summary>A plain shader of that name: the stand-in has every shader the game asks for.</summary>
        public static Shader Find(string name)
        {
            // This never returns null. Unity returns null for a shader missing from the build.
            lock (found)
            {
                if (!found.TryGetValue(name, out var shader) || !shader) found[name] = shader = new Shader(name);
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        public bool isSupported => true;

        /// <summary>A plain shader has every property it is asked for.</summary>
        public int FindPropertyIndex(string propertyName) => PropertyToID(propertyName);
    }

    public class Material : Object
    {
        /// <summary>The values set on the material, by property id.</summary>
        public readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        private readonly HashSet<string> keywords = new HashSet<string>();

        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); keywords.UnionWith(value); } }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        // A texture's tiling and offset are kept in values under the negated property id.
        private Vector4 TextureST(int nameID) => values.TryGetValue(-nameID, out var v) && v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);

        public void SetTextureScale(int nameID, Vector2 value)
        {
            var st = TextureST(nameID);
            values[-nameID] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

        public Vector2 GetTextureScale(int nameID) => new Vector2(TextureST(nameID).x, TextureST(nameID).y);

        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));

        public void SetTextureOffset(int nameID, Vector2 value)
        {
            var st = TextureST(nameID);
            values[-nameID] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);

        public Vector2 GetTextureOffset(int nameID) => new Vector2(TextureST(nameID).z, TextureST(nameID).w);

        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// This is true only once a value has been set on this material. Unity answers from the
        /// shader's declared properties, whether set or not.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => values[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : default;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public Vector4 GetVector(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Vector4 x ? x : default;

        public void SetTexture(int nameID, Texture value) => values[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out var v) ? v as Texture : null;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;

        public void Clear() => values.Clear();

        public void SetColor(int nameID, Color value) => values[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : default;

        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
        public bool isReadable { get; set; } = true;
        public int blendShapeCount { get; set; }

        /// <summary>
        /// Any attribute counts as present once the mesh has vertices. Unity reports only the
        /// attributes its vertex data really has, so a mesh without normals gives false for Normal.
        /// </summary>
        public bool HasVertexAttribute(VertexAttribute attribute) => attribute == VertexAttribute.Position || vertices.Length > 0;

        private List<int[]> indices = new List<int[]>();

        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector4[] tangents { get; set; } = Array.Empty<Vector4>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>Every submesh's triangles, one after the other; set makes one submesh.</summary>
        public int[] triangles
        {
            get => indices.SelectMany(t => t).ToArray();
            set
            {
                // Indices are kept even when they point past the vertex array. Unity rejects such
                // triangles with an error.
                indices = new List<int[]> { value != null ? (int[])value.Clone() : Array.Empty<int>() };
                subMeshCount = 1;
            }
        }

        public int[] GetTriangles(int submesh) => submesh < indices.Count ? (int[])indices[submesh].Clone() : Array.Empty<int>();

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles((IEnumerable<int>)triangles, submesh);

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles((IEnumerable<int>)triangles, submesh);

        private void SetTriangles(IEnumerable<int> triangles, int submesh)
        {
            while (indices.Count <= submesh) indices.Add(Array.Empty<int>());
            indices[submesh] = triangles.ToArray();
            subMeshCount = Math.Max(subMeshCount, indices.Count);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index && i < indices.Count; i++) start += indices[i].Length;
            return new SubMeshDescriptor(start, index < indices.Count ? indices[index].Length : 0);
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> inUVs)
        {
            // UVs for any channel but 0 are dropped. Unity keeps channels 0 to 7.
            if (channel == 0) uv = inUVs.ToArray();
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var face = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += face;
                n[t[i + 1]] += face;
                n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        /// <summary>Plain: one tangent per vertex along x.</summary>
        public void RecalculateTangents() => tangents = Enumerable.Repeat(new Vector4(1f, 0f, 0f, 1f), vertices.Length).ToArray();

        /// <summary>With markNoLongerReadable the CPU copy is dropped: the data stays for the stand-in, but isReadable is false.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        public void Clear()
        {
            vertices = Array.Empty<Vector3>();
            normals = Array.Empty<Vector3>();
            tangents = Array.Empty<Vector4>();
            uv = Array.Empty<Vector2>();
            indices = new List<int[]>();
            subMeshCount = 1;
        }

        /// <summary>Appends the instances' submeshes; one submesh each unless merged.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var u = new List<Vector2>();
            var parts = new List<int[]>();
            foreach (var instance in combine)
            {
                var mesh = instance.mesh;
                if (mesh == null) continue;
                int offset = v.Count;
                foreach (var p in mesh.vertices) v.Add(useMatrices ? instance.transform.MultiplyPoint3x4(p) : p);
                // Normals are copied without the instance matrix and tangents are not carried
                // over. Unity also transforms normals when useMatrices is set, and it combines
                // tangents.
                n.AddRange(mesh.normals.Length == mesh.vertexCount ? mesh.normals : new Vector3[mesh.vertexCount]);
                u.AddRange(mesh.uv.Length == mesh.vertexCount ? mesh.uv : new Vector2[mesh.vertexCount]);
                parts.Add(mesh.GetTriangles(instance.subMeshIndex).Select(i => i + offset).ToArray());
            }
            vertices = v.ToArray();
            normals = n.ToArray();
            uv = u.ToArray();
            indices = mergeSubMeshes ? new List<int[]> { parts.SelectMany(p => p).ToArray() } : parts;
            subMeshCount = Math.Max(1, indices.Count);
            RecalculateBounds();
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.indices = indices.Select(t => (int[])t.Clone()).ToList();
            copy.isReadable = true;
            return copy;
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds? boundsValue;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isPartOfStaticBatch { get; set; }
        /// <summary>Whether a camera sees it; the stand-in sees everything enabled.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }

        private bool materialInstanced;

        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (materials.Length == 0 || materials[0] == null) return null;
                if (!materialInstanced)
                {
                    materials[0] = new Material(materials[0]);
                    materialInstanced = true;
                }
                return materials[0];
            }
            set
            {
                sharedMaterial = value;
                materialInstanced = true;
            }
        }

        /// <summary>The world bounds: as set, else the mesh's bounds placed by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                if (boundsValue.HasValue) return boundsValue.Value;
                Mesh mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                // The mesh bounds are moved and scaled but not rotated, and a negative scale gives
                // a negative size. Unity's world bounds are the axis-aligned box around the
                // rotated mesh bounds.
                return new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.Scale(mesh.bounds.size, transform.lossyScale));
            }
            set => boundsValue = value;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.values.Clear();
            if (blocks.TryGetValue(materialIndex, out var b)) foreach (var pair in b.values) properties.values[pair.Key] = pair.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            foreach (var pair in properties.values) copy.values[pair.Key] = pair.Value;
            blocks[materialIndex] = copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public bool HasPropertyBlock() => blocks.Count > 0;
    }

    public class MeshRenderer : Renderer { }

    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }

        /// <summary>Copies the shared mesh's vertices (the stand-in has no skinning).</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.vertices = sharedMesh != null ? (Vector3[])sharedMesh.vertices.Clone() : Array.Empty<Vector3>();
            mesh.bounds = sharedMesh != null ? sharedMesh.bounds : default;
        }

        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float w) ? w : 0f;

        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Here mesh returns the shared mesh itself. In Unity, reading mesh makes and assigns a
        /// copy the first time, so edits do not reach other filters sharing it.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LODGroup : Component { }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Camera : Behaviour
    {
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));

        /// <summary>The enabled cameras on active objects.</summary>
        public static Camera[] allCameras => FindObjectsOfType<Camera>();

        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float aspect { get; set; } = 16f / 9f;
        public RenderTexture targetTexture { get; set; }
        public bool usePhysicalProperties { get; set; }
        public Vector2 lensShift { get; set; }

        /// <summary>x, y in 0..1 across the view; z the distance along the view direction (negative behind).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfY = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(0.5f + local.x / (2f * z * halfY * aspect), 0.5f + local.y / (2f * z * halfY), local.z);
        }

        /// <summary>The ray from the camera through a viewport point (x, y in 0..1).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            float halfY = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((position.x - 0.5f) * 2f * halfY * aspect, (position.y - 0.5f) * 2f * halfY, 1f);
            return new Ray(transform.position, transform.rotation * local.normalized);
        }
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public static class Graphics
    {
        /// <summary>The meshes DrawMesh was asked to draw, in order; the host's part may clear it.</summary>
        public static readonly List<(Mesh Mesh, Matrix4x4 Matrix, Material Material, int Layer, Camera Camera, int Submesh)> drawn =
            new List<(Mesh, Matrix4x4, Material, int, Camera, int)>();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) =>
            DrawMesh(mesh, matrix, material, layer, camera, 0);

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) =>
            drawn.Add((mesh, matrix, material, layer, camera, submeshIndex));

        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        /// <summary>Copies a region between textures on the GPU. Plain: nothing is copied.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
        }

        /// <summary>Copies the part of source given by scale and offset (in UV) onto the whole of dest.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = offset.x + (x + 0.5f) / dest.width * scale.x;
                    float v = offset.y + (y + 0.5f) / dest.height * scale.y;
                    // Each pixel takes the single source pixel under it, clamped at the edges,
                    // whatever the source's filterMode and wrapMode. Unity samples with the
                    // texture's filter and wrap settings.
                    dest.Pixels[y * dest.width + x] = source.Pixel(Mathf.FloorToInt(u * source.width), Mathf.FloorToInt(v * source.height));
                }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided = 8 }

    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    public enum IndexFormat { UInt16, UInt32 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
    }

    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1 }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        private static Action<ScriptableRenderContext, List<Camera>> begin;

        /// <summary>Raised at the end of each frame (the stand-in's render) with the enabled cameras.</summary>
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering
        {
            add
            {
                if (begin == null) PlayerLoop.FrameEnded -= Render;
                if (begin == null) PlayerLoop.FrameEnded += Render;
                begin += value;
            }
            remove => begin -= value;
        }

        private static void Render() => begin?.Invoke(default, Camera.allCameras.ToList());
    }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeParameter<T>
    {
        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public T value { get; set; }
        public bool overrideState { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        /// <summary>
        /// min is stored but never applied. Unity's MinFloatParameter keeps value at or above min.
        /// </summary>
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) => this.min = min;

        public float min;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // The overrides argument is ignored, and a second component of the same type is simply
            // added. Unity's Add sets every parameter's override flag when asked, and throws if
            // that type is already present.
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public float blendDistance;
        public VolumeProfile sharedProfile;

        /// <summary>
        /// profile gives the shared profile itself. In Unity, reading profile makes a copy of
        /// sharedProfile on first use.
        /// </summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ShadowUpdateMode { EveryFrame, OnEnable, OnDemand }

    public enum DecalLayerEnum { Nothing = 0, DecalLayerDefault = 1, DecalLayer1 = 2, DecalLayer2 = 4, DecalLayer3 = 8, Everything = 255 }

    /// <summary>A projected decal: plain values, nothing is drawn.</summary>
    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; }
        public float drawDistance { get; set; } = 1000f;
        public float fadeScale { get; set; } = 0.9f;
        public float fadeFactor { get; set; } = 1f;
        public float startAngleFade { get; set; } = 180f;
        public float endAngleFade { get; set; } = 180f;
        public Vector2 uvScale { get; set; } = Vector2.one;
        public Vector2 uvBias { get; set; }
        public DecalLayerEnum decalLayerMask { get; set; } = DecalLayerEnum.DecalLayerDefault;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float lightDimmer = 1f;
        public float volumetricDimmer = 1f;
        public float shadowFadeDistance = 10000f;
        public ShadowUpdateMode shadowUpdateMode;
    }

    public enum FrameSettingsField { MotionVectors = 10, ObjectMotionVectors = 11, ShadowMaps = 20, Volumetrics = 28 }

    public struct BitArray128
    {
        private ulong low, high;

        public bool this[uint index]
        {
            get => index < 64 ? (low & (1UL << (int)index)) != 0 : (high & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) low = value ? low | (1UL << (int)index) : low & ~(1UL << (int)index);
                else high = value ? high | (1UL << (int)(index - 64)) : high & ~(1UL << (int)(index - 64));
            }
        }
    }

    public struct FrameSettings
    {
        public BitArray128 bitDatas;

        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];

        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask = 1;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public class IndirectLightingController : VolumeComponent
    {
        public MinFloatParameter indirectDiffuseLightingMultiplier = new MinFloatParameter(1f, 0f);
        public MinFloatParameter reflectionLightingMultiplier = new MinFloatParameter(1f, 0f);
    }

    public enum SupportedLitShaderMode { ForwardOnly = 1, DeferredOnly = 2, Both = 3 }

    public enum MSAASamples { None = 1, MSAA2x = 2, MSAA4x = 4, MSAA8x = 8 }

    public struct GlobalDynamicResolutionSettings
    {
        public bool enabled;
    }

    public struct RenderPipelineSettings
    {
        public GlobalDynamicResolutionSettings dynamicResolutionSettings;
        public MSAASamples msaaSampleCount;
        public SupportedLitShaderMode supportedLitShaderMode;
        public bool supportSSR;
        public bool supportSSAO;
        public bool supportVolumetrics;
        public bool supportDecals;
        public bool supportTransparentDepthPrepass;
        public bool supportMotionVectors;
    }

    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        public RenderPipelineSettings currentPlatformRenderPipelineSettings;
    }
}

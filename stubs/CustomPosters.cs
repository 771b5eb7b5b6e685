// Stand-in for the CustomPosters mod (GUID "CustomPosters"), doing its small work for real: when a
// round starts it hangs four posters (quads "Poster1".."Poster4") on the ship's walls and gives
// each a picture or a video from its pack folder (<plugins>/CustomPosters/posters): the file named
// posterN.*, else the Nth file. Pictures are loaded at their real pixel size through the engine's
// image loading; a video plays through a VideoPlayer on the poster.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Video;

namespace CustomPosters
{
    /// <summary>
    /// Sets up a plugin whose Awake creates a runner object that survives scene loads. Each frame
    /// the runner checks StartOfRound.Instance, and the first time a new, started instance appears
    /// it calls CreatePosters. CreatePosters destroys the posters it made before and gathers the
    /// pack folder's picture and video files. For each of the four slots it picks the file named
    /// posterN, or else the file at index i mod the file count. It then builds one quad per slot,
    /// places it by the number in its name, and attaches a PosterRenderer that shows the picture or
    /// plays the video on a render texture.
    /// </summary>
    [BepInPlugin("CustomPosters", "CustomPosters", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var runner = new GameObject("CustomPosters_Runner");
            DontDestroyOnLoad(runner);
            runner.AddComponent<PosterRunner>();
        }
    }

    /// <summary>Hangs the posters once per round, after StartOfRound has started.</summary>
    public class PosterRunner : MonoBehaviour
    {
        private StartOfRound round;

        private void Update()
        {
            var current = StartOfRound.Instance;
            if (current == null || current == round || !current.started) return;
            round = current;
            PosterManager.CreatePosters();
        }
    }

    public class PosterManager
    {
        public static List<GameObject> CreatedPosters = new List<GameObject>();

        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".bmp", ".mp4" };

        /// <summary>Where each poster hangs on the ship's walls: position, rotation, scale.</summary>
        private static readonly (Vector3 Position, Vector3 Rotation, Vector3 Scale)[] Layout =
        {
            (new Vector3(4.1f, 2.6f, -14.9f), new Vector3(0f, 90f, 0f), new Vector3(0.64f, 0.9f, 1f)),
            (new Vector3(6.1f, 2.6f, -10.4f), new Vector3(0f, 0f, 0f), new Vector3(0.73f, 0.96f, 1f)),
            (new Vector3(9.4f, 2.4f, -13.2f), new Vector3(0f, 180f, 0f), new Vector3(0.75f, 1.05f, 1f)),
            (new Vector3(5.3f, 2.5f, -17.9f), new Vector3(0f, 270f, 0f), new Vector3(0.54f, 0.77f, 1f)),
        };

        public static string PackFolder => Path.Combine(Paths.PluginPath, "CustomPosters", "posters");

        /// <summary>Replaces the previous round's posters with four new ones and gives each its content.</summary>
        public static void CreatePosters()
        {
            foreach (var old in CreatedPosters.Where(p => p != null)) UnityEngine.Object.Destroy(old);
            CreatedPosters.Clear();

            var files = GatherValidFilesForPack(PackFolder);
            var content = new Dictionary<string, (Texture2D, string, bool)>();
            for (int i = 0; i < Layout.Length && files.Count > 0; i++)
            {
                string name = "poster" + (i + 1);
                string file = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase))
                              ?? files[i % files.Count];
                bool video = Path.GetExtension(file).Equals(".mp4", StringComparison.OrdinalIgnoreCase);
                content[name] = (video ? null : LoadTexture(file), file, video);
            }

            for (int i = 0; i < Layout.Length; i++)
            {
                var poster = CreateQuad("Poster" + (i + 1));
                ApplyPosterTransform(poster);
                CreatedPosters.Add(poster);
                TryAssignPosterContent(poster, poster.name, content);
            }
        }

        private static GameObject CreateQuad(string name)
        {
            var poster = new GameObject(name);
            var mesh = new Mesh { name = "Quad" };
            mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            mesh.RecalculateBounds();
            poster.AddComponent<MeshFilter>().sharedMesh = mesh;
            poster.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "PosterMaterial" };
            poster.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.02f);
            return poster;
        }

        private static Texture2D LoadTexture(string path)
        {
            // LoadImage resizes the 2x2 placeholder to the image's own size; when a file cannot be
            // decoded this returns null, so that poster gets no renderer.
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
            texture.name = Path.GetFileNameWithoutExtension(path);
            return texture;
        }

        /// <summary>Puts a poster at its place on the ship's wall.</summary>
        public static void ApplyPosterTransform(GameObject poster)
        {
            int index = int.TryParse(poster.name.Replace("Poster", ""), out int n) ? n - 1 : -1;
            if (index < 0 || index >= Layout.Length) return;
            poster.transform.position = Layout[index].Position;
            poster.transform.rotation = Quaternion.Euler(Layout[index].Rotation);
            poster.transform.localScale = Layout[index].Scale;
        }

        /// <summary>The pack's picture and video files, in name order.</summary>
        public static List<string> GatherValidFilesForPack(string packFolder)
        {
            if (!Directory.Exists(packFolder)) return new List<string>();
            return Directory.GetFiles(packFolder)
                .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Gives the poster the content chosen for its name; false when there is none.</summary>
        public static bool TryAssignPosterContent(GameObject poster, string posterName, Dictionary<string, (Texture2D, string, bool)> prioritizedContent)
        {
            if (!prioritizedContent.TryGetValue(posterName.ToLower(), out var content)) return false;
            var (texture, path, video) = content;
            if (!video && texture == null) return false;
            var renderer = poster.AddComponent<PosterRenderer>();
            renderer.Initialize(texture, video ? path : null, poster.GetComponent<MeshRenderer>().sharedMaterial);
            return true;
        }
    }

    /// <summary>Shows a picture, or plays a video, on its poster.</summary>
    public class PosterRenderer : MonoBehaviour
    {
        private VideoPlayer _videoPlayer;
        private Material _material;

        public void Initialize(Texture2D texture, string videoPath, Material materialTemplate)
        {
            var meshRenderer = GetComponent<MeshRenderer>();
            _material = materialTemplate != null ? new Material(materialTemplate) : new Material(Shader.Find("HDRP/Lit"));
            if (!string.IsNullOrEmpty(videoPath))
            {
                var target = new RenderTexture(1024, 1024, 0) { name = Path.GetFileNameWithoutExtension(videoPath) };
                var audio = gameObject.AddComponent<AudioSource>();
                _videoPlayer = gameObject.AddComponent<VideoPlayer>();
                _videoPlayer.playOnAwake = false;
                _videoPlayer.isLooping = true;
                _videoPlayer.url = videoPath;
                _videoPlayer.renderMode = VideoRenderMode.RenderTexture;
                _videoPlayer.targetTexture = target;
                _videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
                _videoPlayer.SetTargetAudioSource(0, audio);
                _videoPlayer.Play();
                SetPicture(target);
            }
            else
            {
                SetPicture(texture);
            }
            if (meshRenderer != null) meshRenderer.sharedMaterial = _material;
        }

        private void SetPicture(Texture picture)
        {
            _material.SetTexture("_BaseColorMap", picture);
            _material.SetTexture("_MainTex", picture);
        }
    }
}

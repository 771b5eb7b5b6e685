// Stand-in for the Unity engine's UI: RectTransform, Canvas, CanvasRenderer, UnityEngine.UI
// graphics (Image, Slider, Text) and TextMeshPro text. Plain: values are stored, nothing is laid
// out or drawn; a RectTransform's corners come from its size, pivot and transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        /// <summary>
        /// Taken from sizeDelta alone here; Unity also adds the parent's size times the anchor
        /// spread, so this matches only while anchorMin equals anchorMax.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        public enum Axis { Horizontal, Vertical }

        /// <summary>
        /// Stored on their own here; in Unity they are derived from, and write back to, anchors,
        /// sizeDelta and anchoredPosition.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        protected static Material s_DefaultUI;
        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;

        public virtual Texture mainTexture => s_WhiteTexture;

        /// <summary>The vertices the graphic last built (rebuilt when its vertices are marked dirty).</summary>
        public VertexHelper builtMesh { get; } = new VertexHelper();

        public int materialDirtyCount { get; private set; }

        public virtual void SetMaterialDirty() => materialDirtyCount++;

        /// <summary>
        /// Rebuilds builtMesh at once in this stub; Unity only queues the graphic for a rebuild
        /// before the canvas renders.
        /// </summary>
        public virtual void SetVerticesDirty() => OnPopulateMesh(builtMesh);

        public virtual void SetAllDirty()
        {
            SetMaterialDirty();
            SetVerticesDirty();
        }

        /// <summary>
        /// Leaves the mesh empty in this stub, unlike Unity's Graphic, which builds a quad covering
        /// the rect in the graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    /// <summary>The vertices and triangles a graphic builds.</summary>
    public class VertexHelper
    {
        public readonly List<(Vector3 Position, Color32 Color, Vector4 Uv)> vertices = new List<(Vector3, Color32, Vector4)>();
        public readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => vertices.Add((position, color, uv0));

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
        public Type type { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class Slider : Behaviour
    {
        private float valueField;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;

        public float value
        {
            get => valueField;
            set => valueField = Mathf.Clamp(value, minValue, maxValue);
        }

        public Image fillRect { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public UnityEngine.Font sourceFontFile;
    }
}

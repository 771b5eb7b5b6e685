/*
 * Keeps polygons in three parallel lists: every corner in order, how many corners each polygon
 * has, and one colour per polygon. Clear starts a frame, Add and AddPolygon append, and Commit
 * marks the vertices dirty so Unity UI calls OnPopulateMesh. OnPopulateMesh walks the lists with a
 * running offset and turns each polygon into a triangle fan.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace moveposters;

/// <summary>
/// A UI graphic that draws a list of flat convex polygons, each in a single colour.
/// </summary>
internal sealed class PosterStripGraphic : MaskableGraphic
{
    private readonly List<Vector2> _points = new List<Vector2>();
    private readonly List<int> _counts = new List<int>();
    private readonly List<Color32> _colors = new List<Color32>();

    internal void Clear()
    {
        _points.Clear();
        _counts.Clear();
        _colors.Clear();
    }

    internal void Add(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
    {
        _points.Add(a);
        _points.Add(b);
        _points.Add(c);
        _points.Add(d);
        _counts.Add(4);
        _colors.Add(color);
    }

    internal void AddPolygon(Vector2[] corners, int count, Color color)
    {
        // Skips shapes with fewer than three corners, which would form no triangle.
        if (count < 3) return;
        for (var i = 0; i < count; i++) _points.Add(corners[i]);
        _counts.Add(count);
        _colors.Add(color);
    }

    internal void Commit()
    {
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var offset = 0;
        for (var p = 0; p < _colors.Count; p++)
        {
            var count = _counts[p];
            var first = vh.currentVertCount;
            var color = _colors[p];
            for (var i = 0; i < count; i++)
                vh.AddVert((Vector3)_points[offset + i], color, Vector4.zero);
            // Fans from the first corner: four corners give (0,1,2) and (0,2,3). This is correct
            // for convex polygons in corner order.
            for (var i = 1; i < count - 1; i++)
                vh.AddTriangle(first, first + i, first + i + 1);
            offset += count;
        }
    }
}

/*
 * A UI graphic that draws a textured grid. SetData stores row-major arrays of positions and UVs,
 * with columns vertices per row, and marks the mesh dirty. Unity then calls OnPopulateMesh, which
 * adds one vertex per grid point and two triangles per cell. A new texture also marks the material
 * dirty so the graphic draws with it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace moveposters
{
    /// <summary>
    /// The mesh the overlay is drawn with: a grid of positions and UVs over one texture.
    /// </summary>
    internal sealed class PosterOverlayGraphic : MaskableGraphic
    {
        private Vector2[] _positions = new Vector2[0];
        private Vector2[] _uvs = new Vector2[0];
        private int _columns;
        private int _rows;
        private Texture _texture;

        /// <summary>
        /// With no texture set, the graphic falls back to Unity's white texture.
        /// </summary>
        public override Texture mainTexture => _texture != null ? _texture : s_WhiteTexture;

        internal void SetData(Vector2[] positions, Vector2[] uvs, int columns, int rows, Texture texture, float alpha)
        {
            // The change is worked out before the field is overwritten.
            bool textureChanged = _texture != texture;
            _positions = positions;
            _uvs = uvs;
            _columns = columns;
            _rows = rows;
            _texture = texture;
            // The alpha reaches every vertex as its tint.
            color = new Color(1f, 1f, 1f, alpha);

            if (textureChanged) SetMaterialDirty();
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // A grid whose size does not match columns times rows draws nothing. The UVs are read
            // at the same indices as the positions.
            if (_positions.Length == 0 || _positions.Length != _columns * _rows) return;

            Color32 tint = color;
            for (int i = 0; i < _positions.Length; i++)
                vh.AddVert(new Vector3(_positions[i].x, _positions[i].y, 0f), tint, _uvs[i]);

            for (int row = 0; row < _rows - 1; row++)
            {
                for (int column = 0; column < _columns - 1; column++)
                {
                    // With 3 columns, the cell at row 0 and column 0 uses vertices 0, 1, 3 and 4.
                    int bottomLeft = row * _columns + column;
                    int bottomRight = bottomLeft + 1;
                    int topLeft = bottomLeft + _columns;
                    int topRight = topLeft + 1;

                    vh.AddTriangle(bottomLeft, topLeft, bottomRight);
                    vh.AddTriangle(bottomRight, topLeft, topRight);
                }
            }
        }
    }
}

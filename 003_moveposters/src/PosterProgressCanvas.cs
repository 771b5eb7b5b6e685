using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace moveposters
{
    // One poster's standin picture. It shows one of three things:
    //   * a dark poster with a percentage filling a bar,
    //   * a state name when there is nothing to measure,
    //   * a list of players by state.
    // Only the picture changes when its owner's state changes.
    internal sealed class PosterProgressCanvas
    {
        /// <summary>
        /// Every texture this class creates carries this name.
        /// </summary>
        internal const string TextureName = "MovePosters.ProgressPlaceholder";

        // The long side is fixed, so the texture has the poster's own shape
        // regardless of how big the poster is.
        private const int LongSide = 1024;
        /// <summary>
        /// Keeps a very thin poster from getting a texture only a few pixels across. A 32:1 poster
        /// gives 1024 / 32 = 32, which is raised to 64.
        /// </summary>
        private const int MinShortSide = 64;
        // Rows of the progress view, as fractions of the height from the bottom.
        private const float BarBottom = 0.06f;
        /// <summary>
        /// With these rows the bar spans 6% to 11% of the height and the text band spans 14% to
        /// 36%, so the band starts above the bar. At 1024 high the bar sits at 61 and is 51 high,
        /// and the band sits at 143 and is 225 high.
        /// </summary>
        private const float BarHeight = 0.05f;
        private const float TextBandBottom = 0.14f;
        private const float TextBandHeight = 0.22f;

        /// <summary>
        /// A character's index here selects its entry in GlyphBits, so both must keep the same
        /// order and the same count of 45. A space is not listed and is drawn as an empty glyph
        /// width.
        /// </summary>
        private const string GlyphChars = "0123456789%.!/ABCDEFGHIJKLMNOPQRSTUVWXYZ?:-_+";

        // 5x7 dots per glyph, row by row from the top, one bit per dot.
        private static readonly ulong[] GlyphBits =
        {
            15621211694UL, 15170932932UL, 33357578798UL, 15619998254UL, 8891181448UL,
            15620127807UL, 15621129292UL, 2216829471UL, 15621113390UL, 6728664622UL,
            27684643443UL, 4294967296UL, 4299296900UL, 1109533200UL, 18842895918UL,
            16694887983UL, 15603893806UL, 16694953519UL, 33321092159UL, 1108837439UL,
            15621588526UL, 18842895921UL, 15170932878UL, 6753100060UL, 18560947505UL,
            33320633377UL, 18842572657UL, 18842703473UL, 15621211694UL, 1108854319UL,
            23946905134UL, 18561353263UL, 16660235326UL, 4433514655UL, 15621211697UL,
            4648912433UL, 19182306865UL, 18834663985UL, 4433521201UL, 33321787935UL,
            4299440686UL, 138416256UL, 1015808UL, 33285996544UL, 139432064UL
        };

        /// <summary>
        /// Read on every use rather than stored, so RefreshColors only has to redraw to pick up a
        /// new color.
        /// </summary>
        private static Color32 Accent => PosterBody.CurrentColor();
        private static readonly Color32 Background = new Color32(24, 24, 30, 255);
        private static readonly Color32 TrackColor = new Color32(40, 40, 48, 255);
        private static readonly Color32 OutlineColor = new Color32(0, 0, 0, 255);
        private static readonly Color32 TextColor = new Color32(245, 245, 245, 255);

        // The base depends only on size, so it is built once per size instead
        // of once per poster per refresh.
        private static readonly Dictionary<long, Color32[]> BaseCache = new Dictionary<long, Color32[]>();
        /// <summary>
        /// Holds every canvas from construction until Dispose. RefreshColors redraws each one, and
        /// a canvas that is never disposed stays here.
        /// </summary>
        private static readonly List<PosterProgressCanvas> Live = new List<PosterProgressCanvas>();

        private readonly Texture2D _texture;
        private Color32[] _pixels;
        private int _width;
        private int _height;
        private int _posterWidth;
        private int _posterHeight;
        private State _state;
        private int _percent;
        private string _speedText;
        private bool _listMode;
        private readonly List<ListRow> _rows = new List<ListRow>();

        internal Texture2D Texture => _texture;

        /// <summary>
        /// Ready is never returned here.
        /// </summary>
        internal StandinKind Kind
        {
            get
            {
                switch (_state)
                {
                    case State.Downloading: return StandinKind.Downloading;
                    case State.Failed: return StandinKind.Failed;
                    case State.VideoOff: return StandinKind.VideoOff;
                    default: return StandinKind.Waiting;
                }
            }
        }

        internal int Percent => _percent;

        /// <summary>
        /// Only the cached bases are dropped. Textures already drawn keep their pixels until their
        /// next Redraw.
        /// </summary>
        internal static void ClearCache()
        {
            BaseCache.Clear();
        }

        // The plugin-wide color changed: everything drawn from it is stale.
        // Redraw writes into the existing texture, so a repaint needs no new
        // texture and no rebinding in any material.
        internal static void RefreshColors()
        {
            BaseCache.Clear();
            // Walks a snapshot, so the loop does not depend on Live staying unchanged while
            // canvases redraw.
            foreach (PosterProgressCanvas canvas in Live.ToArray())
            {
                canvas.Redraw();
            }
        }

        internal PosterProgressCanvas(int posterWidth, int posterHeight)
        {
            _posterWidth = posterWidth;
            _posterHeight = posterHeight;
            // Sized before the first Redraw, so that Redraw finds the size unchanged and does not
            // reinitialize the new texture.
            FitTexture(posterWidth, posterHeight, out _width, out _height);

            _pixels = new Color32[_width * _height];
            _texture = new Texture2D(_width, _height, TextureFormat.RGBA32, false)
            {
                name = TextureName,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            // A new canvas starts in Waiting with no list, so its first picture is the progress
            // view reading "WAITING...".
            Live.Add(this);
            Redraw();
        }

        internal void SetPosterSize(int posterWidth, int posterHeight)
        {
            // A size of zero or less is ignored and the last good size is kept, instead of falling
            // back to the square default of FitTexture.
            if (posterWidth <= 0 || posterHeight <= 0
                || (posterWidth == _posterWidth && posterHeight == _posterHeight))
            {
                return;
            }

            _posterWidth = posterWidth;
            _posterHeight = posterHeight;
            Redraw();
        }

        // Drawn under the bar, in a spare band. Rounded to a whole KB/S so a
        // changing rate does not redraw the pixels every second, and dropped
        // when nothing is actually being received.
        internal void SetSpeed(float bytesPerSecond)
        {
            // At 1 byte per second or less there is no text at all. That change is compared too,
            // so going idle redraws once.
            string text = bytesPerSecond > 1.0f ? FormatSpeed(bytesPerSecond) : null;
            if (text == _speedText)
            {
                return;
            }

            // The rate is stored in any state but drawn only while downloading. SetPercent picks
            // it up when downloading starts.
            _speedText = text;
            if (_state == State.Downloading)
            {
                Redraw();
            }
        }

        private static string FormatSpeed(float bytesPerSecond)
        {
            // 1048576 bytes counts as one MB here, and below that the rate is shown in whole KB.
            // 3000 B/s gives "3 KB/S", and 1572864 B/s gives "1.5 MB/S". The units are upper case
            // because the glyph table has no lower-case letters.
            if (bytesPerSecond >= 1048576.0f)
            {
                return (bytesPerSecond / 1048576.0f).ToString("0.0", CultureInfo.InvariantCulture)
                    + " MB/S";
            }

            return (bytesPerSecond / 1024.0f).ToString("0", CultureInfo.InvariantCulture) + " KB/S";
        }

        internal void SetPercent(int percent)
        {
            // Out-of-range values are clamped, so -5 shows 0% and 250 shows 100%.
            percent = Mathf.Clamp(percent, 0, 100);
            if (_state == State.Downloading && percent == _percent)
            {
                // Every frame reports progress, but a whole percent is all this
                // shows, so most of those calls change nothing.
                return;
            }

            // This is the only way into Downloading. Coming from another state always redraws,
            // even at the same percent.
            _state = State.Downloading;
            _percent = percent;
            Redraw();
        }

        internal void SetVideoOff()
        {
            if (_state == State.VideoOff)
            {
                return;
            }

            _state = State.VideoOff;
            // The rate from the last download is dropped, so it is not shown when downloading
            // resumes before SetSpeed reports a new one.
            _speedText = null;
            Redraw();
        }

        internal void SetFailed()
        {
            if (_state == State.Failed)
            {
                return;
            }

            _state = State.Failed;
            _speedText = null;
            Redraw();
        }

        // The cached base pixels are shared, so only this texture is destroyed.
        internal void Dispose()
        {
            // Removed first, so RefreshColors never redraws into a destroyed texture.
            Live.Remove(this);
            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
            }
        }

        // The long side is fixed; the short side follows the poster's shape.
        private static void FitTexture(
            int posterWidth, int posterHeight, out int width, out int height)
        {
            // With no usable size the texture is a 1024 square.
            if (posterWidth <= 0 || posterHeight <= 0)
            {
                width = LongSide;
                height = LongSide;
                return;
            }

            // 2000 x 1000 gives 1024 x 512, and 500 x 1500 gives 341 x 1024.
            float aspect = (float)posterWidth / posterHeight;
            if (aspect >= 1f)
            {
                width = LongSide;
                height = Mathf.Max(MinShortSide, Mathf.RoundToInt(LongSide / aspect));
            }
            else
            {
                height = LongSide;
                width = Mathf.Max(MinShortSide, Mathf.RoundToInt(LongSide * aspect));
            }
        }

        private void Redraw()
        {
            FitTexture(_posterWidth, _posterHeight, out int width, out int height);
            // Only a new size reallocates. Reinitialize keeps the same Texture2D object, so
            // materials already holding it go on showing it.
            if (width != _width || height != _height)
            {
                _width = width;
                _height = height;
                _pixels = new Color32[_width * _height];
                _texture.Reinitialize(_width, _height);
            }

            // The base is cached per size; copy it before drawing the overlay so
            // the cache is never written to.
            Array.Copy(GetBase(_width, _height), _pixels, _pixels.Length);
            // Once list mode is on, the list replaces the progress view entirely.
            if (_listMode)
            {
                DrawList();
            }
            else
            {
                DrawProgress();
            }

            _texture.SetPixels32(_pixels);
            // The texture has no mip chain, so none is built. Apply uploads the pixels.
            _texture.Apply(false);
        }

        private void DrawProgress()
        {
            bool failed = _state == State.Failed;
            Color32 fill = Accent;

            // One outline pixel per 200 pixels of the short side, at least one. 1024 x 512 gives
            // 2.
            int border = Mathf.Max(1, Mathf.Min(_width, _height) / 200);
            // An 8% margin on each side. A 1024-wide texture gives barX 82 and barW 860.
            int barX = Mathf.RoundToInt(_width * 0.08f);
            int barW = _width - 2 * barX;
            // Measured from the bottom of the pixels, like the text band.
            int barY = Mathf.RoundToInt(_height * BarBottom);
            // At least 6 pixels, so the bar stays visible on a short texture.
            int barH = Mathf.Max(6, Mathf.RoundToInt(_height * BarHeight));

            // Outline is drawn the border width past the track on every side.
            FillRect(barX - border, barY - border, barW + 2 * border, barH + 2 * border, OutlineColor);
            FillRect(barX, barY, barW, barH, TrackColor);
            // Failed and VideoOff keep the last percent, so the bar stays filled to where it
            // stopped. Waiting shows an empty track.
            if (_state != State.Waiting)
            {
                // Multiplied before dividing, so integer math keeps the detail. 860 * 37 / 100 =
                // 318 pixels.
                FillRect(barX, barY, barW * _percent / 100, barH, fill);
            }

            string label = _state == State.Downloading ? _percent + "%"
                : failed ? "FAILED!"
                : _state == State.VideoOff ? "VIDEO OFF"
                : "WAITING...";
            int bandBottom = Mathf.RoundToInt(_height * TextBandBottom);
            int bandHeight = Mathf.RoundToInt(_height * TextBandHeight);

            // The rate sits under the label, so a bar that barely moves still
            // shows something happening. Other states have no rate, and the
            // label keeps the band to itself.
            if (_state == State.Downloading && _speedText != null)
            {
                // The rate takes the lower 42% of the band. A 200-high band gives 84 for the rate
                // and 116 for the label.
                int speedHeight = Mathf.RoundToInt(bandHeight * 0.42f);
                DrawCentered(_speedText, bandBottom, speedHeight, TextColor);
                DrawCentered(label, bandBottom + speedHeight, bandHeight - speedHeight, TextColor);
            }
            else
            {
                DrawCentered(label, bandBottom, bandHeight, TextColor);
            }
        }

        // The text is scaled to fit the band and most of the width, and is
        // skipped when a dot would be smaller than one pixel.
        private void DrawCentered(string text, int bandBottom, int bandHeight, Color32 color)
        {
            // Five dots per glyph and one empty column between glyphs, with none after the last,
            // so "42%" is 17 columns. At 1024 wide with a 225-high band, the scale is min(36, 27)
            // = 27.
            int glyphColumns = text.Length * 6 - 1;
            int scale = Mathf.Min(
                Mathf.FloorToInt(_width * 0.6f / glyphColumns),
                Mathf.FloorToInt(bandHeight * 0.85f / 7));
            if (scale < 1)
            {
                return;
            }

            DrawLine(text, bandBottom, bandHeight, scale, color);
        }

        // Text centered in a row of the poster's own.
        private void DrawLine(string text, int rowBottom, int rowHeight, int scale, Color32 color)
        {
            int textWidth = (text.Length * 6 - 1) * scale;
            int textHeight = 7 * scale;
            int penX = (_width - textWidth) / 2;
            // Centers the text in the row. Y counts up from the bottom of the texture, so glyph
            // rows are drawn downward from rowTop.
            int rowTop = rowBottom + (rowHeight + textHeight) / 2;

            // Every glyph is drawn twice: a slightly larger black pass first
            // so the letters stay readable over the bar, which is drawn inside
            // the same texture.
            int outline = Mathf.Max(1, scale / 3);
            // All outlines go down in pass 0 before any fill, so one letter's outline never covers
            // its neighbour. The outline is a third of a dot and at least one pixel, so scale 27
            // gives 9.
            for (int pass = 0; pass < 2; pass++)
            {
                int x = penX;
                foreach (char ch in text)
                {
                    int index = GlyphChars.IndexOf(ch);
                    // A character not in GlyphChars, such as a space, draws nothing but still
                    // moves the pen on.
                    if (index >= 0)
                    {
                        ulong bits = GlyphBits[index];
                        for (int row = 0; row < 7; row++)
                        {
                            for (int col = 0; col < 5; col++)
                            {
                                // Dot (row, col) is bit row * 5 + col, so bit 0 is the top-left
                                // dot and only the low 35 bits are used.
                                if ((bits & (1UL << (row * 5 + col))) == 0)
                                {
                                    continue;
                                }

                                int px = x + col * scale;
                                int py = rowTop - (row + 1) * scale;
                                if (pass == 0)
                                {
                                    FillRect(
                                        px - outline,
                                        py - outline,
                                        scale + 2 * outline,
                                        scale + 2 * outline,
                                        OutlineColor);
                                }
                                else
                                {
                                    FillRect(px, py, scale, scale, color);
                                }
                            }
                        }
                    }

                    x += 6 * scale;
                }
            }
        }

        private void FillRect(int x, int y, int width, int height, Color32 color)
        {
            // Rectangles are clipped to the texture, and one wholly outside draws nothing. Pixel
            // (col, row) sits at row * _width + col, with row 0 at the bottom.
            int x0 = Mathf.Max(0, x);
            int y0 = Mathf.Max(0, y);
            int x1 = Mathf.Min(_width, x + width);
            int y1 = Mathf.Min(_height, y + height);

            for (int row = y0; row < y1; row++)
            {
                int rowStart = row * _width;
                for (int col = x0; col < x1; col++)
                {
                    _pixels[rowStart + col] = color;
                }
            }
        }

        private static Color32[] GetBase(int width, int height)
        {
            // Width goes in the high 32 bits and height in the low 32. The uint cast keeps a sign
            // bit from spilling into the width, so 1024 x 512 gives 0x0000040000000200. The cache
            // gains one entry per distinct size until cleared.
            long key = ((long)width << 32) | (uint)height;
            if (!BaseCache.TryGetValue(key, out Color32[] cached))
            {
                cached = BuildBase(width, height);
                BaseCache[key] = cached;
            }

            return cached;
        }

        private static Color32[] BuildBase(int width, int height)
        {
            var pixels = new Color32[width * height];
            BuildFallback(pixels, width, height);
            return pixels;
        }

        private static void BuildFallback(Color32[] pixels, int width, int height)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Background;
            }

            // The frame is 1/64 of the short side and at least 2 pixels thick. A short side of 512
            // gives 8.
            int border = Mathf.Max(2, Mathf.Min(width, height) / 64);
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    bool edge = col < border || col >= width - border
                        || row < border || row >= height - border;
                    if (edge)
                    {
                        // A cached base keeps the accent from the moment it was built, which is
                        // why RefreshColors clears the cache.
                        pixels[row * width + col] = Accent;
                    }
                }
            }
        }

        // ---- Whole-lobby list ------------------------------------------------

        private const int MaxListRows = 9;
        /// <summary>
        /// MaxListRows counts headings and the "+N MORE" row, not just players.
        /// </summary>
        private const int MaxNameLength = 14;

        /// <summary>
        /// Sets the order of the groups on the board. An entry whose kind is not listed here, such
        /// as Ready, never appears.
        /// </summary>
        private static readonly StandinKind[] ListOrder =
        {
            StandinKind.Downloading,
            StandinKind.Waiting,
            StandinKind.Failed,
            StandinKind.VideoOff
        };

        private struct ListRow
        {
            public string Text;
            /// <summary>
            /// Kind is Ready only on heading rows, and DrawList colors those with the accent.
            /// </summary>
            public StandinKind Kind;
        }

        private enum State
        {
            /// <summary>
            /// Waiting is 0, so a new canvas starts in Waiting.
            /// </summary>
            Waiting = 0,
            Downloading = 1,
            Failed = 2,
            VideoOff = 3
        }

        private static string Heading(StandinKind kind)
        {
            switch (kind)
            {
                case StandinKind.Downloading: return "DOWNLOADING";
                case StandinKind.Failed: return "FAILED";
                case StandinKind.Waiting: return "WAITING";
                // VideoOff and any other kind read "VIDEO OFF".
                default: return "VIDEO OFF";
            }
        }

        // Upper case, at most maxLength characters, and '?' for anything the
        // glyph table cannot draw.
        internal static string Clean(string text, int maxLength)
        {
            var chars = new List<char>(Mathf.Min(text.Length, maxLength));
            // Upper-cased before the lookup because GlyphChars has only capitals.
            foreach (char ch in text.ToUpperInvariant())
            {
                if (chars.Count >= maxLength)
                {
                    break;
                }

                chars.Add(ch == ' ' || GlyphChars.IndexOf(ch) >= 0 ? ch : '?');
            }

            // The limit applies before Trim. "  bob" with a limit of 4 becomes "  BO", then "BO".
            return new string(chars.ToArray()).Trim();
        }

        // One player per row: a heading per state present, then everyone in it.
        // Equal rows are ignored, so an unchanged list does not redraw.
        internal void SetEntries(List<(string Name, StandinKind Kind, int Percent)> entries)
        {
            var rows = new List<ListRow>();
            foreach (StandinKind kind in ListOrder)
            {
                bool any = false;
                foreach ((string Name, StandinKind Kind, int Percent) entry in entries)
                {
                    if (entry.Kind != kind)
                    {
                        continue;
                    }

                    if (!any)
                    {
                        rows.Add(new ListRow { Text = Heading(kind), Kind = StandinKind.Ready });
                        any = true;
                    }

                    string name = Clean(entry.Name, MaxNameLength);
                    // A name with nothing left after cleaning still gets a row, shown as "?".
                    if (name.Length == 0)
                    {
                        name = "?";
                    }

                    // Only downloading rows carry a percent, clamped the same way as SetPercent.
                    rows.Add(new ListRow
                    {
                        Text = kind == StandinKind.Downloading ? name + " " + Mathf.Clamp(entry.Percent, 0, 100) + "%" : name,
                        Kind = kind
                    });
                }
            }

            if (rows.Count > MaxListRows)
            {
                // Drop rows from the end, counting the players left out, and
                // leave no heading without players under it.
                int folded = 0;
                // Cut to one below the limit to leave room for the summary row. For example, a
                // heading with 6 players followed by a heading with 4 makes 12 rows. The last 4
                // players go (folded = 4), then the bare heading, and "+4 MORE" closes the list at
                // 8 rows.
                while (rows.Count > MaxListRows - 1)
                {
                    if (rows[rows.Count - 1].Kind != StandinKind.Ready)
                    {
                        folded++;
                    }

                    rows.RemoveAt(rows.Count - 1);
                }

                if (rows.Count > 0 && rows[rows.Count - 1].Kind == StandinKind.Ready)
                {
                    rows.RemoveAt(rows.Count - 1);
                }

                // Kind Waiting here only makes the row draw in TextColor rather than as a heading.
                rows.Add(new ListRow { Text = "+" + folded + " MORE", Kind = StandinKind.Waiting });
            }

            // The first call always draws, since outside list mode there is nothing to compare
            // against.
            if (_listMode && SameRows(rows))
            {
                return;
            }

            _rows.Clear();
            _rows.AddRange(rows);
            // Nothing in this class turns list mode off, so the progress view is not drawn again
            // after this.
            _listMode = true;
            Redraw();
        }

        private bool SameRows(List<ListRow> rows)
        {
            if (rows.Count != _rows.Count)
            {
                return false;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Text != _rows[i].Text || rows[i].Kind != _rows[i].Kind)
                {
                    return false;
                }
            }

            return true;
        }

        private void DrawList()
        {
            int rows = _rows.Count;
            if (rows == 0)
            {
                return;
            }

            int bottom = Mathf.RoundToInt(_height * 0.09f);
            // Rows share 82% of the height, with 9% margins top and bottom. At 1024 high with 8
            // rows, rowHeight is 105 and bottom is 92.
            int rowHeight = Mathf.RoundToInt(_height * 0.82f) / rows;

            // Starts at 1 because an empty row measures -1, which would make the divisor zero or
            // negative.
            int longestRow = 1;
            foreach (ListRow row in _rows)
            {
                longestRow = Mathf.Max(longestRow, row.Text.Length * 6 - 1);
            }
            // One scale for every row, set by the longest, so all rows share a letter size.
            int scale = Mathf.Min(
                Mathf.FloorToInt(_width * 0.86f / longestRow),
                Mathf.FloorToInt(rowHeight * 0.78f / 7));
            // Kept at least 1, unlike DrawCentered, so a long list is still drawn and FillRect
            // clips what overflows.
            scale = Mathf.Max(1, scale);

            for (int i = 0; i < rows; i++)
            {
                // First name at the top of the poster.
                int rowBottom = _height - bottom - (i + 1) * rowHeight;
                bool heading = _rows[i].Kind == StandinKind.Ready;
                DrawLine(_rows[i].Text, rowBottom, rowHeight, scale, heading ? Accent : TextColor);
            }
        }
    }
}

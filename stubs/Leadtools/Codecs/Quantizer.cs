// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry): reduces a frame to
// an 8-bit palettised bitmap for GIF and low-depth saves.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Leadtools.Codecs
{
    internal static class Quantizer
    {
        /// <summary>
        /// Exact colours when at most 256 are used (one entry kept for transparency, pixels with alpha
        /// below 128); otherwise the source palette, or a uniform 6x7x6 colour cube, with the nearest
        /// entry per pixel.
        /// </summary>
        public static Bitmap ToIndexed(Frame frame, RasterColor[] sourcePalette)
        {
            bool transparent = frame.Argb.Any(p => ((p >> 24) & 0xFF) < 128);
            int limit = transparent ? 255 : 256;
            var colours = new List<int>();
            var index = new Dictionary<int, int>();
            foreach (var p in frame.Argb)
            {
                if (((p >> 24) & 0xFF) < 128) continue;
                int rgb = p & 0xFFFFFF;
                if (index.ContainsKey(rgb)) continue;
                if (colours.Count == limit) { colours = null; break; }
                index[rgb] = colours.Count;
                colours.Add(rgb);
            }
            bool cube = false;
            if (colours == null)
            {
                index.Clear();
                if (sourcePalette != null && sourcePalette.Length <= limit)
                {
                    colours = sourcePalette.Select(c => c.ToArgb() & 0xFFFFFF).ToList();
                }
                else
                {
                    cube = true;
                    colours = new List<int>();
                    for (int r = 0; r < 6; r++)
                        for (int g = 0; g < 7; g++)
                            for (int b = 0; b < 6; b++)
                                colours.Add((r * 255 / 5 << 16) | (g * 255 / 6 << 8) | (b * 255 / 5));
                }
            }
            int transparentIndex = transparent ? colours.Count : -1;

            var bitmap = new Bitmap(frame.Width, frame.Height, PixelFormat.Format8bppIndexed);
            var palette = bitmap.Palette;
            for (int i = 0; i < palette.Entries.Length; i++)
            {
                palette.Entries[i] = i < colours.Count ? Color.FromArgb(colours[i] | unchecked((int)0xFF000000)) : Color.FromArgb(0, 0, 0, 0);
            }
            bitmap.Palette = palette;

            var rows = new byte[frame.Width];
            var data = bitmap.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            try
            {
                for (int y = 0; y < frame.Height; y++)
                {
                    for (int x = 0; x < frame.Width; x++)
                    {
                        int p = frame.Argb[y * frame.Width + x];
                        if (((p >> 24) & 0xFF) < 128)
                        {
                            rows[x] = (byte)transparentIndex;
                            continue;
                        }
                        int rgb = p & 0xFFFFFF;
                        if (!index.TryGetValue(rgb, out var i))
                        {
                            i = cube ? CubeIndex(rgb) : Nearest(colours, rgb);
                            index[rgb] = i;
                        }
                        rows[x] = (byte)i;
                    }
                    Marshal.Copy(rows, 0, data.Scan0 + y * data.Stride, frame.Width);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        static int CubeIndex(int rgb)
        {
            int r = (((rgb >> 16) & 0xFF) * 5 + 127) / 255;
            int g = (((rgb >> 8) & 0xFF) * 6 + 127) / 255;
            int b = ((rgb & 0xFF) * 5 + 127) / 255;
            return (r * 7 + g) * 6 + b;
        }

        static int Nearest(List<int> colours, int rgb)
        {
            int best = 0, bestDistance = int.MaxValue;
            for (int i = 0; i < colours.Count; i++)
            {
                int dr = ((colours[i] >> 16) & 0xFF) - ((rgb >> 16) & 0xFF);
                int dg = ((colours[i] >> 8) & 0xFF) - ((rgb >> 8) & 0xFF);
                int db = (colours[i] & 0xFF) - (rgb & 0xFF);
                int d = dr * dr + dg * dg + db * db;
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }
    }
}

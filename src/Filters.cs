/*
 * Image-editing helpers for a Windows Forms viewer, built around flat 32-bit ARGB pixel arrays.
 * Get turns a bitmap into an int array and Put turns one back into a new bitmap; Sharp and Whiten
 * work on the array in between, and BoxBlur runs Pass twice. MosaicLine locks its source once per
 * stroke and hands the locked data to Average for each grid cell, while a set owned by the caller
 * keeps a cell from being filled twice. FormatOf and Save turn a file extension into an encoder
 * and write the file, and FreeName picks a path that does not overwrite an existing file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace CyriTia
{
    internal partial class Viewer : Form, IMessageFilter
    {
        /// <summary>
        /// None is the first member, so a default Tool value is None.
        /// </summary>
        private enum Tool
        {
            None,
            Crop,
            Mosaic,
            Brush,
            Picker,
            Text
        }
    }
    /// <summary>
    /// A button that does not take focus when clicked: with Selectable turned off, focus stays on
    /// the control that already had it.
    /// </summary>
    internal class NoFocusButton : System.Windows.Forms.Button
    {
        public NoFocusButton() : base()
        {
            this.SetStyle(System.Windows.Forms.ControlStyles.Selectable, false);
        }
    }

    // ============================================================
    //  画像フィルタ(高速版)
    // ============================================================
    internal static class Filters
    {
        /// <summary>
        /// Locks the bitmap as Format32bppArgb, so GDI+ converts any source format. The result
        /// holds pixel (x, y) at y*Width + x as 0xAARRGGBB. Rows are copied one at a time from
        /// Scan0 + y*Stride, so padding at row ends is never copied.
        /// </summary>
        public static int[] Get(Bitmap b)
        {
            System.Drawing.Imaging.BitmapData d = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                int[] a = new int[b.Width * b.Height];
                for (int y = 0; y < b.Height; y++)
                    Marshal.Copy(d.Scan0 + y * d.Stride, a, y * b.Width, b.Width);
                return a;
            }
            finally
            {
                b.UnlockBits(d);
            }
        }
        /// <summary>
        /// Inverse of Get: the array must hold at least w*h pixels in the same row-major layout.
        /// The caller owns and disposes the returned bitmap.
        /// </summary>
        public static Bitmap Put(int[] a, int w, int h)
        {
            Bitmap b = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Imaging.BitmapData d = b.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < h; y++)
                    Marshal.Copy(a, y * w, d.Scan0 + y * d.Stride, w);
            }
            finally
            {
                b.UnlockBits(d);
            }

            return b;
        }

        // ボックスブラー(横・縦の移動平均を2パス)
        public static int[] BoxBlur(int[] src, int w, int h, int r)
        {
            // Horizontal then vertical moving averages give each pixel the mean of a (2r+1)×(2r+1)
            // square, with edge pixels repeated. The source array is left unchanged.
            int[] tmp = new int[src.Length];
            int[] dst = new int[src.Length];
            Pass(src, tmp, w, h, r, true);
            Pass(tmp, dst, w, h, r, false);
            return dst;
        }

        private static void Pass(int[] s, int[] d, int w, int h, int r, bool horiz)
        {
            // Each line is a row when horiz is true and a column otherwise. Lines write disjoint
            // entries of d, so they run in parallel without locking.
            var count = horiz ? h : w;
            var len = horiz ? w : h;
            System.Threading.Tasks.Parallel.For(0, count, (L) => {
                System.Func<int, int> idx = (i) => horiz ? L * w + i : i * w + L;
                long sa = 0, sr = 0, sg = 0, sb = 0;
                int cnt = 0;
                // Primes the window for position 0 by clamping indexes into 0..len-1. For r = 1
                // this reads positions 0, 0 and 1, so the edge pixel counts twice. cnt ends at
                // 2r+1 and stays there, because each later slide adds one sample and removes one.
                for (int k = -r; k <= r; k++)
                {
                    int p = Math.Max(0, Math.Min(len - 1, k));
                    int c = s[idx(p)];
                    sa += (c >> 24) & 0xFF; sr += (c >> 16) & 0xFF; sg += (c >> 8) & 0xFF; sb += c & 0xFF;
                    cnt++;
                }
                for (int i = 0; i < len; i++)
                {
                    // The sums are shifted as longs and then cast, which keeps the low 32 bits: an
                    // alpha of 255 yields a negative int, matching Get's layout. Division
                    // truncates.
                    d[idx(i)] = (int)(((sa / cnt) << 24) | ((sr / cnt) << 16) | ((sg / cnt) << 8) | (sb / cnt));
                    // The window for i+1 spans i+1-r..i+1+r, so i-r leaves and i+r+1 enters. Both
                    // are clamped, which keeps the repeated edge samples consistent with the
                    // priming loop.
                    int out1 = s[idx(Math.Max(0, i - r))];
                    int in1 = s[idx(Math.Min(len - 1, i + r + 1))];
                    sa += ((in1 >> 24) & 0xFF) - ((out1 >> 24) & 0xFF);
                    sr += ((in1 >> 16) & 0xFF) - ((out1 >> 16) & 0xFF);
                    sg += ((in1 >> 8) & 0xFF) - ((out1 >> 8) & 0xFF);
                    sb += (in1 & 0xFF) - (out1 & 0xFF);
                }
            });
        }

        // シャープ(アンシャープマスク)、負の値ならぼかし
        public static Bitmap Sharp(Bitmap b, int v)
        {
            int w = b.Width, h = b.Height;
            int[] src = Get(b);
            if (v < 0)
            {
                // The radius scales with both strength and image size: v = -3 on a 3000-pixel long
                // side gives 3*3000/1500 = 6. Two box blurs in a row give a smoother falloff than
                // one.
                int r = Math.Max(1, (int)Math.Round(-v * Math.Max(w, h) / 1500.0));
                return Put(BoxBlur(BoxBlur(src, w, h, r), w, h, r), w, h);
            }
            // Integer division: a 3000-pixel long side gives radius 2, and anything under 3000
            // gives 1.
            int[] blur = BoxBlur(src, w, h, Math.Max(1, Math.Max(w, h) / 1500));
            // v = 0 makes k zero, so the output equals the input even though the blur was
            // computed.
            double k = v * 0.35;
            int[] outp = new int[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                int c = src[i], bl = blur[i];
                System.Func<int, int> ch = delegate (int sh) {
                    int o = (c >> sh) & 0xFF, bb = (bl >> sh) & 0xFF;
                    // Pushes each channel away from its blurred value. With v = 2, k = 0.7; o =
                    // 100 and bb = 90 give 100 + 0.7*10 = 107, clamped to 0..255.
                    return Math.Max(0, Math.Min(255, (int)(o + k * (o - bb))));
                };
                // Alpha is copied unchanged; only R, G and B are sharpened.
                outp[i] = (int)(c & 0xFF000000) | (ch(16) << 16) | (ch(8) << 8) | ch(0);
            }
            return Put(outp, w, h);
        }

        // 白とびしそうな色だけ真っ白へ
        public static Bitmap Whiten(Bitmap b)
        {
            int[] a = Get(b);
            for (int i = 0; i < a.Length; i++)
            {
                int c = a[i];
                // All three of R, G and B must be at least 242: (250,245,243) becomes pure white,
                // while (250,241,255) is left alone. Alpha is kept.
                if (((c >> 16) & 0xFF) >= 242 && ((c >> 8) & 0xFF) >= 242 && (c & 0xFF) >= 242) a[i] = c | unchecked((int)0x00FFFFFF);
            }
            return Put(a, b.Width, b.Height);
        }

        // 長辺指定でリサイズ
        public static Bitmap ResizeLong(Bitmap b, int longSide)
        {
            // The long side is never below 16.
            longSide = Math.Max(16, longSide);
            // One scale factor from the longer side keeps the aspect ratio. For 4000×3000 and
            // longSide 1000, s = 0.25 gives 1000×750; a smaller source is scaled up the same way.
            double s = (double)longSide / Math.Max(b.Width, b.Height);
            int w = Math.Max(1, (int)Math.Round(b.Width * s)), h = Math.Max(1, (int)Math.Round(b.Height * s));
            Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(bmp))
            {
                System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes();
                try
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // Mirrored wrapping gives the bicubic filter image pixels to sample past the
                    // borders, instead of empty ones that would darken the edges.
                    ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(b, new System.Drawing.Rectangle(0, 0, w, h), 0, 0, b.Width, b.Height, System.Drawing.GraphicsUnit.Pixel, ia);
                }
                finally
                {
                    ia.Dispose();
                }
            }

            // The caller owns the new bitmap; b is not disposed.
            return bmp;
        }

        // モザイク線分
        public static void MosaicLine(Bitmap dst, Bitmap src, Point a, Point b, float rad, int n, HashSet<long> done)
        {
            // Brush centres are spaced about rad/2 apart along a→b, and never closer than 1 pixel.
            // With len 100 and rad 20, steps = 10, so 11 points are visited including both ends.
            double len = Math.Sqrt((b.X - a.X) * (double)(b.X - a.X) + (b.Y - a.Y) * (double)(b.Y - a.Y));
            int steps = Math.Max(1, (int)(len / Math.Max(1f, rad / 2)));

            // The whole source is locked once for the stroke: libgdiplus writes a locked part back
            // at (0, 0) on unlock, so a cell is read at its offset, never locked alone.
            var sd = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(dst))
                {
                    for (int t = 0; t <= steps; t++)
                    {
                        double cx = a.X + (b.X - a.X) * (double)t / steps, cy = a.Y + (b.Y - a.Y) * (double)t / steps;
                        // Grid cells are n×n and aligned to multiples of n from the image origin.
                        // This loop covers every cell row touched by the brush's bounding square,
                        // and n must not be zero.
                        for (int by = (int)Math.Floor((cy - rad) / n), loopTo = (int)Math.Floor((cy + rad) / n); by <= loopTo; by++)
                        {
                            for (int bx = (int)Math.Floor((cx - rad) / n), loopTo1 = (int)Math.Floor((cx + rad) / n); bx <= loopTo1; bx++)
                            {
                                double dx = bx * n + n / 2.0, dy = by * n + n / 2.0;
                                // A cell is painted when its centre lies within rad + n/2 of the
                                // brush point, so partly covered cells on the rim are included.
                                if ((dx - cx) * (dx - cx) + (dy - cy) * (dy - cy) > (rad + n / 2.0) * (rad + n / 2.0))
                                    continue;
                                // Cells along the right and bottom edges are clipped to the image,
                                // and cells wholly outside it are skipped. Average therefore only
                                // ever receives a rectangle inside the bitmap.
                                Rectangle cell = Rectangle.Intersect(new Rectangle(bx * n, by * n, n, n), new Rectangle(0, 0, dst.Width, dst.Height));
                                if (cell.Width <= 0 || cell.Height <= 0)
                                    continue;
                                // bx fills the high 32 bits and by the low 32. Casting by to uint
                                // stops a negative value from sign-extending over bx. The low bits
                                // of the shifted bx are zero, so XOR acts as OR.
                                long key = (long)bx << 32 ^ (uint)by;
                                // done lives across calls, so overlapping points within one stroke
                                // fill each cell only once.
                                if (done.Add(key))
                                {
                                    var p = Average(sd, cell);
                                    System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(p);
                                    try
                                    {
                                        g.FillRectangle(brush, cell);
                                    }
                                    finally
                                    {
                                        brush.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                src.UnlockBits(sd);
            }
        }
        public static Color Average(System.Drawing.Imaging.BitmapData d, Rectangle r)
        {
            // d is the whole bitmap, locked as 32-bit ARGB, so each row is read from the cell's
            // offset. The rect must be non-empty and inside the bitmap; MosaicLine makes sure of
            // this before calling.
            long sr = 0, sg = 0, sb = 0, sa = 0;
            int[] row = new int[r.Width];
            for (int y = 0; y < r.Height; y++)
            {
                // Each pixel is 4 bytes, so a row starts r.X*4 bytes into the locked scanline.
                Marshal.Copy(d.Scan0 + (r.Y + y) * d.Stride + r.X * 4, row, 0, r.Width);
                foreach (int c in row)
                {
                    sa += (c >> 24) & 0xFF;
                    sr += (c >> 16) & 0xFF;
                    sg += (c >> 8) & 0xFF;
                    sb += c & 0xFF;
                }
            }
            long n = (long)r.Width * r.Height;
            // Each channel, alpha included, is the truncated mean over every pixel in the
            // rectangle.
            return Color.FromArgb((int)(sa / n), (int)(sr / n), (int)(sg / n), (int)(sb / n));
        }

        // テキストを画像に焼き込む
        public static void DrawText(Bitmap b, Point at, string text, int size, Color col, bool edge, int shape)
        {
            using (Graphics g = Graphics.FromImage(b))
            {
                // The FontFamily constructor throws ArgumentException if this font is not
                // installed.
                using (FontFamily fam = new FontFamily("Yu Gothic UI"))
                {
                    using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        System.Drawing.StringFormat sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                        try
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                            // Style 1 is bold. The StringFormat centres the text on at, and size
                            // is taken in image pixels.
                            path.AddString(text, fam, 1, size, at, sf);
                            RectangleF bd = path.GetBounds();
                            if (shape > 0)
                            {
                                // The padding grows with text size: size 40 gives m = 18, which
                                // adds 18 pixels on each side and 14.4 above and below the text
                                // bounds.
                                float m = size * 0.45f;
                                RectangleF bgr = new RectangleF(bd.X - m, bd.Y - m * 0.8f, bd.Width + m * 2, bd.Height + m * 1.6f);
                                using (System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath())
                                {
                                    // 1 draws an enlarged ellipse; any other positive value draws
                                    // a rounded rectangle whose corner arcs are 35% of the shorter
                                    // side.
                                    if (shape == 1)
                                    {
                                        gp.AddEllipse(bgr.X - m * 0.4f, bgr.Y - m * 0.3f, bgr.Width + m * 0.8f, bgr.Height + m * 0.6f);
                                    }
                                    else
                                    {
                                        float rr = Math.Min(bgr.Width, bgr.Height) * 0.35f;
                                        gp.AddArc(bgr.X, bgr.Y, rr, rr, 180, 90);
                                        gp.AddArc(bgr.Right - rr, bgr.Y, rr, rr, 270, 90);
                                        gp.AddArc(bgr.Right - rr, bgr.Bottom - rr, rr, rr, 0, 90);
                                        gp.AddArc(bgr.X, bgr.Bottom - rr, rr, rr, 90, 90);
                                        gp.CloseFigure();
                                    }
                                    // The white background and its black border are drawn first,
                                    // so the text sits on top of them.
                                    g.FillPath(Brushes.White, gp);
                                    using (Pen f = new Pen(Color.Black, Math.Max(2f, size / 16f)))
                                        g.DrawPath(f, gp);
                                }
                            }
                            if (edge)
                            {
                                // A light text colour (brightness above 0.5) gets a black outline
                                // and a dark one gets white. The stroke is drawn before the fill,
                                // so the fill covers its inner half.
                                using (Pen p = new Pen(col.GetBrightness() > 0.5 ? Color.Black : Color.White, Math.Max(2f, size / 10f)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                                    g.DrawPath(p, path);
                            }
                            System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(col);
                            try
                            {
                                g.FillPath(br, path);
                            }
                            finally
                            {
                                br.Dispose();
                            }
                        }
                        finally
                        {
                            sf.Dispose();
                        }
                    }
                }
            }
        }
        public static System.Drawing.Imaging.ImageFormat FormatOf(string ext)
        {
            // The match is case-sensitive and needs the leading dot. Unknown extensions return
            // null, which callers must handle before calling Save.
            switch (ext)
            {
                case ".jpg":
                case ".jpeg":
                case ".jpe":
                case ".jfif":
                    {
                        return System.Drawing.Imaging.ImageFormat.Jpeg;
                    }

                case ".png":
                    {
                        return System.Drawing.Imaging.ImageFormat.Png;
                    }

                case ".bmp":
                case ".dib":
                    {
                        return System.Drawing.Imaging.ImageFormat.Bmp;
                    }

                case ".gif":
                    {
                        return System.Drawing.Imaging.ImageFormat.Gif;
                    }

                case ".tif":
                case ".tiff":
                    {
                        return System.Drawing.Imaging.ImageFormat.Tiff;
                    }

                default:
                    {
                        return null;
                    }
            }
        }
        public static void Save(Bitmap b, string path, System.Drawing.Imaging.ImageFormat fmt)
        {
            // fmt must not be null because its Guid is read first. Comparing Guids matches a JPEG
            // format even when it is a different ImageFormat instance; every other format uses the
            // default encoder.
            if (fmt.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid) { b.Save(path, fmt); return; }
            // First throws if no JPEG encoder is installed.
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);

            System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters(1);
            try
            {
                // Saves JPEG at quality 95.
                ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
                b.Save(path, codec, ep);
            }
            finally
            {
                ep.Dispose();
            }
        }

        // 別名(上書きしない)
        public static string FreeName(string p)
        {
            // Returns p itself when no file exists there.
            if (!File.Exists(p)) return p;
            string dir = Path.GetDirectoryName(p), name = Path.GetFileNameWithoutExtension(p), ext = Path.GetExtension(p);
            // Tries "name (2).ext", "name (3).ext" and so on, and returns the first that does not
            // exist. If photo.jpg and photo (2).jpg both exist, the result is photo (3).jpg.
            for (int i = 2; ; i++) { string np = Path.Combine(dir, name + " (" + i + ")" + ext); if (!File.Exists(np)) return np; }
        }
    }
}

/*
 * Pure rules that touch neither screen nor files: natural name sorting, telling kinds apart by
 * extension, index stepping, zoom and pan arithmetic, title text, decode size, EXIF orientation
 * and GPS degrees. The extension tables are the only state, so each result depends on the
 * arguments alone. In Fit, Clamp and Anchor an offset is the screen position of the picture's left
 * or top edge, and a size is the picture's shown extent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace CyriTia
{
    // 画面や ファイルに 触らない 決まりごと（並べ方・拡大率・タイトル・向き）
    internal static class Logic
    {
        static readonly string[] Images =
            { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".dib", ".gif", ".tif", ".tiff", ".ico", ".webp", ".heic", ".heif" };
        static readonly string[] Videos =
            { ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".mpg", ".mpeg", ".3gp", ".asf", ".m2ts", ".ts" };

        public static readonly string[] AllExts = Images.Concat(Videos).ToArray();

        /// <summary>
        /// GetExtension takes only the last dot, so "x.tar.JPG" gives ".jpg"; a name without a dot
        /// matches no table, and a null name throws on ToLowerInvariant.
        /// </summary>
        static string Ext(string name) { return Path.GetExtension(name).ToLowerInvariant(); }
        public static bool IsImage(string name) { return Images.Contains(Ext(name)); }
        public static bool IsVideo(string path) { return Videos.Contains(Ext(path)); }
        public static bool IsMedia(string path) { return IsImage(path) || IsVideo(path); }
        public static bool IsZip(string path) { return Ext(path) == ".zip" || Ext(path) == ".cbz"; }

        // エクスプローラーと 同じ 並べ方: 数字の 並びは 数として くらべる（2 → 10）
        public static List<string> Sort(IEnumerable<string> names)
        {
            // List.Sort is unstable, so names that Natural ties, such as "a.png" and "A.png", can
            // come out in either order.
            var l = names.ToList();
            l.Sort(Natural);
            return l;
        }

        /// <summary>
        /// Digit runs found in both strings compare as numbers, and everything else compares one
        /// case-folded character at a time: "b1" against "B2" ties on b, then 1 &lt; 2.
        /// </summary>
        static int Natural(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are dropped, so "02" ties "2"; a longer run is then the larger
                    // number, and no integer parse can overflow.
                    string x = a.Substring(si, i - si).TrimStart('0'), y = b.Substring(sj, j - sj).TrimStart('0');
                    int c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one side runs out, the one with fewer characters left comes first, so "a" sorts
            // before "a1".
            return (a.Length - i).CompareTo(b.Length - j);
        }

        public static int Step(int idx, int delta, int count, bool wrap)
        {
            if (count < 1) return -1;
            int n = idx + delta;
            // The double modulo turns negatives round: idx 0, delta -1, count 3 gives (-1 % 3 + 3)
            // % 3 = 2. Without wrap, n is clamped to 0..count-1, and an empty list gives -1.
            return wrap ? (n % count + count) % count : Math.Max(0, Math.Min(count - 1, n));
        }

        // 全体が 見える 倍率（小さい 画像は 100% のまま）
        public static double Fit(Size image, Size view)
        {
            return Math.Min(1.0, Math.Min((double)view.Width / image.Width, (double)view.Height / image.Height));
        }

        // 収まれば 真ん中、はみ出すなら 余白が 出ない 範囲に
        public static int Clamp(int off, int size, int view)
        {
            // A picture 300 wide in a view of 1000 sits at 350 whatever off was; one 2000 wide
            // keeps off within -1000..0, so no margin shows.
            return size <= view ? (view - size) / 2 : Math.Max(view - size, Math.Min(0, off));
        }

        // at の 下の 点を 動かさずに 倍率を 変える
        public static int Anchor(int off, int at, double oldZoom, double newZoom)
        {
            // The picture point under at is (at - off) / oldZoom, and this offset keeps it there
            // at newZoom: off 0, at 100, zoom 1 to 2 gives -100.
            return (int)Math.Round(at - (at - off) * newZoom / oldZoom);
        }

        public static double ZoomIn(double z) { return z * 1.25; }
        public static double ZoomOut(double z) { return z / 1.25; }

        public static string Title(string name, int idx, int count, Size px, long bytes, double zoom)
        {
            var L = new List<string> { name, (idx + 1) + " / " + count, px.Width + " × " + px.Height };
            // A size of zero or less is left out. Under 1 MiB the KB figure rounds up (3000 bytes:
            // 4023 / 1024 = 3 KB); above that, MB is shown with one decimal in the current
            // culture's format.
            if (bytes > 0) L.Add(bytes < 1048576 ? (bytes + 1023) / 1024 + " KB" : (bytes / 1048576.0).ToString("0.0") + " MB");
            L.Add(Math.Round(zoom * 100) + "%");
            return string.Join("  ", L) + " - ネコビューア";
        }

        // 画面に 収まる 大きさで 読む（縦横比は そのまま）
        public static Size DecodeSize(Size px, Size screen, bool full)
        {
            if (full || (px.Width <= screen.Width && px.Height <= screen.Height)) return px;
            // This only ever shrinks: 6000×4000 on 1080×1920 gives k = min(0.18, 0.48), so
            // 1080×720. Max(1, …) stops a very thin side from rounding to 0.
            double k = Math.Min((double)screen.Width / px.Width, (double)screen.Height / px.Height);
            return new Size(Math.Max(1, (int)Math.Round(px.Width * k)), Math.Max(1, (int)Math.Round(px.Height * k)));
        }

        // EXIF の 向き → 右回りの 角度。鏡映（2・4・5・7）は 回してから 左右を 返す
        public static int Rotate(int orient)
        {
            switch (orient)
            {
                case 3: case 4: return 180;
                case 5: case 6: return 90;
                case 7: case 8: return 270;
                default: return 0;
            }
        }

        public static bool Flip(int orient) { return orient == 2 || orient == 4 || orient == 5 || orient == 7; }

        public static double Deg(double degrees, double minutes, double seconds, string reference)
        {
            double v = degrees + minutes / 60 + seconds / 3600;
            // 35° 30′ 45″ gives 35.5125; only an exact "S" or "W" negates.
            return reference == "S" || reference == "W" ? -v : v;
        }
    }
}

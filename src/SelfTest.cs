/*
 * Runs an end-to-end self-check of the viewer's image handling and prints one OK or NG line per
 * check, counting failures in a static counter. MakePhoto builds synthetic test images with an
 * optional EXIF orientation tag. Peek decodes them through Wic.Load at a 1920x1080 screen size.
 * Run chains these with Wic.SaveRotation, zip listing, recycle-bin restore and the Filters and
 * Viewer tone routines inside a fresh scratch folder. Several checks depend on earlier steps, such
 * as reading big.jpg again after its rotation was saved, and Run returns 0 only when no check
 * failed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing;

namespace CyriTia
{
    internal static class SelfTest
    {
        /// <summary>
        /// Failure count shared by every Ok call; it is static and never reset, so a second Run in
        /// the same process also reports the failures of the first.
        /// </summary>
        static int ng;

        /// <summary>
        /// Prints the check with an OK or NG prefix and counts it as failed when c is false; the
        /// run carries on either way.
        /// </summary>
        static void Ok(bool c, string w)
        {
            Console.WriteLine((c ? "OK " : "NG ") + w);
            if (!c) ng++;
        }

        /// <summary>
        /// Draws an asymmetric scene (vertical gradient, sun at upper right, mountains, "UP" in the
        /// top-left corner) so a wrong turn or mirror changes what is seen, then saves it in fmt.
        /// An orient above zero is stored as the orientation tag, and zero writes no tag at all.
        /// </summary>
        public static void MakePhoto(string path, int w, int h, int orient, ImageFormat fmt)
        {
            using (var bmp = new Bitmap(w, h))
            using (var gg = Graphics.FromImage(bmp))
            {
                using (var b1 = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, w, h), Color.FromArgb(120, 180, 240),
                    Color.FromArgb(255, 220, 170), 90f))
                    gg.FillRectangle(b1, 0, 0, w, h);
                gg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var sun = new SolidBrush(Color.FromArgb(250, 190, 60)))
                    gg.FillEllipse(sun, w * .68f, h * .15f, h * .22f, h * .22f);
                using (var mt = new SolidBrush(Color.FromArgb(70, 110, 90)))
                    gg.FillPolygon(mt, new[] {
                        new PointF(0, h), new PointF(w * .30f, h * .45f), new PointF(w * .55f, h * .8f),
                        new PointF(w * .75f, h * .55f), new PointF(w, h * .9f), new PointF(w, h) });
                using (var f = new Font("Arial", h / 12f, FontStyle.Bold))
                    gg.DrawString("UP", f, Brushes.White, w * .05f, h * .05f);

                if (orient > 0)
                {
                    // PropertyItem has no public constructor, so an uninitialized instance is
                    // created and every field it needs is filled in by hand.
                    var p = FormatterServices.GetUninitializedObject(typeof(System.Drawing.Imaging.PropertyItem))
                                as System.Drawing.Imaging.PropertyItem;
                    // Tag 274 is the EXIF orientation tag, stored as one 16-bit SHORT value (type
                    // 3, two bytes).
                    p.Id = 274; p.Type = 3; p.Len = 2;
                    // On a little-endian machine orient 6 becomes the two bytes 6, 0.
                    p.Value = BitConverter.GetBytes((ushort)orient);
                    bmp.SetPropertyItem(p);
                }
                // JPEG goes through its encoder explicitly to fix quality at 85; other formats use
                // the default encoder for fmt.
                if (fmt == ImageFormat.Jpeg)
                {
                    var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                              .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var q = new System.Drawing.Imaging.EncoderParameters(1);
                    q.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                    bmp.Save(path, enc, q);
                }
                else
                {
                    bmp.Save(path, fmt);
                }
            }
        }

        /// <summary>
        /// Decodes the file as if for a 1920x1080 screen and returns its metadata, with bmp set to
        /// the size of the scaled, upright bitmap. The file is read into memory first, so no handle
        /// stays open while later steps rewrite it.
        /// </summary>
        static Info Peek(string path, out Size bmp)
        {
            Info inf;
            using (var ms = new MemoryStream(File.ReadAllBytes(path)))
            using (var bd = Wic.Load(ms, new Size(1920, 1080), false, out inf))
                bmp = bd.Size;
            return inf;
        }

        public static int Run(string tmpRoot)
        {
            string d = Path.Combine(tmpRoot, "solsavik-viewer-test");
            // Removing the folder first keeps leftovers from an earlier run out of the checks.
            if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(d);

            string big = Path.Combine(d, "big.jpg");
            // 6000x4000 pixels stored landscape with orientation 6, which must be shown portrait.
            MakePhoto(big, 6000, 4000, 6, ImageFormat.Jpeg);
            Size ps;
            // The time is only printed in the message, never checked.
            var sw = Stopwatch.StartNew();
            var inf = Peek(big, out ps);
            long ms = sw.ElapsedMilliseconds;
            // Load reports Px in display orientation, so the landscape 6000x4000 data is expected
            // as 4000x6000.
            Ok(inf.Orient == 6 && inf.Px == new Size(4000, 6000),
               "2400万画素・縦向き(6) を読む: " + inf.Px + " orient=" + inf.Orient);
            // 720x1080 is the upright image fitted to the 1080-pixel screen height, that is
            // 4000x6000 scaled by 0.18.
            Ok(ps == new Size(720, 1080), "画面の大きさに縮めて読む: " + ps + "（" + ms + "ms）");

            // Rotating this tagged JPEG is expected to rewrite only its orientation tag, so the
            // file size may change by fewer than 64 bytes.
            long size0 = new FileInfo(big).Length;
            string err = Wic.SaveRotation(big, 90);
            Ok(err == "", "JPEG の回転を保存（向きの印だけ）");
            var inf2 = Peek(big, out ps);
            // Another 90 degrees on top of orientation 6 gives 180 degrees, orientation 3, and
            // since the stored data is still 6000x4000, Px is no longer swapped.
            Ok(inf2.Orient == 3 && inf2.Px == new Size(6000, 4000),
               "保存後は 180°: orient=" + inf2.Orient + " " + inf2.Px);
            Ok(Math.Abs(new FileInfo(big).Length - size0) < 64, "画素はそのまま（大きさ " + size0 + "→" + new FileInfo(big).Length + "）");

            string notag = Path.Combine(d, "notag.jpg");
            // With orient 0 no tag is written, so this checks that a turn still succeeds without
            // an existing orientation entry and makes 640x480 show as 480x640.
            MakePhoto(notag, 640, 480, 0, ImageFormat.Jpeg);
            err = Wic.SaveRotation(notag, 90);
            Ok(err == "", "向きの印が無い JPEG も回せる");
            Peek(notag, out ps);
            Ok(ps == new Size(480, 640), "縦長になった: " + ps);

            string png = Path.Combine(d, "a.png");
            MakePhoto(png, 300, 200, 0, ImageFormat.Png);
            // PNG has no such tag, so its pixels are turned and re-encoded, and SaveRotation
            // returns "re" instead of an empty string.
            err = Wic.SaveRotation(png, 270);
            Ok(err == "re", "PNG を回して保存");
            Peek(png, out ps);
            Ok(ps == new Size(200, 300), "PNG も縦長: " + ps);

            // The archive holds names whose text order differs from their numeric order, plus a
            // __MACOSX resource entry that the listing must drop.
            string zp = Path.Combine(d, "pics.zip");
            using (var za = System.IO.Compression.ZipFile.Open(zp, ZipArchiveMode.Create))
            {
                System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(za, png, "10.png");
                System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(za, notag, "2.jpg");
                // CreateEntry writes a zero-length entry, which the Length > 0 filter removes as
                // well as the prefix check.
                za.CreateEntry("__MACOSX/._2.jpg");
            }
            using (var za = System.IO.Compression.ZipFile.OpenRead(zp))
            {
                // Logic.Sort is expected to compare embedded numbers by value, because a plain
                // ordinal sort would put 10.png before 2.jpg.
                var lst = Logic.Sort(za.Entries.Where(
                    en => en.Length > 0 && Logic.IsImage(en.FullName)
                       && !en.FullName.StartsWith("__MACOSX")).Select(en => en.FullName));
                Ok(string.Join(",", lst) == "2.jpg,10.png", "ZIP の中を数字の順に: " + string.Join(",", lst));
            }

            string probe = Path.Combine(d, "del-test.png");
            MakePhoto(probe, 40, 30, 0, ImageFormat.Png);
            // Deletion goes through the shell recycle bin so Recycle.Restore has something to
            // bring back; OnlyErrorDialogs suppresses confirmation prompts.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(probe,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            Ok(!File.Exists(probe), "ごみ箱へ移した");
            Ok(Recycle.Restore(probe), "Ctrl+Z でごみ箱から戻した");
            // Cleanup errors are ignored so they never count as failures.
            try { File.Delete(probe); } catch (Exception) { }

            // Three files are recycled in a row and restored newest first, the order an undo stack
            // takes; the message numbers the restores 1 to 3.
            var made = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 3; i++)
            {
                string p = Path.Combine(d, "del-many-" + i + ".png");
                MakePhoto(p, 40, 30, 0, ImageFormat.Png);
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(p,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                made.Add(p);
            }
            for (int i = made.Count - 1; i >= 0; i--)
                Ok(Recycle.Restore(made[i]) && File.Exists(made[i]),
                   "続けて戻す " + (made.Count - i) + " 回目");
            foreach (string p in made) { try { File.Delete(p); } catch (Exception) { } }

            // Test bitmap: left half (x 0 to 99) pure black, right half gray 250, giving one sharp
            // vertical edge at x = 100.
            using (var src = new Bitmap(200, 100, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(src))
                {
                    g.Clear(Color.FromArgb(250, 250, 250));
                    g.FillRectangle(Brushes.Black, 0, 0, 100, 100);
                }
                // Whiten is expected to push the near-white side to pure white while black stays
                // black.
                using (var w = Filters.Whiten(src))
                {
                    Color c1 = w.GetPixel(150, 50), c0 = w.GetPixel(50, 50);
                    Ok(c1.ToArgb() == Color.White.ToArgb() && c0.R == 0, "");
                }

                // Long side 200 scaled to 100 keeps the 2:1 ratio, so the result is 100x50.
                using (var r = Filters.ResizeLong(src, 100))
                    Ok(r.Width == 100 && r.Height == 50, "大きさ：長い辺 100 → " + r.Width + "x" + r.Height);

                // A negative amount acts as a blur, so the pixel on the edge at x = 100 must land
                // between the values of the two sides.
                using (var b = Filters.Sharp(src, -5))
                {
                    Color mid = b.GetPixel(100, 50);
                    Ok(mid.R > 10 && mid.R < 245, "ぼかし：境目が 中間の 色に " + mid.R);
                }
                // A positive amount sharpens, and pixels far from the edge at x = 10 and x = 190
                // must keep their values.
                using (var s = Filters.Sharp(src, 5))
                {
                    Color flat = s.GetPixel(10, 50);
                    Ok(flat.R == 0 && !(s.GetPixel(190, 50).R < 250), "くっきり：平らな 所は そのまま");
                }

                // At saturation -100 the first two entries of the first row must be equal, as a
                // black-and-white matrix needs.
                var cm = Viewer.ToneMatrix(0, 0, -100, 0);
                Ok(Math.Abs(cm[0, 0] - cm[0, 1]) < 1e-4, "彩度 -100 で 白黒の 行列");
                using (var m = (Bitmap)src.Clone())
                {
                    // Start and end are both the edge point, and the cell covering x = 100 should
                    // average black and gray 250 to about 125, hence the 100 to 160 range.
                    Filters.MosaicLine(m, src, new Point(100, 50), new Point(100, 50), 20f, 8,
                                       new System.Collections.Generic.HashSet<long>());
                    Color c = m.GetPixel(100, 50);
                    Ok(c.R > 100 && c.R < 160, "モザイク：境目の マスが 平均の 色に " + c.R);
                }

                using (var t = (Bitmap)src.Clone())
                {
                    // Passes if either the anchor pixel or the one 10 pixels above changed, since
                    // where the glyph's strokes fall around the point is not fixed.
                    Filters.DrawText(t, new Point(150, 50), "A", 40, Color.Red, true, 1);
                    Ok(t.GetPixel(150, 50) != src.GetPixel(150, 50)
                       || t.GetPixel(150, 40) != src.GetPixel(150, 40), "文字入れ：描けた");
                }

                string dst = Path.Combine(d, "save-test.jpg");
                Filters.Save(src, dst, ImageFormat.Jpeg);
                Ok(File.Exists(dst) && new FileInfo(dst).Length > 0, "JPEG で 保存");
                // FreeName must return a different path once dst exists on disk.
                Ok(Filters.FreeName(dst) != dst, "同じ 名前が あれば 別の 名前に");
                try { File.Delete(dst); } catch (Exception) { }
            }

            Console.WriteLine(ng == 0 ? "OK selftest" : "NG selftest " + ng);
            return ng == 0 ? 0 : 1;
        }
    }
}

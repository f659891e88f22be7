/*
 * Window tests of the edit panel, plus plain tests of the filter functions. Each window test makes
 * a solid picture in a fresh temporary folder, opens it in a TestViewer and presses E. It then
 * presses panel buttons by label and sends mouse events at picture points mapped through At,
 * checking the edit bitmap ebase, the title, the message and the files written. Done clears dirty
 * before disposing, so the viewer closes as though nothing were left unsaved. FilterTests call
 * Viewer.ToneMatrix and Filters directly, with no window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyriTia.Tests
{
    // The edit panel, through Viewer with a picture open and the panel on (E)
    [Collection("forms")]
    public class EditTests
    {
        /// <summary>
        /// Asserting ebase here fails early if E did not load the picture into the panel; the path
        /// comes out for tests that check files.
        /// </summary>
        static TestViewer Editing(string name, int w, int h, Color c, out string path)
        {
            path = Pics.Make(Pics.Dir(), name, w, h, c);
            var v = new TestViewer();
            v.Open(path);
            v.Key(Keys.E);
            Assert.NotNull(v.Base);
            return v;
        }

        static void Done(TestViewer v) { v.Set("dirty", false); v.Dispose(); }

        [Fact]
        public void SepiaAndBlackAndWhiteTone()
        {
            string p;
            var v = Editing("a.png", 40, 30, Color.FromArgb(40, 90, 200), out p);
            v.Press("セピア");
            Color c = v.Base.GetPixel(5, 5);
            Assert.True(c.R > c.G && c.G > c.B, c.ToString());
            v.Press("白黒");
            Assert.Equal(-100, (int)v.Get("sat"));
            // 白黒 is checked through the sat field and the rendered img rather than ebase; a
            // channel difference of 1 allows for rounding.
            v.Call("Render");
            c = v.Img.GetPixel(5, 5);
            Assert.True(Math.Abs(c.R - c.B) <= 1 && Math.Abs(c.R - c.G) <= 1, c.ToString());
            // A slider moved just before another edit, with its render still to come
            ((TrackBar)v.Get("tBright")).Value = 100;
            v.Press("⇆");
            // ⇆ must first fold the pending brightness into ebase, so this pixel's red ends over
            // 100 above the grey; flipping a flat colour alone could not change it.
            Assert.True(v.Base.GetPixel(5, 5).R > c.R + 100, v.Base.GetPixel(5, 5) + " " + c);
            Done(v);
        }

        [Fact]
        public void CropWithARatioThenEnterLeavesThatRatio()
        {
            string p;
            var v = Editing("a.png", 400, 300, Color.Green, out p);
            v.Press("範囲を えらぶ");
            // Index 4 of the ratio box is expected to be 16:9: the 320-wide drag keeps its width
            // and the height becomes 180, since 320 / 180 = 16 / 9.
            v.Find<ComboBox>("自由").SelectedIndex = 4;
            Point a = v.At(20, 20), b = v.At(340, 60);
            v.Down(a.X, a.Y); v.Hover(b.X, b.Y); v.Up(b.X, b.Y);
            v.Key(Keys.Return);
            Assert.Equal(new Size(320, 180), v.Base.Size);
            Assert.StartsWith("a.png  1 / 1  320 × 180", v.Text);
            Done(v);
        }

        [Fact]
        public void ResizeTurnFlipUndoAndRedo()
        {
            string p;
            var v = Editing("a.png", 40, 20, Color.White, out p);
            // An 8×8 black corner marks the top left, so turns and flips can be traced.
            using (var g = Graphics.FromImage(v.Base)) g.FillRectangle(Brushes.Black, 0, 0, 8, 8);
            v.Press("半分");
            Assert.Equal(new Size(20, 10), v.Base.Size);
            v.Press("↻ 右へ");
            Assert.Equal(new Size(10, 20), v.Base.Size);
            // Halving leaves a 4×4 black corner in 20×10; turning right moves it to the top right
            // of 10×20, so (9, 0) is dark.
            Assert.True(v.Base.GetPixel(9, 0).R < 128);
            v.Press("⇆");
            Assert.True(v.Base.GetPixel(0, 0).R < 128);
            v.Key(Keys.Control | Keys.Z);
            v.Key(Keys.Control | Keys.Z);
            // Two undos take back the flip and the turn; one redo brings the turn back.
            Assert.Equal(new Size(20, 10), v.Base.Size);
            v.Key(Keys.Control | Keys.Y);
            Assert.Equal(new Size(10, 20), v.Base.Size);
            Done(v);
        }

        [Fact]
        public void BrushMosaicTextAndWhitenChangeThePicture()
        {
            string p;
            var v = Editing("a.png", 200, 100, Color.FromArgb(250, 250, 250), out p);
            v.Press("白飛ばし");
            Assert.Equal(Color.White.ToArgb(), v.Base.GetPixel(150, 50).ToArgb());

            v.Press("ブラシで 塗る");
            v.Set("ink", Color.Black);
            Point a = v.At(20, 20), b = v.At(80, 20);
            v.Down(a.X, a.Y); v.Hover(b.X, b.Y); v.Up(b.X, b.Y);
            // The drag along row 20 from x 20 to x 80 paints over its middle, x 50.
            Assert.Equal(Color.Black.ToArgb(), v.Base.GetPixel(50, 20).ToArgb());

            v.Press("なぞって モザイク");
            a = v.At(50, 34);
            v.Down(a.X, a.Y); v.Up(a.X, a.Y);
            Color m = v.Base.GetPixel(50, 34);
            // This point sits just under the black stroke; the test expects its cell to mix stroke
            // and white into a grey strictly between.
            Assert.True(m.R > 0 && m.R < 255, m.ToString());

            v.Press("クリックで 置く");
            a = v.At(150, 60);
            v.Down(a.X, a.Y);
            int inked = 0;
            // Text has no fixed pixels to check, so the test counts non-white pixels in the area
            // around the click (x 100–199, y 30–89).
            for (int x = 100; x < 200; x++) for (int y = 30; y < 90; y++) if (v.Base.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) inked++;
            Assert.True(inked > 100, inked.ToString());
            Done(v);
        }

        [Fact]
        public void CtrlSSavesANamedCopyAndOverwriteReplacesTheFile()
        {
            string p;
            var v = Editing("a.png", 80, 40, Color.Red, out p);
            v.Press("半分");
            v.Key(Keys.Control | Keys.S);
            string copy = Path.Combine(Path.GetDirectoryName(p), "a_編集.png");
            using (var b = new Bitmap(copy)) Assert.Equal(new Size(40, 20), b.Size);
            Assert.Equal("別名で 保存しました: a_編集.png", v.Msg);
            v.Press("半分");
            v.Press("上書き保存");
            using (var b = new Bitmap(p)) Assert.Equal(new Size(20, 10), b.Size);
            Assert.False(File.Exists(p + ".solsavik-tmp"));
            v.Key(Keys.Right);
            // The saved copy has joined the folder list, second after a.png.
            Assert.StartsWith("a_編集.png  2 / 2  40 × 20", v.Text);
            v.Dispose();
        }

        [Fact]
        public void OverwriteOfAFormatThatCantBeWrittenBackSavesAPngCopy()
        {
            string p;
            // Pics.Make writes PNG bytes for any name that does not end in .jpg, so this .ico
            // holds PNG data; the overwrite still falls back to a PNG copy.
            var v = Editing("a.ico", 40, 20, Color.Red, out p);
            v.Press("半分");
            v.Press("上書き保存");
            Assert.Equal("この 形式は 上書きできないので PNG で 別名 保存しました", v.Msg);
            using (var b = new Bitmap(Path.Combine(Path.GetDirectoryName(p), "a_編集.png"))) Assert.Equal(new Size(20, 10), b.Size);
            v.Dispose();
        }

        [Fact]
        public void MosaicThenUndoGivesThePictureBackUnchanged()
        {
            string p;
            var v = Editing("a.png", 400, 300, Color.White, out p);
            // Black fills the right half, so a mosaic dragged across x = 200 mixes the two halves
            // and changes pixel 199.
            using (var g = Graphics.FromImage(v.Base)) g.FillRectangle(Brushes.Black, 200, 0, 200, 300);
            using (var before = (Bitmap)v.Base.Clone())
            {
                v.Press("なぞって モザイク");
                Point a = v.At(180, 6), b = v.At(220, 100);
                v.Down(a.X, a.Y); v.Hover(b.X, b.Y); v.Up(b.X, b.Y);
                Assert.NotEqual(before.GetPixel(199, 100), v.Base.GetPixel(199, 100));
                v.Key(Keys.Control | Keys.Z);
                // Every pixel is compared, so undo must restore the picture exactly, not just
                // closely.
                for (int x = 0; x < 400; x++)
                    for (int y = 0; y < 300; y++)
                        Assert.Equal(before.GetPixel(x, y), v.Base.GetPixel(x, y));
            }
            Done(v);
        }

        [Fact]
        public void KeepingTheEditWhenAnotherFolderOpensKeepsItsList()
        {
            string p;
            var v = Editing("a.png", 40, 30, Color.Red, out p);
            v.Press("半分");
            string other = Pics.Dir();
            Pics.Make(other, "b.png", 50, 50, Color.Blue);
            // 保存しますか？ → キャンセル
            using (var t = new Timer { Interval = 300 })
            {
                // The tick repeats every 300 ms while the modal dialog's message loop runs, and
                // cancels each form other than the viewer.
                t.Tick += (s, e) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != v).ToList()) f.DialogResult = DialogResult.Cancel; };
                t.Start();
                v.Open(other);
            }
            Assert.Equal(Path.GetFullPath(p), v.Call("CurPath"));
            // Cancelling keeps the old file and its halved 20×15 edit instead of moving to the new
            // folder.
            Assert.Equal(new Size(20, 15), v.Base.Size);
            Done(v);
        }

        [Fact]
        public void AHiddenFeatureStaysHiddenInANewViewer()
        {
            // EditConf is a static path read by reflection. Its content is kept and restored in
            // finally, or the file is deleted if it did not exist, so the choice on disk is left
            // as found.
            string conf = (string)typeof(Viewer).GetField("EditConf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            string kept = File.Exists(conf) ? File.ReadAllText(conf) : null;
            try
            {
                string p;
                var v = Editing("a.png", 40, 20, Color.Red, out p);
                v.Press("⚙ 表示する機能をえらぶ");
                v.Find<CheckBox>("モザイク").Checked = false;
                v.Press("✓ 決定");
                Assert.Null(v.Find<Label>("モザイク"));
                // The file names the feature that was unchecked, so it lists what is hidden.
                Assert.Contains("mosaic", File.ReadAllLines(conf));
                Done(v);

                v = Editing("a.png", 40, 20, Color.Red, out p);
                Assert.Null(v.Find<Label>("モザイク"));
                Assert.NotNull(v.Find<Label>("文字入れ"));
                Done(v);
            }
            finally
            {
                if (kept == null) File.Delete(conf); else File.WriteAllText(conf, kept);
            }
        }
    }

    public class FilterTests
    {
        /// <summary>
        /// 40×20, with the left 20 columns in one colour and the right 20 in another; the edge lies
        /// between x 19 and x 20.
        /// </summary>
        static Bitmap Two(Color left, Color right)
        {
            var b = new Bitmap(40, 20);
            using (var g = Graphics.FromImage(b)) { g.Clear(right); using (var br = new SolidBrush(left)) g.FillRectangle(br, 0, 0, 20, 20); }
            return b;
        }

        [Fact]
        public void ToneMatrixKeepsMidGreyAndSplitsWarmth()
        {
            var m = Viewer.ToneMatrix(0, 100, 0, 0);
            // Row 4 is read as the added offset, as in a GDI+ colour matrix: mid grey 0.5 in red
            // must map to 0.5.
            Assert.Equal(0.5f, m[0, 0] * 0.5f + m[4, 0], 4);
            m = Viewer.ToneMatrix(100, 0, -100, 100);
            Assert.Equal(m[0, 0], m[0, 1], 4);
            // In this mix, red feeds red and green equally, red's offset is above 0.5, blue's is
            // below, and green's stays at 0.5.
            Assert.True(m[4, 0] > 0.5f && m[4, 2] < 0.5f && Math.Abs(m[4, 1] - 0.5f) < 1e-4);
            m = Viewer.ToneMatrix(0, 0, 0, 100);
            // With only the last argument at 100, the offsets are +0.1 for red and -0.1 for blue.
            Assert.Equal(0.1f, m[4, 0], 4);
            Assert.Equal(-0.1f, m[4, 2], 4);
        }

        [Fact]
        public void WhitenOnlyTouchesPixelsAtLeast242()
        {
            using (var b = Two(Color.FromArgb(241, 250, 250), Color.FromArgb(128, 250, 250, 250)))
            using (var w = Filters.Whiten(b))
            {
                // A red of 241 leaves this pixel unchanged, so every channel must reach 242; the
                // half-transparent pixel turns white and keeps its alpha of 128.
                Assert.Equal(Color.FromArgb(241, 250, 250), w.GetPixel(5, 5));
                Assert.Equal(Color.FromArgb(128, 255, 255, 255), w.GetPixel(30, 5));
            }
        }

        [Fact]
        public void SharpBlursAnEdgeOrKeepsFlatAreas()
        {
            using (var b = Two(Color.Black, Color.White))
            {
                // A negative amount must pull the boundary pixel away from both black and white; a
                // positive one must leave flat areas pure black and pure white.
                using (var s = Filters.Sharp(b, -5)) Assert.InRange(s.GetPixel(20, 10).R, 11, 244);
                using (var s = Filters.Sharp(b, 5)) { Assert.Equal(0, s.GetPixel(5, 10).R); Assert.Equal(255, s.GetPixel(35, 10).R); }
            }
        }

        [Fact]
        public void ResizeKeepsAspectAndAMinimumOf16()
        {
            using (var b = new Bitmap(400, 100))
            {
                using (var r = Filters.ResizeLong(b, 100)) Assert.Equal(new Size(100, 25), r.Size);
                // 400×100 to a long side of 100 gives 100×25; a request for 4 is raised to 16 on
                // the long side, giving 16×4.
                using (var r = Filters.ResizeLong(b, 4)) Assert.Equal(new Size(16, 4), r.Size);
            }
        }

        [Fact]
        public void MosaicAveragesEachCellOnceFromTheSource()
        {
            using (var src = Two(Color.Black, Color.White))
            using (var dst = (Bitmap)src.Clone())
            {
                var done = new HashSet<long>();
                Filters.MosaicLine(dst, src, new Point(20, 5), new Point(20, 5), 3, 8, done);
                // The cell over the black/white boundary averages to 127, while x 14 lies outside
                // it and stays black.
                Assert.Equal(Color.FromArgb(127, 127, 127), dst.GetPixel(20, 5));
                Assert.Equal(Color.Black.ToArgb(), dst.GetPixel(14, 5).ToArgb());
                int cells = done.Count;
                Filters.MosaicLine(dst, src, new Point(20, 5), new Point(20, 5), 3, 8, done);
                // done keys the cells already averaged, so repeating the stroke adds none and each
                // cell is averaged only once from src.
                Assert.Equal(cells, done.Count);
            }
        }

        [Fact]
        public void FreeNameNumbersATakenName()
        {
            string d = Pics.Dir(), p = Path.Combine(d, "a.png");
            Assert.Equal(p, Filters.FreeName(p));
            File.WriteAllText(p, "");
            File.WriteAllText(Path.Combine(d, "a (2).png"), "");
            // With a.png and a (2).png taken, the next free name is a (3).png; a free name comes
            // back as given.
            Assert.Equal(Path.Combine(d, "a (3).png"), Filters.FreeName(p));
            Assert.Null(Filters.FormatOf(".webp"));
        }
    }
}

/*
 * These xUnit tests drive the viewer window through TestViewer: they open folders, archives or
 * single pictures, send keys or press buttons, then check the window title, the toast text in Msg,
 * and private fields or methods reached by name through Get and Call. Each test makes its pictures
 * with Pics in a folder from Pics.Dir(). Most checks read the title, which reads "name  position /
 * count  width × height  zoom%" followed by the app name.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CyriTia.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so their windows, the clipboard and the
    /// registry writes below never overlap.
    /// </summary>
    [Collection("forms")]
    public class ViewingTests
    {
        [Fact]
        public void FolderOpensInNaturalOrderAndPagesToBothEnds()
        {
            string d = Pics.Dir();
            // The files are made out of order on purpose: natural order must give 1, 2, 10, where
            // plain string order would give 1, 10, 2. The text file must not be counted, so the
            // count stays 3.
            foreach (var n in new[] { "10.png", "2.png", "1.png" }) Pics.Make(d, n, 300, 200, Color.Red);
            File.WriteAllText(Path.Combine(d, "readme.txt"), "x");
            using (var v = new TestViewer())
            {
                v.Open(d);
                Assert.StartsWith("1.png  1 / 3  300 × 200  ", v.Text);
                Assert.EndsWith("  100% - ネコビューア", v.Text);
                v.Key(Keys.Right);
                Assert.StartsWith("2.png  2 / 3", v.Text);
                v.Key(Keys.Space);
                Assert.StartsWith("10.png  3 / 3", v.Text);
                // Paging past the last picture does not wrap; the title stays on 3 / 3, and Left
                // on the first stays on 1 / 3.
                v.Key(Keys.Right);
                Assert.StartsWith("10.png  3 / 3", v.Text);
                v.Key(Keys.Home);
                Assert.StartsWith("1.png  1 / 3", v.Text);
                v.Key(Keys.Left);
                Assert.StartsWith("1.png  1 / 3", v.Text);
                v.Key(Keys.End);
                Assert.StartsWith("10.png  3 / 3", v.Text);
                // These eight bytes are not a zip archive, so opening the file fails. Left then
                // shows 2.png, which proves the failed open kept the old folder listing and
                // position 3.
                File.WriteAllBytes(Path.Combine(d, "bad.zip"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                v.Open(Path.Combine(d, "bad.zip"));
                Assert.StartsWith("開けませんでした: ", v.Msg);
                v.Key(Keys.Left);
                Assert.StartsWith("2.png  2 / 3  300 × 200  ", v.Text);
            }
        }

        [Fact]
        public void ZipShowsItsPicturesInOrderWithoutMacFolder()
        {
            string d = Pics.Dir(), zip = Path.Combine(d, "pics.cbz");
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // One picture is stored under the names 10.png and 2.png. The __MACOSX copy and
                // notes.txt must be left out, which gives 2.png first and a count of 2.
                za.CreateEntryFromFile(Pics.Make(d, "a.png", 40, 30, Color.Blue), "10.png");
                za.CreateEntryFromFile(Path.Combine(d, "a.png"), "2.png");
                za.CreateEntryFromFile(Path.Combine(d, "a.png"), "__MACOSX/._2.png");
                za.CreateEntry("notes.txt");
            }
            using (var v = new TestViewer())
            {
                v.Open(zip);
                Assert.Equal("2.png  1 / 2  40 × 30  100% - ネコビューア", v.Text);
                v.Key(Keys.PageDown);
                Assert.Equal("10.png  2 / 2  40 × 30  100% - ネコビューア", v.Text);
                string bad = Path.Combine(d, "bad.zip");
                File.WriteAllBytes(bad, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                // After this failed open, PageUp must still step back inside the archive, from 2 /
                // 2 to 1 / 2.
                v.Open(bad);
                v.Key(Keys.PageUp);
                Assert.Equal("2.png  1 / 2  40 × 30  100% - ネコビューア", v.Text);
            }
        }

        [Fact]
        public void ZoomStepsAndFitsBack()
        {
            string d = Pics.Dir();
            // The picture is larger than the window, so the first view is fitted below 100%.
            Pics.Make(d, "big.png", 4000, 2000, Color.Green);
            using (var v = new TestViewer())
            {
                v.Open(Path.Combine(d, "big.png"));
                string fit = v.Text;
                Assert.DoesNotContain("  100%", fit);
                // D1 sets 100%, Add steps up to 125% and Subtract steps back. D0 returns to the
                // fitted zoom, so the whole title must match the first one.
                v.Key(Keys.D1);
                Assert.EndsWith("  100% - ネコビューア", v.Text);
                v.Key(Keys.Add);
                Assert.EndsWith("  125% - ネコビューア", v.Text);
                v.Key(Keys.Subtract);
                Assert.EndsWith("  100% - ネコビューア", v.Text);
                v.Key(Keys.D0);
                Assert.Equal(fit, v.Text);
                // Resizing refits the picture: min(600 / 4000, 400 / 2000) = min(0.15, 0.2) =
                // 0.15, which shows as 15%.
                v.ClientSize = new Size(600, 400);
                Assert.EndsWith("  15% - ネコビューア", v.Text);
            }
        }

        [Fact]
        public void TurnShowsSavesAPngOrAJpegTurnedAndUndoTakesTheViewBack()
        {
            string d = Pics.Dir(), png = Pics.Make(d, "a.png", 60, 40, Color.Red), jpg = Path.Combine(d, "b.jpg");
            using (var b = new Bitmap(60, 40))
            {
                // The JPEG is blue with a red block in its top-left 24 × 16 corner, so the save
                // check can tell which way it was turned.
                using (var g = Graphics.FromImage(b)) { g.Clear(Color.Blue); g.FillRectangle(Brushes.Red, 0, 0, 24, 16); }
                b.Save(jpg, ImageFormat.Jpeg);
            }
            using (var v = new TestViewer())
            {
                v.Open(png);
                // Turning swaps width and height, from 60 × 40 to 40 × 60. The undo button, found
                // by its text, restores the view.
                v.Key(Keys.R);
                Assert.Equal(new Size(40, 60), v.Img.Size);
                Assert.StartsWith("a.png  1 / 2  40 × 60", v.Text);
                v.Press("元に戻す");
                Assert.Equal(new Size(60, 40), v.Img.Size);
                v.Key(Keys.R);
                v.Press("保存");
                Assert.Equal("向きを保存しました", v.Msg);
                using (var b = new Bitmap(png)) Assert.Equal(new Size(40, 60), b.Size);

                v.Key(Keys.Right);
                v.Key(Keys.R);
                v.Press("保存");
                using (var b = new Bitmap(jpg))
                {
                    Assert.Equal(new Size(40, 60), b.Size);
                    // A clockwise turn takes the corner block to x 24..39 and y 0..23 of the 40 ×
                    // 60 picture, so (34, 5) must be red and (5, 5) blue. The loose thresholds
                    // allow for JPEG loss.
                    Assert.True(b.GetPixel(34, 5).R > 200 && b.GetPixel(5, 5).B > 200, b.GetPixel(34, 5) + " " + b.GetPixel(5, 5));
                }
            }
        }

        [Fact]
        public void DeleteTakesTheFileAwayAndShowsTheNext()
        {
            string d = Pics.Dir(), p = Pics.Make(d, "1.png", 30, 20, Color.Red);
            Pics.Make(d, "2.png", 30, 20, Color.Blue);
            using (var v = new TestViewer())
            {
                v.Open(p);
                // Deleting leaves one picture, so the next one shows as 1 / 1.
                v.Key(Keys.Delete);
                Assert.False(File.Exists(p));
                Assert.StartsWith("2.png  1 / 1", v.Text);
                Assert.StartsWith("ごみ箱へ移しました", v.Msg);

                // 2.png's look-ahead has loaded but can't store yet (the test holds the viewer's lock)
                // when 1.png goes: paging on shows 3.png
                d = Pics.Dir(); p = Pics.Make(d, "1.png", 30, 20, Color.Red);
                Pics.Make(d, "2.png", 40, 30, Color.Blue);
                Pics.Make(d, "3.png", 3000, 2000, Color.Green);
                // The 500 ms sleeps give the look-ahead time to reach the held lock, and after
                // release to finish. 3.png must then appear with its own 3000 × 2000 size.
                object lk = v.Get("lk");
                System.Threading.Monitor.Enter(lk);
                v.Open(p);
                System.Threading.Thread.Sleep(500);
                v.Key(Keys.Delete);
                System.Threading.Monitor.Exit(lk);
                System.Threading.Thread.Sleep(500);
                v.Key(Keys.Right);
                Assert.StartsWith("3.png  2 / 2  3000 × 2000", v.Text);
            }
        }

        [Fact]
        public void CtrlCPutsTheFileOnTheClipboard()
        {
            string p = Pics.Make(Pics.Dir(), "a.png", 30, 20, Color.Red);
            using (var v = new TestViewer())
            {
                v.Open(p);
                // Single() fails unless the file drop list holds exactly this one full path.
                v.Key(Keys.Control | Keys.C);
                Assert.Equal(Path.GetFullPath(p), Clipboard.GetFileDropList().Cast<string>().Single());
                Assert.StartsWith("画像を コピーしました", v.Msg);
            }
        }

        [Fact]
        public void IShowsTheNamePixelsAndFormat()
        {
            string p = Pics.Make(Pics.Dir(), "a.png", 30, 20, Color.Red);
            using (var v = new TestViewer())
            {
                v.Open(p);
                Color plain = v.Shot().GetPixel(14, 14);
                v.Key(Keys.I);
                Assert.NotEqual(plain, v.Shot().GetPixel(14, 14));
                string t = (string)v.Call("InfoText");
                Assert.StartsWith("a.png\n30 × 20　0.0MP　Png\n", t);
            }
        }

        [Fact]
        public void F11FillsTheScreenAndEscGivesTheSizeBack()
        {
            string p = Pics.Make(Pics.Dir(), "tall.png", 2000, 3000, Color.Green);
            using (var v = new TestViewer())
            {
                v.Open(p);
                // The old bounds are saved so the test can check that Escape returns the window to
                // exactly this place and size.
                Rectangle was = v.Bounds;
                v.Key(Keys.F11);
                Assert.Equal(FormBorderStyle.None, v.FormBorderStyle);
                Assert.Equal(Screen.FromControl(v).Bounds, v.Bounds);
                // The zoom field is read by name, and its rounded percent must match the title
                // both in full screen and after leaving it.
                Assert.EndsWith("  " + Math.Round((double)v.Get("zoom") * 100) + "% - ネコビューア", v.Text);
                v.Key(Keys.Escape);
                Assert.Equal(FormBorderStyle.Sizable, v.FormBorderStyle);
                Assert.Equal(was, v.Bounds);
                Assert.EndsWith("  " + Math.Round((double)v.Get("zoom") * 100) + "% - ネコビューア", v.Text);
            }
        }

        [Fact]
        public void OpenWithWritesTheOpenCommandForTheExe()
        {
            string exe = Application.ExecutablePath, key = @"Software\Classes\Applications\" + Path.GetFileName(exe);
            using (var v = new TestViewer())
            {
                // The menu item is found by its text and clicked.
                v.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "右クリックの「プログラムから開く」に出す").PerformClick();
                Assert.StartsWith("画像・動画を右クリック", v.Msg);
            }
            try
            {
                // The default value of the open command must be the quoted exe path followed by a
                // quoted %1.
                using (var k = Registry.CurrentUser.OpenSubKey(key + @"\shell\open\command"))
                    Assert.Equal("\"" + exe + "\" \"%1\"", k.GetValue(""));
            }
            finally
            {
                // Passing false makes deleting a missing key harmless, so this cleanup of the
                // Applications key and each extension's OpenWithList entry runs even after a
                // failed assert.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                foreach (var ext in Logic.AllExts) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ext + @"\OpenWithList\" + Path.GetFileName(exe), false);
            }
        }

        [Fact]
        public void EmptyFolderOrUnreadableFileGivesAToast()
        {
            string d = Pics.Dir();
            using (var v = new TestViewer())
            {
                // An empty folder gives a toast instead of a picture, and a failed read stores the
                // same text in failMsg.
                v.Open(d);
                Assert.Equal("このフォルダには画像・動画がありません", v.Msg);
                // Text content under a .png name makes the read fail.
                File.WriteAllText(Path.Combine(d, "bad.png"), "not a picture");
                v.Open(Path.Combine(d, "bad.png"));
                Assert.StartsWith("この画像は読めませんでした", v.Msg);
                Assert.Equal(v.Msg, v.Get("failMsg"));
            }
        }
    }
}

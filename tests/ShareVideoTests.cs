/*
 * Window tests of share, print, the loop setting and the video section of the edit panel, run
 * where sharing and video playback fail; each test checks what the viewer then says and what it
 * leaves behind.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyriTia.Tests
{
    [Collection("forms")]
    public class ShareVideoTests
    {
        [Fact]
        public void SharePutsTheFileOnTheClipboardAndSaysTheSheetIsMissing()
        {
            string d = Pics.Dir(), p = Pics.Make(d, "a.png", 60, 40, Color.Red);
            using (var v = new TestViewer())
            {
                v.Open(p);
                v.Press("共有");
                // The drop list holds exactly the one full path, even though the share sheet did
                // not open.
                Assert.Equal(Path.GetFullPath(p), Clipboard.GetFileDropList().Cast<string>().Single());
                Assert.StartsWith("共有の 画面を 開けませんでした", v.Msg);
            }
        }

        [Fact]
        public void PrintTakesTheFileUnchangedAJpegOfATurnedPictureAndNothingOfAVideo()
        {
            string d = Pics.Dir(), p = Pics.Make(d, "a.png", 60, 40, Color.Red);
            // 64 zero bytes make a video by extension only, so it cannot play.
            File.WriteAllBytes(Path.Combine(d, "b.mp4"), new byte[64]);
            using (var v = new TestViewer())
            {
                v.Open(p);
                Assert.Equal(Path.GetFullPath(p), v.Call("CurrentFile", true));
                v.Key(Keys.R);
                // Once the picture is turned with R, the file no longer matches what is shown, so
                // a JPEG of the turned picture is given instead; 60×40 turned becomes 40×60.
                string shown = (string)v.Call("CurrentFile", true);
                Assert.EndsWith("a.jpg", shown);
                using (var b = new Bitmap(shown)) Assert.Equal(new Size(40, 60), b.Size);
                v.Key(Keys.Right);
                // A video gives no printable file, so printing then reports that there is no
                // picture.
                Assert.Null(v.Call("CurrentFile", true));
                v.Press("印刷");
                Assert.Equal("印刷する 画像が ありません", v.Msg);
            }
        }

        [Fact]
        public void TheLoopChoiceIsWhatANewViewerReads()
        {
            bool was;
            using (var v = new TestViewer())
            {
                was = (bool)v.Get("loop");
                // The button's label shows the current state, so pressing it flips loop; the
                // second viewer presses it back to leave the stored setting as found.
                v.Press(was ? "↻ くり返し オン" : "↻ くり返し オフ");
            }
            using (var v = new TestViewer())
            {
                // A new viewer reads the flipped value, so the choice is stored outside the
                // instance.
                Assert.Equal(!was, (bool)v.Get("loop"));
                v.Press(was ? "↻ くり返し オフ" : "↻ くり返し オン");
            }
        }

        [Fact]
        public void VideoShowsItsToastAndTheSectionEndsEverySaveInAToast()
        {
            string d = Pics.Dir();
            Pics.Make(d, "a.png", 60, 40, Color.Red);
            File.WriteAllBytes(Path.Combine(d, "clip.mp4"), new byte[64]);
            using (var v = new TestViewer())
            {
                v.Open(Path.Combine(d, "clip.mp4"));
                Assert.StartsWith("この動画は流せませんでした", v.Msg);
                v.Key(Keys.E);
                Assert.NotNull(v.Find<Label>("動画の 切り取り・コマ保存"));
                Assert.NotNull(v.Find<Label>("範囲 全部"));
                Assert.NotNull(v.Find<CheckBox>("音なしで 保存"));

                v.Press("範囲を 動画で 保存");
                Assert.StartsWith("保存できませんでした: ", v.Msg);
                Assert.False((bool)v.Get("vBusy"));
                v.Press("今の コマを 画像で 保存");
                Assert.Equal("動画の 位置を 読めませんでした", v.Msg);
                v.Press("ここまで");
                Assert.Equal("動画の 位置を 読めませんでした", v.Msg);
                // Neither the failed video save nor either frame action may leave a file in the
                // folder.
                Assert.Equal(new[] { "a.png", "clip.mp4" }, Directory.GetFiles(d).Select(Path.GetFileName).OrderBy(n => n));

                v.Key(Keys.Left);
                Assert.StartsWith("a.png  1 / 2", v.Text);
                // Moving to the picture brings the picture tools back, 色調 among them.
                Assert.NotNull(v.Find<Label>("色調"));
            }
        }
    }
}

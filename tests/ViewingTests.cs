using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Xunit;

namespace CyriTia.Tests
{
    [Collection("forms")]
    public class ViewingTests
    {
        [Fact]
        public void FolderOpensInNaturalOrderAndPagesToBothEnds()
        {
            string d = Pics.Dir();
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
                v.Key(Keys.Right);
                Assert.StartsWith("10.png  3 / 3", v.Text);
                v.Key(Keys.Home);
                Assert.StartsWith("1.png  1 / 3", v.Text);
                v.Key(Keys.Left);
                Assert.StartsWith("1.png  1 / 3", v.Text);
                v.Key(Keys.End);
                Assert.StartsWith("10.png  3 / 3", v.Text);
            }
        }

        [Fact]
        public void ZipShowsItsPicturesInOrderWithoutMacFolder()
        {
            string d = Pics.Dir(), zip = Path.Combine(d, "pics.cbz");
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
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
            }
        }

        [Fact]
        public void ZoomStepsAndFitsBack()
        {
            string d = Pics.Dir();
            Pics.Make(d, "big.png", 4000, 2000, Color.Green);
            using (var v = new TestViewer())
            {
                v.Open(Path.Combine(d, "big.png"));
                string fit = v.Text;
                Assert.DoesNotContain("  100%", fit);
                v.Key(Keys.D1);
                Assert.EndsWith("  100% - ネコビューア", v.Text);
                v.Key(Keys.Add);
                Assert.EndsWith("  125% - ネコビューア", v.Text);
                v.Key(Keys.Subtract);
                Assert.EndsWith("  100% - ネコビューア", v.Text);
                v.Key(Keys.D0);
                Assert.Equal(fit, v.Text);
            }
        }

        [Fact]
        public void EmptyFolderOrUnreadableFileGivesAToast()
        {
            string d = Pics.Dir();
            using (var v = new TestViewer())
            {
                v.Open(d);
                Assert.Equal("このフォルダには画像・動画がありません", v.Msg);
                File.WriteAllText(Path.Combine(d, "bad.png"), "not a picture");
                v.Open(Path.Combine(d, "bad.png"));
                Assert.StartsWith("この画像は読めませんでした", v.Msg);
            }
        }
    }
}

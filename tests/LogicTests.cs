/*
 * Checks each rule in Logic with fixed inputs and hand-worked answers; no window or file is
 * involved.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace CyriTia.Tests
{
    public class LogicTests
    {
        [Fact]
        public void SortIsNaturalAndIgnoresCase()
        {
            var l = Logic.Sort(new[] { "10.png", "b1.png", "2.jpg", "B2.png", "a.png", "1.png", "x/02b.png", "x/2a.png" });
            // Digits sort before letters because '1' is below 'A'. "x/2a" precedes "x/02b" because
            // 02 ties 2 and then a < b. b1 and B2 are ordered by number once case is folded.
            Assert.Equal("1.png,2.jpg,10.png,a.png,b1.png,B2.png,x/2a.png,x/02b.png", string.Join(",", l));
        }

        [Fact]
        public void KindsGoByExtensionIgnoringCase()
        {
            Assert.True(Logic.IsImage("dir/A.JPG") && Logic.IsVideo("c.MP4") && Logic.IsZip("b.CBZ") && Logic.IsMedia("c.mkv"));
            Assert.False(Logic.IsImage("a.mp4") || Logic.IsMedia("a.zip") || Logic.IsZip("a.png") || Logic.IsMedia("jpg"));
            Assert.DoesNotContain(".zip", Logic.AllExts);
            Assert.Contains(".webp", Logic.AllExts);
        }

        [Fact]
        public void StepStopsAtTheEndsOrWraps()
        {
            Assert.Equal(0, Logic.Step(0, -1, 3, false));
            Assert.Equal(2, Logic.Step(2, 1, 3, false));
            Assert.Equal(1, Logic.Step(0, 1, 3, false));
            Assert.Equal(0, Logic.Step(2, 1, 3, true));
            // With wrapping, 2 + 1 gives 0 and 0 - 1 gives 2; without it, both ends hold.
            Assert.Equal(2, Logic.Step(0, -1, 3, true));
        }

        [Fact]
        public void FitNeverEnlargesAndTakesTheSmallerRatio()
        {
            Assert.Equal(1.0, Logic.Fit(new Size(300, 200), new Size(1000, 700)));
            Assert.Equal(0.25, Logic.Fit(new Size(4000, 2000), new Size(1000, 700)));
            // 700 / 2000 = 0.35 beats 1000 / 1000 = 1; the answer is compared to 6 places because
            // the division is inexact in binary.
            Assert.Equal(0.35, Logic.Fit(new Size(1000, 2000), new Size(1000, 700)), 6);
        }

        [Fact]
        public void ClampCentresOrKeepsNoMargin()
        {
            // A size of 2000 in a view of 1000 allows offsets -1000..0: 50 becomes 0, -5000
            // becomes -1000, and -300 stays. A picture 300 wide centres at 350.
            Assert.Equal(350, Logic.Clamp(-80, 300, 1000));
            Assert.Equal(0, Logic.Clamp(50, 2000, 1000));
            Assert.Equal(-1000, Logic.Clamp(-5000, 2000, 1000));
            Assert.Equal(-300, Logic.Clamp(-300, 2000, 1000));
        }

        [Fact]
        public void AnchorKeepsThePointUnderTheCursor()
        {
            Assert.Equal(-100, Logic.Anchor(0, 100, 1, 2));
            // 200 - (200 - 100) × 1 / 2 = 150.
            Assert.Equal(150, Logic.Anchor(100, 200, 2, 1));
            Assert.True(Logic.ZoomIn(1) > 1 && Logic.ZoomOut(Logic.ZoomIn(1)) == 1);
        }

        [Fact]
        public void TitleLeavesOutTheSizeOfZipEntriesAndShowsMegabytes()
        {
            Assert.Equal("a.png  2 / 5  30 × 20  50% - ネコビューア", Logic.Title("a.png", 1, 5, new Size(30, 20), 0, 0.5));
            // A size of 0 drops the size part; 3000 bytes round up to 3 KB.
            Assert.Equal("a.png  1 / 1  30 × 20  3 KB  100% - ネコビューア", Logic.Title("a.png", 0, 1, new Size(30, 20), 3000, 1));
            // 2621440 is 2.5 × 1048576.
            Assert.Contains("  2.5 MB  ", Logic.Title("a.png", 0, 1, new Size(30, 20), 2621440, 1));
        }

        [Fact]
        public void DecodeSizeShrinksToTheScreenKeepingAspect()
        {
            // Width decides: 1080 / 6000 = 0.18 against 1920 / 4000 = 0.48, so the height becomes
            // 4000 × 0.18 = 720.
            Assert.Equal(new Size(1080, 720), Logic.DecodeSize(new Size(6000, 4000), new Size(1080, 1920), false));
            Assert.Equal(new Size(6000, 4000), Logic.DecodeSize(new Size(6000, 4000), new Size(1080, 1920), true));
            Assert.Equal(new Size(800, 600), Logic.DecodeSize(new Size(800, 600), new Size(1920, 1080), false));
        }

        [Fact]
        public void ExifOrientationTurnsAndMirrors()
        {
            // 0 and 9 lie outside the EXIF range and, like 1 and 2, give no turn.
            Assert.Equal(new[] { 0, 0, 0, 180, 180, 90, 90, 270, 270, 0 }, Enumerable.Range(0, 10).Select(Logic.Rotate));
            Assert.Equal(new[] { 2, 4, 5, 7 }, Enumerable.Range(0, 10).Where(Logic.Flip));
        }

        [Fact]
        public void DegIsNegativeSouthAndWest()
        {
            // 30′ is 0.5° and 45″ is 0.0125°.
            Assert.Equal(35.5125, Logic.Deg(35, 30, 45, "N"), 6);
            Assert.Equal(-35.5125, Logic.Deg(35, 30, 45, "S"), 6);
            Assert.Equal(-139.75, Logic.Deg(139, 45, 0, "W"), 6);
            Assert.Equal(139.75, Logic.Deg(139, 45, 0, "E"), 6);
        }
    }
}

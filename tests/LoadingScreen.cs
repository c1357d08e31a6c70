/*
 * Checks the loading screen window: its size from an explicit mode index or the client option
 * file, its painted art, how closing asks for cancel, and the progress bar's limits. Each test
 * builds windows on Core.Root and disposes them with using.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SyroVel.Specs
{
    /// <summary>
    /// The launcher's loading screen, a WinForms window: these run under Xvfb here.
    /// </summary>
    public class LoadingScreen
    {
        [Fact]
        public void OpensAndPaintsWithAModeOrTheOptionFileModeAndFallsBackToIndexThree()
        {
            // The three-argument constructor takes the mode index directly; the one-argument form
            // reads it from the option file.
            using (var chosen = new GameLoadingScreen(Core.Root, 1, 1))
            using (var fromFile = new GameLoadingScreen(Core.Root))
            using (var fallback = new GameLoadingScreen(Core.Root, 3, 1))
            using (var outOfRange = new GameLoadingScreen(Core.Root, 99, 1))
            {
                // The layout's Client/LauncherOption.if holds DevModeIndex:1.
                Assert.Equal(chosen.ClientSize, fromFile.ClientSize);
                // 99 is out of range and falls back to index 3, so both give the same size.
                Assert.Equal(fallback.ClientSize, outOfRange.ClientSize);
                Assert.NotEqual(chosen.ClientSize, fallback.ClientSize);
                chosen.Show();
                Color art;
                // Reference colour: pixel (256,256) of the embedded loading art.
                using (var tile = new Bitmap(typeof(Core).Assembly.GetManifestResourceStream("ClassicLoading2.jpg"))) art = tile.GetPixel(256, 256);
                using (var shot = new Bitmap(chosen.Width, chosen.Height))
                {
                    chosen.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
                    // DrawToBitmap captures the whole window with its frame, so the client centre
                    // goes to screen coordinates and is offset by Location to index the shot.
                    Point centre = chosen.PointToScreen(new Point(chosen.ClientSize.Width / 2, chosen.ClientSize.Height / 2));
                    Point origin = chosen.Location;
                    Assert.Equal(art.ToArgb(), shot.GetPixel(centre.X - origin.X, centre.Y - origin.Y).ToArgb());
                }
            }
        }

        [Fact]
        public void ClosingBeforeFinishRequestsCancelAndStaysOpen()
        {
            using (var screen = new GameLoadingScreen(Core.Root, 0, 1))
            {
                int cancels = 0;
                screen.CancelRequested += () => cancels++;
                screen.Show();
                screen.Close();
                // Pumps window messages for up to five seconds until the handler has run.
                Stopwatch wait = Stopwatch.StartNew();
                while (cancels == 0 && wait.ElapsedMilliseconds < 5000) Application.DoEvents();
                Assert.Equal(1, cancels);
                Assert.True(screen.Visible);
            }
        }

        [Fact]
        public void ProgressNeverMovesBackAndReachesHundredOnlyOnFinish()
        {
            using (var screen = new GameLoadingScreen(Core.Root, 0, 1))
            {
                screen.SetProgress(40, "正在加载补丁");
                // A lower value is ignored, and the progress caption stays as it was.
                screen.SetProgress(20, " ");
                Assert.Equal(40, screen.ProgressValue);
                Assert.Equal("正在加载补丁", screen.ProgressCaption);
                screen.SetProgress(150, null);
                // A value above range is clamped to 99; only Finish reaches 100.
                Assert.Equal(99, screen.ProgressValue);
                screen.Finish();
                Assert.Equal(100, screen.ProgressValue);
            }
        }
    }
}

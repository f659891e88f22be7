/*
 * Serves as the viewer's entry point and runs it in one of three modes: a self test, a timed
 * off-screen run that either measures load time and memory or saves a screenshot, or a normal
 * window that opens the path given on the command line. Alongside startup, it builds the info
 * overlay text and draws its box. It hides the start of a video behind a muted "loading" cover
 * until playback has clearly advanced. It also sets up the right-hand edit panel, which loads the
 * current image into an editable copy that the adjustment values and tools then work from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CyriTia
{
    // Windows 版 Solsavik Image Viewer。mac版の見た目・キー操作をそのまま写す。
    partial class Viewer : Form, IMessageFilter
    {
        /// <summary>
        /// Returns the process exit code. The self test writes to the second argument, or to the
        /// temp folder if none is given. The timed modes need exactly three arguments: the mode,
        /// the path to open and an output path.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Any failure here is swallowed so the viewer still starts.
            try { W.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();

            if (args.Length >= 1 && args[0] == "--selftest")
                return SelfTest.Run(args.Length > 1 ? args[1] : Path.GetTempPath());

            if (args.Length == 3 && (args[0] == "--measure" || args[0] == "--sample"))
            {
                // The window is placed off screen and kept out of the taskbar, so the run shows
                // nothing visible.
                var v = new Viewer { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false, ClientSize = new Size(900, 600) };
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The stopwatch starts before the message loop, so open_ms covers form startup up
                // to Shown as well as Open itself.
                v.Shown += (s, e) =>
                {
                    v.Open(args[1]);
                    Console.WriteLine("open_ms=" + sw.ElapsedMilliseconds);
                    if (args[0] == "--sample")
                    {
                        v.showInfo = true;
                        v.Toast("ごみ箱へ移しました（ごみ箱から戻せます）");
                        v.msgT.Stop();      // 見本用にお知らせを消さない
                    }
                };
                // The timer fires once after two seconds. It stops itself first so the tick cannot
                // repeat.
                var t = new Timer { Interval = 2000 };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    if (args[0] == "--sample")
                    {
                        // 画面そのまま写す
                        var bmp = new Bitmap(v.Width, v.Height);
                        v.DrawToBitmap(bmp, new Rectangle(0, 0, v.Width, v.Height));
                        bmp.Save(args[2]);
                    }
                    else
                    {
                        var sw2 = System.Diagnostics.Stopwatch.StartNew();
                        // Times a step to the next item. Trim and a 300 ms pause come before the
                        // working-set and private-memory figures are read.
                        v.Show(v.idx + 1, false);
                        Console.WriteLine("next_ms=" + sw2.ElapsedMilliseconds);
                        Trim();
                        System.Threading.Thread.Sleep(300);
                        var p = System.Diagnostics.Process.GetCurrentProcess();
                        p.Refresh();
                        Console.WriteLine("mem_mb=" + (p.WorkingSet64 / 1048576.0).ToString("0.0") + " private_mb=" + (p.PrivateMemorySize64 / 1048576.0).ToString("0.0"));
                    }
                    // Exits the process directly, so in these modes Application.Run never returns
                    // to the return below.
                    Environment.Exit(0);
                };
                t.Start();
                Application.Run(v);
                return 0;
            }

            var f = new Viewer();
            if (args.Length > 0)
                f.Shown += (s, e) => f.Open(args[0]);
            Application.Run(f);
            return 0;
        }

        /// <summary>
        /// Builds the info lines and joins them with newlines. The file name is empty when idx is
        /// out of range. Megapixels use long arithmetic, so 6000 × 4000 gives 24000000 and shows as
        /// "24.0MP". Capture time and camera appear only when they are non-empty.
        /// </summary>
        string InfoText()
        {
            var L = new List<string>();
            L.Add(Path.GetFileName(idx >= 0 && idx < items.Count ? items[idx] : ""));
            L.Add(info.Px.Width + " × " + info.Px.Height + "　" + ((long)info.Px.Width * info.Px.Height / 1000000.0).ToString("0.0") + "MP　" + info.Format);
            if (info.Taken != "") L.Add("撮影 " + info.Taken);
            if (info.Camera != "") L.Add("カメラ " + info.Camera);
            L.Add(info.HasGps ? "位置情報あり（" + info.Lat.ToString("0.0000") + ", " + info.Lon.ToString("0.0000") + "）※人に渡す前に注意" : "位置情報なし");
            return string.Join("\n", L);
        }

        /// <summary>
        /// Pads the measured text by 10 px on the left and right and 7 px on the top and bottom, so
        /// 100×20 text gets a 120×34 box. The fill has alpha 200.
        /// </summary>
        void DrawBox(Graphics g, string t, Point at)
        {
            var sz = g.MeasureString(t, Font);
            var r = new Rectangle(at.X, at.Y, (int)sz.Width + 20, (int)sz.Height + 14);
            using (var b = new SolidBrush(Color.FromArgb(200, 20, 20, 24)))
                g.FillRectangle(b, r);
            g.DrawString(t, Font, Brushes.White, at.X + 10, at.Y + 7);
        }

        // 動画の出だしを「読み込み中…」の幕で隠し、その間は音を消しておく
        void ShowCover(int at, string path)
        {
            // The cover and its timer are created on first use and reused afterwards.
            if (cover == null)
            {
                cover = new PictureBox { BackColor = BackColor, Visible = false };
                cover.Paint += (s, e) =>
                {
                    using (var f = new Font("Yu Gothic UI", 12))
                        TextRenderer.DrawText(e.Graphics, "読み込み中…", f, cover.ClientRectangle, Color.FromArgb(170, 170, 178),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };
                Controls.Add(cover);
                coverT = new Timer { Interval = 100 };
                coverT.Tick += (s, e) => CoverTick();
            }
            // coverAt holds the item being covered, so moving to another item ends the cover.
            coverAt = at; coverWait = 0; coverReady = false;
            // Saves the current mute state for HideCover to restore. Errors are ignored.
            try { coverMute = player.Ocx.settings.mute; player.Ocx.settings.mute = true; } catch { }
            cover.Bounds = View();
            cover.Visible = true;
            cover.BringToFront();
            // The edit button and tools are raised above the cover so they stay on top.
            if (pen != null) pen.BringToFront();
            if (tools != null) tools.BringToFront();
            coverT.Start();
        }

        // 裏で音を消したまま再生を始めさせ、再生が進んだら隠幕を消す（最長 10 秒）
        void CoverTick()
        {
            // Ticks are 100 ms apart, so coverWait counts milliseconds and caps the cover at 100
            // ticks.
            coverWait += 100;
            bool go = !VideoOn || idx != coverAt || coverWait >= 10000 || coverReady;
            // 再生中で位置が進み、フレームレートが取れるか 8 秒を超えたら進んだとみなす。
            // 初めて進んだときは頭に戻し、次の回で幕を消す
            if (!go)
                try
                {
                    dynamic ctl = player.Ocx;
                    int play = (int)ctl.playState;
                    bool moving = play == 3 ? (double)ctl.controls.currentPosition > 0.1 : false;
                    // Defaults to 1, so if the frame rate cannot be read, movement alone decides.
                    int net = 1;
                    try { net = (int)ctl.network.frameRate; } catch { }
                    double pos = (double)ctl.controls.currentPosition;
                    go = moving && (net > 0 || pos > 8);
                    // On the first advance past 0.05 s, playback is rewound to 0 and the cover
                    // stays up. For example, at 0.4 s it rewinds, and on the next tick coverReady
                    // makes go true and the cover is hidden.
                    if (go && !coverReady && pos > 0.05) { coverReady = true; ctl.controls.currentPosition = 0; return; }
                }
                catch { go = true; }
            if (go) HideCover();
        }

        void HideCover()
        {
            // A negative coverAt means no cover is active, so repeat calls do nothing and mute is
            // restored only once.
            if (cover == null || coverAt < 0) return;
            coverT.Stop();
            cover.Visible = false;
            coverAt = -1;
            try { player.Ocx.settings.mute = coverMute; } catch { }
        }

        #region 編集
        /// <summary>
        /// Loads hiddenF from EditConf, one trimmed name per line, skipping blank lines; a missing
        /// or unreadable file leaves the set empty. Closing the form is cancelled while an edit
        /// copy exists and AskLeave declines.
        /// </summary>
        void SetupEdit()
        {
            // 右側の編集パネルと ✎ ボタン
            side = new Panel
            {
                Dock = DockStyle.Right, Width = 290, Visible = false,
                BackColor = PanelBg, AutoScroll = true, Padding = new Padding(10, 8, 6, 8),
            };
            body = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(10, 8),
            };
            side.Controls.Add(body);
            Controls.Add(side);

            pen = new NoFocusButton
            {
                Text = "✎ 編集", FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(58, 58, 66), ForeColor = Color.White,
                AutoSize = true, TabStop = false, Cursor = Cursors.Hand,
            };
            pen.FlatAppearance.BorderSize = 0;
            pen.Click += (s, e) => ToggleEdit();
            Controls.Add(pen);
            pen.BringToFront();
            Resize += (s, e) => PlacePen();
            PlacePen();

            // renderT acts as a one-shot delay: each tick stops it before rendering.
            renderT.Tick += (s, e) => { renderT.Stop(); Render(); };

            try
            {
                foreach (var name in File.ReadAllLines(EditConf))
                    if (name.Trim() != "") hiddenF.Add(name.Trim());
            }
            catch { }

            FormClosing += (s, e) =>
            {
                if (ebase != null && !AskLeave()) e.Cancel = true;
            };
        }

        void PlacePen()
        {
            if (pen == null) return;
            pen.Visible = !fullscreen;
            // Placed 10 px in from the top-right corner of the view area, and hidden in
            // fullscreen.
            pen.Location = new Point(View().Right - pen.Width - 10, 10);
            pen.BringToFront();
            PlaceTools();
        }

        /// <summary>
        /// Sums the absolute values of the adjustments; it is zero only when all four are zero. For
        /// example, bright 5 and contrast -3 give 8.
        /// </summary>
        int Pending { get { return Math.Abs(bright) + Math.Abs(contrast) + Math.Abs(sat) + Math.Abs(temp); } }

        void ToggleEdit()
        {
            if (!editing)
            {
                editing = true;
                side.Visible = true;
                pen.Text = "✕ 編集をとじる";
                // Editing starts only for a still image that is not inside a zip. The panel is
                // built either way.
                if (idx >= 0 && idx < items.Count && !VideoOn && zipPath == null)
                    BeginEdit();
                BuildPanel();
            }
            else
            {
                // If AskLeave declines, editing stays open. Otherwise DropEdit discards the copy
                // and Show reloads the image as displayed.
                if (ebase != null && !AskLeave()) return;
                editing = false;
                side.Visible = false;
                pen.Text = "✎ 編集";
                if (ebase != null)
                {
                    DropEdit();
                    Show(idx, false);
                }
            }
            PlacePen();
            fit = true;
            PlaceImage();
            Invalidate();
            ActiveControl = null;   // ボタンにフォーカスが残ると次のキー入力が ENTER 扱いでクリックされて編集を閉じる
        }

        void BeginEdit()
        {
            if (zipPath != null || idx < 0 || idx >= items.Count || Logic.IsVideo(items[idx])) return;
            try
            {
                var pair = LoadAt(idx, true);
                // Works on a converted copy, so the loaded bitmap is disposed and the pixel size
                // is taken from the copy.
                ebase = To32(pair.Item1);
                pair.Item1.Dispose();
                info = pair.Item2;
                info.Px = ebase.Size;
                // Bakes the pending rotation into the pixels: 90 and 180 map directly and any
                // other value rotates by 270. The copy now differs from the file, so it is marked
                // dirty.
                if (userRot != 0)
                {
                    ebase.RotateFlip(userRot == 90 ? RotateFlipType.Rotate90FlipNone
                                    : userRot == 180 ? RotateFlipType.Rotate180FlipNone
                                    : RotateFlipType.Rotate270FlipNone);
                    info.Px = ebase.Size;
                    userRot = 0;
                    bar.Visible = false;    // 焼いたので残りの分はなくなる
                    dirty = true;
                }
                else dirty = false;
                // Every adjustment and the tool start from neutral for the new copy.
                bright = contrast = sat = temp = 0;
                tool = Tool.None;
                Render();
                fit = true;
                PlaceImage();
                UpdateTitle();
            }
            catch
            {
                // A failed load leaves ebase null, which the rest of the code treats as not
                // editing.
                ebase = null;
                Toast("この画像は編集できません");
            }
        }
        #endregion
    }
}

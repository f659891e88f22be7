/*
 * Shows the images and videos of a folder, or the images inside a ZIP archive, one at a time from
 * a sorted path list (items) with a current index (idx). Open builds that list and picks the start
 * index, then Show takes the bitmap from the cache or decodes it, or passes a video file to an
 * embedded player. The cache is keyed by index into items, guarded by lk, and emptied whenever the
 * list is replaced or a video starts. Open and Show both ask about unsaved edits before replacing
 * anything, and declining leaves the current item on screen.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;

namespace CyriTia
{
    partial class Viewer : Form, IMessageFilter
    {
        const string PREF_KEY = @"Software\FenmeVio\ImageViewer";

        /// <summary>
        /// Full file paths in folder mode, or entry names when zipPath is set; idx indexes this
        /// list and stays -1 until something has been shown.
        /// </summary>
        List<string> items = new List<string>();
        /// <summary>
        /// Non-null only while a ZIP is open; Read and CurPath switch on it, and Show checks for
        /// video only when it is null, so a ZIP never plays video.
        /// </summary>
        string zipPath;
        int idx = -1;

        Bitmap img;
        Info info = new Info();
        double zoom = 1.0;
        bool fit = true;
        Point off, drag;
        bool dragging;
        int userRot;
        string msg = "";
        bool showInfo;
        readonly Timer msgT = new Timer { Interval = 2500 };
        /// <summary>
        /// Bitmaps keyed by index into items, always touched under lk; Show removes an entry when
        /// it uses it, so that bitmap then belongs to the view and is not disposed with the cache.
        /// </summary>
        readonly Dictionary<int, Tuple<Bitmap, Info>> cache = new Dictionary<int, Tuple<Bitmap, Info>>();
        readonly object lk = new object();
        FormWindowState before = FormWindowState.Normal;
        FormBorderStyle beforeB = FormBorderStyle.Sizable;
        bool fullscreen;
        readonly Button saveRot = new Button(), undoRot = new Button();
        readonly Panel bar = new Panel();

        public static bool TestMode;
        WmpHost player;
        string failMsg = "";
        Rectangle beforeR;
        Point lastMove = new Point(-1, -1);
        readonly Stack<Tuple<string, int>> dels = new Stack<Tuple<string, int>>();
        bool restoring;
        PictureBox cover;
        Timer coverT;
        int coverAt = -1;
        int coverWait;
        bool coverMute;
        bool coverReady;
        static readonly string[][] Feats;
        static readonly string EditConf;
        static readonly Color PanelBg;
        static readonly Color Amber;
        Panel side;
        Button pen;
        FlowLayoutPanel body;
        Label hint;
        bool editing;
        bool picking;
        Bitmap ebase;
        bool dirty;
        readonly List<Bitmap> undoL = new List<Bitmap>();
        readonly List<Bitmap> redoL = new List<Bitmap>();
        int bright;
        int contrast;
        int sat;
        int temp;
        TrackBar tBright;
        TrackBar tContrast;
        TrackBar tSat;
        TrackBar tTemp;
        Tool tool;
        Color ink = Color.White;
        int brushW = 24;
        int mosaicN = 14;
        int sharpV = 3;
        Rectangle cropR;
        int cropRatio;
        Point dragA;
        Point lastP;
        Point mouseAt;
        bool painting;
        string textS = "テキスト";
        int textSize = 64;
        int textShape;
        Color textC = Color.White;
        bool textEdge = true;
        HashSet<string> hiddenF = new HashSet<string>();
        HashSet<long> doneCells = new HashSet<long>();
        readonly Timer renderT = new Timer { Interval = 60 };
        static readonly ColorMatrix Sepia;
        static readonly double[] Ratios;
        FlowLayoutPanel tools;
        Button fullBtn;
        bool cursorHidden;
        readonly ToolTip tips = new ToolTip();
        readonly Timer toolsT = new Timer { Interval = 2500 };
        Point downAt;
        Windows.ApplicationModel.DataTransfer.DataTransferManager dtm;
        Windows.Storage.StorageFile shareFile;
        string shareName;
        Button loopBtn;
        bool loop;
        int edgeZone;
        /// <summary>
        /// -1 marks an unset point; once a video's duration is read, the range becomes start 0 with
        /// the end still -1, which the label reports as playing the whole video.
        /// </summary>
        double vStart = -1, vEnd = -1;
        bool vMute;
        bool vBusy;
        Label vInfo;

        static Viewer()
        {
            // 編集パネルの 欄（この 順に 並ぶ）
            Feats = new[]
            {
                new[] { "tone", "色調" }, new[] { "sharp", "くっきり・ぼかし" }, new[] { "crop", "切り抜き" },
                new[] { "size", "大きさ" }, new[] { "turn", "回す・裏返す" }, new[] { "mosaic", "モザイク" },
                new[] { "brush", "ブラシ・スポイト" }, new[] { "text", "文字入れ" }, new[] { "white", "白飛ばし" },
                new[] { "video", "動画の 切り取り・コマ保存" },
            };
            // The list of hidden edit features lives in the user's roaming application data
            // folder.
            EditConf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FenmeVio", "ImageViewer", "hidden-features.txt");
            PanelBg = Color.FromArgb(44, 44, 50);
            Amber = Color.FromArgb(245, 158, 11);
            Sepia = new ColorMatrix(new float[][]
            {
                new float[] { .393f, .349f, .272f, 0, 0 },
                new float[] { .769f, .686f, .534f, 0, 0 },
                new float[] { .189f, .168f, .131f, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { 0, 0, 0, 0, 1 },
            });
            // 切り抜きの 比率（幅 ÷ 高さ）: 自由, 1:1, 4:3, 3:4, 16:9, 9:16
            Ratios = new[] { 0, 1, 4 / 3.0, 3 / 4.0, 16 / 9.0, 9 / 16.0 };
        }

        public Viewer()
        {
            loop = LoadLoop();
            Text = "ネコビューア";
            BackColor = Color.FromArgb(30, 30, 34);
            ForeColor = Color.White;
            DoubleBuffered = true;
            KeyPreview = true;
            AllowDrop = true;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Yu Gothic UI", 10f);
            ClientSize = new Size(1000, 700);
            MinimumSize = new Size(320, 240);
            // Any failure to take the icon from the executable leaves the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            bar.Dock = DockStyle.Bottom;
            bar.Height = 44;
            bar.BackColor = Color.FromArgb(60, 52, 40);
            bar.Visible = false;
            var lab = new Label
            {
                Text = "回転した向きをファイルに保存しますか？（JPEG は画質を落とさずに保存）",
                AutoSize = false, Left = 12, Top = 12, Width = 520, ForeColor = Color.White
            };
            saveRot.Text = "保存"; saveRot.SetBounds(540, 7, 80, 30);
            saveRot.BackColor = Amber; saveRot.FlatStyle = FlatStyle.Flat; saveRot.ForeColor = Color.White;
            saveRot.Click += (s, e) => SaveRot();
            undoRot.Text = "元に戻す"; undoRot.SetBounds(626, 7, 90, 30); undoRot.FlatStyle = FlatStyle.Flat;
            // Dropping the rotation reloads the current item, and Show draws it again at rotation
            // 0.
            undoRot.Click += (s, e) => { userRot = 0; bar.Visible = false; Show(idx, false); };
            bar.Controls.AddRange(new Control[] { lab, saveRot, undoRot });
            Controls.Add(bar);

            // Fires once per message, 2.5 s after it starts, then clears the text and repaints.
            msgT.Tick += (s, e) => { msgT.Stop(); msg = ""; Invalidate(); };
            DragEnter += (s, e) =>
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            DragDrop += (s, e) =>
            {
                var fs = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped path is opened; Open builds the rest of the list from its
                // folder or archive.
                if (fs != null && fs.Length > 0) Open(fs[0]);
            };
            ContextMenuStrip = BuildMenu();
            // Registered for the whole application, so PreFilterMessage sees messages before the
            // child controls get them.
            Application.AddMessageFilter(this);
            // Closing the window stops and closes any playing video.
            FormClosing += (s, e) => StopVideo();
            SetupEdit();
            SetupTools();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A failure here is ignored so the window still opens.
            try { int on = 1; W.DwmSetWindowAttribute(Handle, 20, ref on, 4); } catch (Exception) { }
        }

        ContextMenuStrip BuildMenu()
        {
            return new ContextMenuStrip
            {
                Items =
                {
                    { "開く…（Ctrl+O）", null, (s, e) => OpenDialog() },
                    { "全画面（F11・Enter）", null, (s, e) => Full() },
                    { "編集（E）", null, (s, e) => ToggleEdit() },
                    { "右に回す（R）", null, (s, e) => Rot(90) },
                    { "左に回す（L）", null, (s, e) => Rot(270) },
                    { "画像をコピー（Ctrl+C）", null, (s, e) => CopyImg() },
                    { "撮影の情報（I）", null, (s, e) => { showInfo = !showInfo; Invalidate(); } },
                    { "エクスプローラーで表示", null, (s, e) => { var p = CurPath();
                        // The path is quoted so spaces survive; with a ZIP open CurPath returns
                        // the archive, so Explorer selects the archive itself.
                        if (p != null) Process.Start("explorer.exe", "/select,\"" + p + "\""); } },
                    { "ごみ箱へ（Delete）", null, (s, e) => Del() },
                    new ToolStripSeparator(),
                    { "右クリックの「プログラムから開く」に出す", null, (s, e) => Register() },
                    { "いつもこれで開く（Windows の既定のアプリ設定を開く）", null, (s, e) =>
                        { Register(); try { Process.Start("ms-settings:defaultapps"); } catch (Exception) { }
                          // Register runs first so the viewer can be found in the settings list
                          // that opens next.
                          Toast("「ネコビューア」を探して、使う形式で選んでください"); } },
                    { "使い方（キー）", null, (s, e) => Help() },
                }
            };
        }

        /// <summary>
        /// Returns the archive while a ZIP is open, otherwise the current file; with no valid index
        /// it returns zipPath, which is null in folder mode.
        /// </summary>
        string CurPath()
        {
            if (zipPath != null || idx < 0 || idx >= items.Count) return zipPath;
            return items[idx];
        }

        public void Open(string path)
        {
            try
            {
                // Unsaved edits are asked about before anything is replaced; declining keeps all as it was.
                if (ebase != null) { if (!AskLeave()) return; DropEdit(); }
                StopVideo();
                // The cache keys are indexes into items, which is replaced below, so old entries
                // would point at the wrong files; the copy makes a look-ahead still loading drop its bitmap.
                lock (lk) { foreach (var t in cache.Values) t.Item1.Dispose(); cache.Clear(); items = new List<string>(items); }
                userRot = 0;
                bar.Visible = false;

                if (Directory.Exists(path))
                {
                    // Directory.GetFiles lists only the folder's top level, so subfolders are not
                    // searched.
                    items = Logic.Sort(Directory.GetFiles(path).Where(Logic.IsMedia));
                    zipPath = null;
                    if (items.Count == 0) { Toast("このフォルダには画像・動画がありません"); return; }
                    Show(0, true);
                }
                else if (Logic.IsZip(path))
                {
                    // Entries of length 0, such as folder entries, and anything under __MACOSX are
                    // left out, and only image names are kept.
                    using (var za = ZipFile.OpenRead(path))
                        items = Logic.Sort(za.Entries.Where(en => en.Length > 0 && Logic.IsImage(en.FullName)
                            && !en.FullName.StartsWith("__MACOSX")).Select(en => en.FullName));
                    zipPath = path;
                    if (items.Count == 0) { Toast("この ZIP には画像がありません"); return; }
                    Show(0, true);
                }
                else
                {
                    // A single file opens its whole folder; the match is case-insensitive on the
                    // full path.
                    var d = Path.GetDirectoryName(Path.GetFullPath(path));
                    items = Logic.Sort(Directory.GetFiles(d).Where(Logic.IsMedia));
                    zipPath = null;
                    int i = items.FindIndex(x => string.Equals(x, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
                    // A path missing from the filtered list is put first, so the chosen file still
                    // opens and the folder follows it.
                    if (i < 0) { items.Insert(0, Path.GetFullPath(path)); i = 0; }
                    Show(i, true);
                }
            }
            catch (Exception ex) { Toast("開けませんでした: " + ex.Message); }
        }

        /// <summary>
        /// The whole file or entry is copied into memory, so the returned stream holds no file or
        /// archive handle; the caller disposes it.
        /// </summary>
        Stream Read(int i)
        {
            if (zipPath == null) return new MemoryStream(File.ReadAllBytes(items[i]));
            using (var za = ZipFile.OpenRead(zipPath))
            {
                var ms = new MemoryStream();
                // Entries are looked up by the same full name that was stored in items.
                using (var es = za.GetEntry(items[i]).Open()) es.CopyTo(ms);
                ms.Position = 0;
                return ms;
            }
        }

        // -------- 表示 --------

        Size ScreenSize()
        {
            // The size of the screen that holds the form is passed to the decoder as its target
            // size.
            return Screen.FromControl(this).Bounds.Size;
        }

        Tuple<Bitmap, Info> LoadAt(int i, bool full)
        {
            // Folder videos throw here instead of being decoded, so a caller's catch handles them
            // like an unreadable image.
            if (zipPath == null && Logic.IsVideo(items[i])) throw new InvalidOperationException("video");
            Info inf;
            Stream st = Read(i);
            try
            {
                Bitmap b = Wic.Load(st, ScreenSize(), full, out inf);
                return Tuple.Create(b, inf);
            }
            catch (Exception)
            {
                // The first decoder may have read part of the stream, so it is rewound before the
                // GDI+ path reads it from the start; if that also throws, the exception reaches
                // the caller.
                st.Position = 0;
                return Gdi(st);
            }
            finally { st.Dispose(); }
        }

        static Tuple<Bitmap, Info> Gdi(Stream s)
        {
            using (var img = Image.FromStream(s))
            {
                // The image is redrawn into a new 32-bit bitmap so the result no longer depends on
                // the source stream, which is disposed right after this returns. It is not
                // premultiplied: libgdiplus crashes turning a premultiplied bitmap that was drawn on.
                var b = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(Color.Transparent);
                    g.DrawImage(img, 0, 0, img.Width, img.Height);
                }
                // Only pixel size and a format name from RawFormat (such as "Jpeg") are filled in;
                // no other metadata comes through this path.
                return Tuple.Create(b, new Info { Px = b.Size, Format = new ImageFormatConverter().ConvertToString(img.RawFormat) });
            }
        }

        void Show(int i, bool fresh)
        {
            // An index outside the list is ignored, so paging past either end does nothing.
            if (i < 0 || i >= items.Count) return;
            if (ebase != null) { if (!AskLeave()) return; DropEdit(); }
            // Videos skip the cache and decoding; the edit panel is rebuilt for the video when
            // editing is on.
            if (zipPath == null && Logic.IsVideo(items[i])) { ShowVideo(i); if (editing) BuildPanel(); return; }
            StopVideo();
            failMsg = "";
            Tuple<Bitmap, Info> t = null;
            // Taking the entry out under the lock hands the bitmap over to Swap, so later cache
            // clearing cannot dispose the shown image.
            lock (lk) { if (cache.TryGetValue(i, out t)) cache.Remove(i); }
            try { if (t == null) t = LoadAt(i, false); }
            catch (Exception)
            {
                // The index still moves on a failed load, so paging can go past a broken file; the
                // view is cleared and failMsg keeps the reason for drawing.
                idx = i;
                Swap(null);
                info = new Info();
                Toast(failMsg = "この画像は読めませんでした（形式に対応する Windows の部品が無いか、壊れています）");
                UpdateTitle();
                return;
            }
            // State changes only after the load succeeds, so a failed decode does not reset zoom,
            // rotation or fit for the wrong picture.
            idx = i;
            userRot = 0;
            bar.Visible = false;
            Swap(t.Item1);
            info = t.Item2;
            fit = true;
            PlaceImage();
            UpdateTitle();
            Invalidate();
            // The next index is loaded ahead once the current one is on screen.
            Prefetch(i + 1);
            Trim();
            if (editing) { BeginEdit(); BuildPanel(); }
        }

        /// <summary>
        /// StopVideo only hides the player, so true here means a video is on screen now, not just
        /// that a player exists.
        /// </summary>
        bool VideoOn { get { return player != null && player.Visible; } }

        void ShowVideo(int i)
        {
            failMsg = "";
            vStart = vEnd = -1;
            idx = i;
            userRot = 0;
            bar.Visible = false;
            Swap(null);
            info = new Info { Format = "動画" };
            // Bitmaps cached for neighbouring items are released while a video plays.
            lock (lk) { foreach (var t in cache.Values) t.Item1.Dispose(); cache.Clear(); }
            try
            {
                // The player is created once and reused for every later video.
                if (player == null)
                {
                    player = new WmpHost();
                    Controls.Add(player);
                    player.CreateControl();
                }
                // Runs before the URL is set, so the per-extension registry value is in place
                // before the player opens the file.
                NoExtPrompt(Path.GetExtension(items[i]));
                player.Bounds = View();
                player.Visible = true;
                player.BringToFront();
                // The player is a child control added later than the overlays, so the pen button
                // and tool strip are raised above it again.
                if (pen != null) pen.BringToFront();
                if (tools != null) tools.BringToFront();
                dynamic o = player.Ocx;
                o.uiMode = "full";
                o.stretchToFit = true;
                o.enableContextMenu = false;
                o.settings.autoStart = true;
                // The loop setting is applied before the URL so it holds for this video from its
                // start.
                ApplyLoop();
                o.URL = items[i];
                ShowCover(i, items[i]);
                ShowLoopBtn(true);
            }
            catch (Exception)
            {
                // A player that could not be created (no Windows Media Player; Mono's AxHost) is
                // taken off the form, so nothing later asks it to hide or to handle keys; Mono's
                // failed Controls.Add also leaves the form's layout suspended.
                if (player != null && !player.Created) { Controls.Remove(player); player.Dispose(); player = null; ResumeLayout(); }
                StopVideo();
                Toast(failMsg = "この動画は流せませんでした（Windows の動画の部品が無いか、形式に対応していません）");
            }
            UpdateTitle();
            Invalidate();
            Trim();
            // at records which item this timer belongs to; if the user pages away, the stale timer
            // stops, so it cannot drop the next video's cover with a message.
            int at = i, waited = 0;
            // Polls every 500 ms; waited counts ticks, so 120 ticks is about 60 seconds before it
            // gives up reading the duration.
            Timer chk = new Timer { Interval = 500 };
            chk.Tick += (s, e) =>
            {
                waited++;
                if (VideoOn == false || at != idx) { chk.Stop(); return; }
                // No more waiting is needed once the cover is gone or looping is on.
                if (!cover.Visible || loop) { chk.Stop(); return; }
                if (waited > 120 && cover.Visible)
                {
                    chk.Stop(); HideCover();
                    Toast("この動画の再生時間を読めませんでした");
                    return;
                }
                dynamic o2 = player.Ocx;
                int state = o2.playState;
                // Keeps polling until the player reports the state this check waits for and has a
                // media object.
                if (state != 3 || o2.currentMedia == null) return;
                double dur = (double)o2.currentMedia.duration;
                if (dur <= 0) return;
                chk.Stop(); HideCover();
                // With the duration known, the range is reset to the whole video and the loop
                // setting is applied to it.
                vStart = 0; vEnd = -1;
                ApplyLoop();
                if (vInfo != null) vInfo.Text = "再生中（全部）";
                Invalidate();
            };
            chk.Start();
        }

        /// <summary>
        /// Writes a per-user value for this extension under the player's registry key only when
        /// none exists, so an existing setting is kept; registry errors are ignored.
        /// </summary>
        static void NoExtPrompt(string ext)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\MediaPlayer\Player\Extensions\" + ext.ToLowerInvariant()))
                    if (k.GetValue("Permissions") == null) k.SetValue("Permissions", 32, RegistryValueKind.DWord);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The cover and loop button are hidden even when no video is on; the player itself is
        /// closed and hidden but kept for reuse.
        /// </summary>
        void StopVideo()
        {
            HideCover();
            ShowLoopBtn(false);
            if (!VideoOn) return;
            // Errors from closing the player are ignored so hiding still happens.
            try { dynamic o = player.Ocx; o.close(); } catch (Exception) { }
            player.Visible = false;
        }
    }
}

/*
 * Supplies the viewer's editing, toolbar, sharing and printing behaviour on the same form. Mouse
 * handlers turn screen points into image pixels with ImgPt and draw on ebase, while EditPaint
 * overlays the crop frame and brush outline on screen. SaveEdit, Share, CopyImg and PrintCur all
 * read the current bitmap, either ebase when Pending is zero or otherwise img. CurrentFile decides
 * whether the file on disk can be handed out unchanged or whether a JPEG copy must first be
 * written to a temporary folder. The toolbar is built once by SetupTools, and PlaceTools then
 * keeps it, the player and the cover laid out whenever the form is resized.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace CyriTia {
    internal partial class Viewer : Form, IMessageFilter {
        /// <summary>
        /// RotateFlip changes a bitmap in place, so the work is done on a clone and the bitmap
        /// passed in is never altered.
        /// </summary>
        void Turn(RotateFlipType how) { Apply(b => { Bitmap c = (Bitmap)b.Clone(); c.RotateFlip(how); return c; }); }

        // 色を直す 土台。元の 大きさを 保ったまま、同じ 画素の 上で 計算する。
        // （直したいのは 写っている 絵であって、その 大きさではない）
        static Bitmap Matrix(Bitmap b, ColorMatrix m) {
            // The output is always 32bpp ARGB, because Graphics.FromImage cannot draw onto indexed
            // pixel formats that a loaded source may use.
            Bitmap o = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(o)) {
                using (ImageAttributes a = new ImageAttributes()) {
                    a.SetColorMatrix(m);
                    g.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, a);
                }
            }
            return o;
        }

        /// <summary>
        /// Copies any bitmap into 32bpp ARGB at the same size.
        /// </summary>
        static Bitmap To32(Bitmap b) {
            Bitmap o = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
            // SourceCopy writes the source's alpha values directly instead of blending them over
            // the new transparent bitmap.
            using (Graphics g = Graphics.FromImage(o)) { g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy; g.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height)); }
            return o;
        }

        /// <summary>
        /// Crops ebase to the current selection, or prompts for a selection when none has been
        /// dragged yet.
        /// </summary>
        void DoCrop() {
            if (ebase == null) return;
            // A selection narrower or shorter than 2 image pixels counts as no selection, so the
            // crop tool is shown and the user is asked to drag.
            if (cropR.Width < 2 || cropR.Height < 2) { SetTool(Tool.Crop); if (tool == Tool.None) SetTool(Tool.Crop); Toast("画像の 上を ドラッグして 範囲を えらんでください"); return; }
            // The rectangle is copied before cropR is cleared, so the lambda below still gets the
            // selection after the crop state is reset.
            Rectangle r = cropR; cropR = Rectangle.Empty; tool = Tool.None; SetHint();
            // Intersecting with the bitmap's own bounds keeps Clone from being handed a rectangle
            // that reaches past the image.
            Apply(b => b.Clone(Rectangle.Intersect(r, new Rectangle(0, 0, b.Width, b.Height)), PixelFormat.Format32bppArgb));
        }

        /// <summary>
        /// Converts a client point to image pixels, for example off.X 40, zoom 2, X 45 gives 2.
        /// Floor rather than truncation makes X 39 give -1, so points left of the image fall
        /// outside its bounds instead of landing on column 0.
        /// </summary>
        Point ImgPt(Point p) { return new Point((int)Math.Floor((p.X - off.X) / zoom), (int)Math.Floor((p.Y - off.Y) / zoom)); }
        /// <summary>
        /// Does the reverse of ImgPt for a rectangle, truncating each scaled value to whole screen
        /// pixels.
        /// </summary>
        Rectangle ScreenRect(Rectangle r) { return new Rectangle((int)(r.X * zoom) + off.X, (int)(r.Y * zoom) + off.Y, (int)(r.Width * zoom), (int)(r.Height * zoom)); }

        Rectangle CropFrom(Point a, Point b) {
            // 比率を決めたときは 余白ができないよう 一番広く合う 大きさにそろえる
            int w = Math.Abs(b.X - a.X), h = Math.Abs(b.Y - a.Y);
            // With a ratio r above zero the shorter side is grown to fit, for example w 300, h
            // 100, r 1.5 gives 300 > 150, so h becomes 200. A ratio of zero or less leaves the
            // drag's own shape.
            double r = Ratios[cropRatio];
            if (r > 0) {
                if (w > h * r) h = (int)(w / r); else w = (int)(h * r);
            }
            // When the drag runs left or up from the start point, the origin moves back by the
            // width or height so the rectangle keeps a positive size.
            Rectangle rr = new Rectangle(b.X >= a.X ? a.X : a.X - w, b.Y >= a.Y ? a.Y : a.Y - h, w, h);
            return Rectangle.Intersect(rr, new Rectangle(0, 0, ebase.Width, ebase.Height));
        }

        bool EditDown(MouseEventArgs e) {
            // Returning false lets the caller handle the click as normal viewing when no edit tool
            // is active.
            if (ebase == null || tool == Tool.None || e.Button != MouseButtons.Left) return false;
            Point p = ImgPt(e.Location);
            switch (tool) {
                case Tool.Crop: dragA = p; cropR = Rectangle.Empty; painting = true; break;
                case Tool.Picker:
                    // The picked colour is made fully opaque, and the point is tested against img
                    // first, because GetPixel throws outside the bitmap.
                    if (p.X >= 0 && p.Y >= 0 && p.X < img.Width && p.Y < img.Height) { Color c = img.GetPixel(p.X, p.Y); ink = Color.FromArgb(255, c); BuildPanel(); }
                    tool = Tool.Brush; SetHint(); break;
                case Tool.Text:
                    if (string.IsNullOrWhiteSpace(textS)) { Toast("先に 右の 欄に 文字を 入れてください"); return true; }
                    // ebase is swapped for a clone before drawing, so the bitmap object held
                    // before Push is not drawn on.
                    Commit(); Push(); ebase = (Bitmap)ebase.Clone();
                    Filters.DrawText(ebase, p, textS, textSize, textC, textEdge, textShape); dirty = true; Render();
                    break;
                default:
                    Commit(); Push(); ebase = (Bitmap)ebase.Clone();
                    // doneCells is cleared only here at stroke start, so every Stroke call in one
                    // drag shares it until the button is pressed again.
                    doneCells.Clear();
                    // Calling Stroke with the same point twice puts a dot down at once, even if
                    // the mouse never moves.
                    painting = true; lastP = p; Stroke(p, p);
                    break;
            }
            return true;
        }

        bool EditMove(MouseEventArgs e) {
            if (ebase == null || tool == Tool.None) return false;
            mouseAt = e.Location;
            Point p = ImgPt(e.Location);
            if (painting) {
                // The crop rectangle is rebuilt from the fixed press point each move, while paint
                // strokes chain from the previous point through lastP.
                if (tool == Tool.Crop) cropR = CropFrom(dragA, p);
                else { Stroke(lastP, p); lastP = p; }
            }
            Invalidate(); return true;
        }

        bool EditUp(MouseEventArgs e) {
            if (ebase == null || tool == Tool.None) return false;
            // Only paint strokes mark the image changed, because dragging a crop selection does
            // not touch the pixels.
            if (painting && tool != Tool.Crop) dirty = true;
            painting = false;
            return true;
        }

        void Stroke(Point a, Point b) {
            // Dividing by zoom keeps the brush the same size on screen, for example brushW 20 at
            // zoom 4 draws 5 image pixels, and it is never below 1.
            float w = (float)Math.Max(1, brushW / zoom);
            if (tool == Tool.Brush) {
                using (Graphics g = Graphics.FromImage(ebase))
                using (Pen p = new Pen(ink, w) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }) {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // A zero-length line draws nothing with a pen, so a single point is filled as
                    // a round dot of the pen width instead.
                    if (a == b) using (SolidBrush sb = new SolidBrush(ink)) g.FillEllipse(sb, a.X - w / 2, a.Y - w / 2, w, w);
                    else g.DrawLine(p, a, b);
                }
            }
            else if (tool == Tool.Mosaic) Filters.MosaicLine(ebase, undoL[undoL.Count - 1], a, b, w / 2, Math.Max(2, (int)(mosaicN / zoom)), doneCells);
            Render();
        }

        void EditPaint(Graphics g) {
            if (ebase == null) return;
            if (tool == Tool.Crop && cropR.Width > 0) {
                Rectangle r = ScreenRect(cropR); Rectangle v = View();
                // The view minus the crop rectangle is darkened with alpha 140, leaving the
                // selected part at full brightness.
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(140, 0, 0, 0))) using (Region reg = new Region(v)) { reg.Exclude(r); g.FillRegion(dim, reg); }
                using (Pen p = new Pen(Amber, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) g.DrawRectangle(p, r);
                // The size label sits 34 pixels above the frame, clamped to 0 so it stays on
                // screen near the top edge.
                DrawBox(g, cropR.Width + " × " + cropR.Height, new Point(r.X, Math.Max(0, r.Y - 34)));
            }
            if (tool == Tool.Brush || tool == Tool.Mosaic) {
                // The outline uses brushW directly in screen pixels, matching the size Stroke gets
                // after dividing by zoom.
                if (View().Contains(mouseAt)) using (Pen p = new Pen(Color.FromArgb(220, 255, 255, 255), 1.5f)) g.DrawEllipse(p, mouseAt.X - brushW / 2, mouseAt.Y - brushW / 2, brushW, brushW);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // 矢印・Space・Enter・Tab は 押す ボタンの ショートカットに 取られないよう ここで 先に 受ける。
            // 動画のときは 邪魔しない。
            Keys k = keyData & Keys.KeyCode;
            if ((k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down || k == Keys.Space || k == Keys.Return || k == Keys.Home || k == Keys.End
                || k == Keys.PageUp || k == Keys.PageDown || k == Keys.Back || k == Keys.Tab) && msg.Msg == 0x100) {
                // 右の 欄で 矢印を 押したのに ここより先に 食われて 行を 選べなかった
                if ((side == null || !side.ContainsFocus) && !VideoOn) {
                    // Tab is swallowed so it never moves focus between buttons while the side
                    // panel is not focused.
                    if (k == Keys.Tab) return true;
                    KeyEventArgs ke = new KeyEventArgs(keyData);
                    OnKeyDown(ke);
                    // If OnKeyDown leaves Handled unset, the key falls through to the base
                    // processing below.
                    if (ke.Handled) return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        bool EditKey(KeyEventArgs e) {
            // E toggles edit mode even without an edit bitmap, while the shortcuts below need
            // ebase to exist.
            if (e.KeyCode == Keys.E && !e.Control) { ToggleEdit(); return true; }
            if (ebase == null) return false;
            if (e.Control && e.KeyCode == Keys.Z) { EditUndo(); return true; }
            if (e.Control && e.KeyCode == Keys.Y) { EditRedo(); return true; }
            if (e.Control && e.KeyCode == Keys.S) { SaveEdit(e.Shift); return true; }
            if (e.KeyCode == Keys.Return && tool == Tool.Crop) { DoCrop(); return true; }
            if (e.KeyCode == Keys.Escape && tool != Tool.None) { SetTool(tool); return true; }
            return false;
        }

        bool SaveEdit(bool overwrite) {
            if (ebase == null || idx < 0 || idx >= items.Count) return false;
            Commit();
            string src = items[idx];
            string ext = Path.GetExtension(src).ToLowerInvariant();
            ImageFormat fmt = Filters.FormatOf(ext);
            // Overwriting is done only when the extension maps to a known format, and any other
            // type is saved as a new PNG.
            bool ow = overwrite && fmt != null;
            if (fmt == null) { fmt = ImageFormat.Png; ext = ".png"; }
            string dest = ow ? src : Filters.FreeName(Path.Combine(Path.GetDirectoryName(src), Path.GetFileNameWithoutExtension(src) + "_編集" + ext));
            // The image is written to a temporary name first, so a failed save does not touch the
            // original or leave a partly written dest.
            string tmp = dest + ".solsavik-tmp";
            try {
                Filters.Save(ebase, tmp, fmt);
                // When overwriting, the original goes to the recycle bin before the move, since
                // File.Move does not replace an existing file.
                if (ow) FileSystem.DeleteFile(src, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                File.Move(tmp, dest);
            } catch (Exception ex) {
                // Cleanup is best effort, and a failure to delete tmp must not hide the original
                // error shown to the user.
                try { File.Delete(tmp); } catch (Exception) { }
                Toast("保存できませんでした: " + ex.Message);
                return false;
            }
            dirty = false;
            // Cached decodes of the old file would show the image as it was before the save, so
            // the cache is dropped under the same lock its other users take; the list becomes a copy,
            // because the insert below shifts the index a look-ahead still loading would be stored under.
            lock (lk) { cache.Clear(); items = new List<string>(items); }
            // The new file is listed right after the current one. overwrite equal to ow means a
            // plain save under a new name, while overwrite true with ow false means the format
            // fell back to PNG.
            if (!ow) { items.Insert(idx + 1, dest); Toast(overwrite == ow ? "別名で 保存しました: " + Path.GetFileName(dest) : "この 形式は 上書きできないので PNG で 別名 保存しました"); }
            else Toast("上書き 保存しました（元の 画像は ごみ箱に 入れました）");
            UpdateTitle();
            return true;
        }

        void SetupTools() {
            tools = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                BackColor = Color.FromArgb(58, 58, 66), Padding = new Padding(2)
            };
            // Both arrows step with the last argument false through Logic.Step.
            ToolBtn("◀", "前の 画像（← ・ホイール上）", () => Show(Logic.Step(idx, -1, items.Count, false), false));
            ToolBtn("▶", "次の 画像（→ ・ホイール下）", () => Show(Logic.Step(idx, 1, items.Count, false), false));
            ToolBtn("削除", "ごみ箱へ（Delete）。「戻す」で 元に 戻せます", () => Del());
            ToolBtn("↶ 戻す", "消した 画像を 戻す・編集を 1つ 戻す（Ctrl+Z）", () => { if (ebase != null) EditUndo(); else Undo(); });
            ToolBtn("⟳ 回す", "右に 回す（R）", () => Rot(90));
            ToolBtn("共有", "メールや アプリに 送る。チャットへは そのまま Ctrl+V で 貼れます", () => Share());
            ToolBtn("印刷", "印刷する", () => PrintCur());
            // Holds on to the loop button so LoopText and ShowLoopBtn can change it later, and it
            // stays hidden until ShowLoopBtn turns it on.
            loopBtn = ToolBtn("", "動画を くり返し 流す（押すと 切りかえ。選んだ 方を 覚えます）", () => ToggleLoop());
            loopBtn.Visible = false;
            LoopText();
            fullBtn = ToolBtn("⛶ 全画面", "全画面（F11・Enter）。全画面では マウスを 動かすと ボタンが 出ます", () => Full());
            Controls.Add(tools);
            tools.BringToFront();
            // In full screen the timer hides the toolbar and cursor, but it waits while the
            // pointer is over the toolbar and stops for good once full screen ends.
            toolsT.Tick += (s, e) => {
                if (!fullscreen) { toolsT.Stop(); return; }
                if (tools.Bounds.Contains(PointToClient(Cursor.Position))) return;
                toolsT.Stop();
                tools.Visible = false; CursorVis(false);
            };
            Resize += (s, e) => PlaceTools();
            PlaceTools();
        }

        static bool LoadLoop() {
            // A missing key or value counts as on, any nonzero value as on, and a registry error
            // also as on.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(PREF_KEY)) { object v = k == null ? null : k.GetValue("Loop"); return v == null || System.Convert.ToInt32(v) != 0; } }
            catch (Exception) { return true; }
        }

        void ToggleLoop() {
            loop = !loop;
            LoopText();
            ApplyLoop();
            // The choice is stored as DWORD 1 or 0, and a failed write is ignored, so the toggle
            // still applies to this session.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(PREF_KEY)) k.SetValue("Loop", loop ? 1 : 0, RegistryValueKind.DWord); }
            catch (Exception) { }
            Toast(loop ? "くり返し：オン" : "くり返し：オフ");
        }

        void LoopText() {
            if (loopBtn == null) return;
            loopBtn.Text = loop ? "↻ くり返し オン" : "↻ くり返し オフ";
            loopBtn.BackColor = loop ? Color.FromArgb(70, 110, 160) : Color.FromArgb(58, 58, 66);
        }

        void ApplyLoop() {
            if (player == null) return;
            // A late-bound call on the player's control, and any failure is ignored so the loop
            // setting never stops playback.
            try { dynamic ocx = player.Ocx; ocx.settings.setMode("loop", loop); } catch (Exception) { }
        }

        void ShowLoopBtn(bool on) {
            if (loopBtn == null || loopBtn.Visible == on) return;
            loopBtn.Visible = on;
            PlaceTools();
        }

        Button ToolBtn(string t, string tip, Action a) {
            NoFocusButton b = new NoFocusButton {
                Text = t, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(58, 58, 66), ForeColor = Color.White,
                Margin = new Padding(0), Padding = new Padding(8, 4, 8, 4), Cursor = Cursors.Hand,
                MinimumSize = new Size(34, 0)
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(90, 90, 100);
            // Returns the button so callers can keep a reference to it, as loopBtn and fullBtn do.
            b.Click += (s, e) => a();
            tips.SetToolTip(b, tip);
            tools.Controls.Add(b);
            return b;
        }

        void PlaceTools() {
            if (tools == null) return;
            Rectangle r = View();
            // The usable right edge stops 8 pixels before the visible pen panel, or 10 pixels
            // before the view edge, and then 10 pixels more.
            int rightEdge = (pen != null && pen.Visible ? pen.Left - 8 : r.Width - 10) - 10;
            // 幅を 作業場所に 収め、はみ出したら 次の 行へ送る
            Size mx = new Size(Math.Max(80, rightEdge), 0);
            // A height of 0 leaves the height unlimited, so the wrapping panel can grow downward,
            // and the width never drops below 80.
            if (tools.MaximumSize != mx) tools.MaximumSize = mx;
            // The toolbar is centred, for example view 1000 and toolbar 400 gives x 300, and x is
            // never less than 10.
            int x = Math.Max(10, (r.Width - tools.Width) / 2);
            if (pen != null && pen.Visible && x + tools.Width > pen.Left - 8) x = Math.Max(10, pen.Left - 8 - tools.Width);
            tools.Location = new Point(x, 10);
            if (!fullscreen) tools.Visible = true;
            tools.BringToFront();
            if (player != null) player.Bounds = View();
            if (cover != null) cover.Bounds = View();
        }

        /// <summary>
        /// Height under the toolbar that other layout can reserve, which is 0 in full screen or
        /// before the toolbar exists.
        /// </summary>
        int TopBand { get { return tools == null || fullscreen ? 0 : tools.Bottom + 6; } }

        void CursorVis(bool on) {
            // Cursor.Show and Cursor.Hide keep a count, so the flag makes sure each is called only
            // once per state change.
            if (on && cursorHidden) { Cursor.Show(); cursorHidden = false; }
            else if (!on && !cursorHidden) { Cursor.Hide(); cursorHidden = true; }
        }

        void ToolsWake() {
            if (tools == null || !fullscreen) return;
            if (!tools.Visible) { tools.Visible = true; PlaceTools(); }
            // Restarting the timer delays the auto-hide from the last mouse activity.
            toolsT.Stop(); toolsT.Start();
        }

        // 画面の 左右 5 分の 1 を クリックすると 前後の 画像へ 送れる
        bool EdgeClick(MouseEventArgs e) {
            if (e.Button != MouseButtons.Left || !fit || tool != Tool.None || items.Count < 2) return false;
            // A release more than 4 pixels from downAt is treated as a drag, not a click.
            if (Math.Abs(e.X - downAt.X) > 4 || Math.Abs(e.Y - downAt.Y) > 4) return false;
            Rectangle v = View();
            // For a view 1000 wide the zone is 200, so X below 200 goes back and X above 800 goes
            // forward.
            int zone = v.Width / 5;
            if (e.X < zone) { Show(Logic.Step(idx, -1, items.Count, false), false); return true; }
            if (e.X > v.Width - zone) { Show(Logic.Step(idx, 1, items.Count, false), false); return true; }
            return false;
        }
        bool InEdge(Point p) {
            if (!fit || items.Count < 2) return false;
            Rectangle v = View(); int zone = v.Width / 5;
            return v.Contains(p) && (p.X < zone || p.X > v.Width - zone);
        }

        void EdgeHover(Point p) {
            Rectangle v = View(); int zone = v.Width / 5;
            // 0 means outside both zones, 1 the left zone and 2 the right, and the view is
            // repainted only when this changes.
            int z = !v.Contains(p) ? 0 : p.X < zone ? 1 : p.X > v.Width - zone ? 2 : 0;
            if (z != edgeZone) { edgeZone = z; Invalidate(); }
        }

        void EdgePaint(Graphics g) {
            if (!fit || tool != Tool.None || items.Count < 2 || VideoOn) return;
            Rectangle v = View();
            string ch = edgeZone == 1 ? "‹" : edgeZone == 2 ? "›" : null;
            if (ch == null) return;   // 左右の 端に いるときだけ 出す
            using (Font f = new Font("Yu Gothic UI", 40))
            using (SolidBrush strong = new SolidBrush(Color.FromArgb(150, 255, 255, 255)))
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(90, 0, 0, 0))) {
                // The 60 by 80 panel sits 12 pixels inside the left or right edge and is centred
                // vertically in the view.
                Rectangle pad = new Rectangle(ch == "‹" ? 12 : v.Width - 72, v.Y + v.Height / 2 - 40, 60, 80);
                g.FillRectangle(shade, pad);
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(ch, f, strong, pad, sf);
            }
        }

        string CurrentFile(bool forPrint) {
            if (idx < 0 || idx >= items.Count) return null;
            string src = CurPath();
            bool video = zipPath == null && Logic.IsVideo(items[idx]);
            // Videos cannot be printed, but they can be shared as the file itself.
            if (video) return forPrint ? null : src;
            // Files inside an archive get no extension, so they are never treated as printable and
            // always go through the temporary copy.
            string ext = zipPath == null ? Path.GetExtension(src).ToLowerInvariant() : "";
            bool printable = forPrint
                ? ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".tiff"
                : ext != "";
            // The file on disk is handed out only when the viewer shows it unchanged, with no
            // rotation, no unsaved edits and nothing pending.
            if (zipPath == null && userRot == 0 && !dirty && Pending == 0) {
                if (printable) return src;
            }
            Bitmap bmp = ebase != null && Pending == 0 ? ebase : img;
            if (bmp == null) return null;
            string dir = Path.Combine(Path.GetTempPath(), "FenmeVio", "share");
            Directory.CreateDirectory(dir);
            // Temporary copies older than one day are removed, and files that cannot be deleted
            // are skipped.
            foreach (string old in Directory.GetFiles(dir)) try { if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-1)) File.Delete(old); } catch (Exception) { }
            string name = Path.GetFileNameWithoutExtension(zipPath == null ? src : items[idx]);
            // 印刷できる 形式に書く。
            string path = Path.Combine(dir, name + ".jpg");
            // Always writes JPEG, which is also one of the formats accepted for printing.
            Filters.Save(bmp, path, ImageFormat.Jpeg);
            return path;
        }

        bool CopyFileAndImage(string p) {
            try {
                DataObject d = new DataObject();
                StringCollection c = new StringCollection(); c.Add(p); d.SetFileDropList(c);
                // A video is placed only as a file, while an image also goes on as a bitmap so
                // chat windows can paste the picture.
                if (img != null && !Logic.IsVideo(p)) d.SetImage(ebase != null && Pending == 0 ? ebase : img);
                // Passing true keeps the data on the clipboard after the program exits.
                Clipboard.SetDataObject(d, true);
                return true;
            } catch (Exception) { return false; }
        }

        void CopyImg() {
            string p;
            try { p = CurrentFile(false); } catch (Exception) { p = null; }
            if (p == null) { Toast("コピーする 画像が ありません"); return; }
            Toast(CopyFileAndImage(p) ? (Logic.IsVideo(p) ? "動画の ファイルを コピーしました（Ctrl+V で 貼れます）" : "画像を コピーしました（チャット・メールに Ctrl+V で 貼れます）") : "コピーできませんでした");
        }

        // 共有: まず クリップボードへ（チャットには Ctrl+V）、それから Windows の 共有の 画面
        async void Share() {
            string p;
            try { p = CurrentFile(false); } catch (Exception) { p = null; }
            if (p == null) { Toast("共有する 画像が ありません"); return; }
            // The clipboard is filled first, so the message below can still offer Ctrl+V if the
            // share screen cannot open.
            CopyFileAndImage(p);
            try {
                shareName = Path.GetFileName(p);
                shareFile = await StorageFile.GetFileFromPathAsync(p);
                // Mono has no Windows Runtime factory, and on x86_64 asking for it ends the program past any catch
                if (Type.GetType("Mono.Runtime") != null) throw new PlatformNotSupportedException();
                IDataTransferManagerInterop f = (IDataTransferManagerInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(DataTransferManager));
                // The transfer manager and its handler are set up once per window, and the handler
                // reads shareName and shareFile, so each later share sends the newest file.
                if (dtm == null) {
                    Guid iid = new Guid("a5caee9b-8708-49d1-8d36-67d25a8da00c");
                    dtm = (DataTransferManager)Marshal.GetObjectForIUnknown(f.GetForWindow(Handle, ref iid));
                    dtm.DataRequested += (s, e) => { e.Request.Data.Properties.Title = shareName; e.Request.Data.SetStorageItems(new IStorageItem[] { shareFile }); };
                }
                f.ShowShareUIForWindow(Handle);
            } catch (Exception) { Toast("共有の 画面を 開けませんでした。クリップボードに 入れたので Ctrl+V で 貼れます"); }
        }

        // 印刷: 余白の 内側に 縦横比を 保って いっぱいに、横長なら 用紙も 横に
        void PrintCur() {
            string p;
            try { p = CurrentFile(true); } catch (Exception) { p = null; }
            if (p == null) { Toast("印刷する 画像が ありません"); return; }
            try {
                // Reading all bytes into memory means the file is not kept open while the dialog
                // and printing run.
                using (Image im = Image.FromStream(new MemoryStream(File.ReadAllBytes(p))))
                using (PrintDocument doc = new PrintDocument { DocumentName = Path.GetFileName(p) })
                using (PrintDialog dlg = new PrintDialog { Document = doc, UseEXDialog = true }) {
                    // Wide images print in landscape.
                    doc.DefaultPageSettings.Landscape = im.Width > im.Height;
                    doc.PrintPage += (s, e) => {
                        Rectangle m = e.MarginBounds;
                        // The image is scaled by the smaller ratio to fit inside the margins, for
                        // example margins 700 by 1000 and image 1400 by 1000 give k 0.5, so it is
                        // drawn 700 by 500 and offset 250 down to centre it.
                        double k = Math.Min((double)m.Width / im.Width, (double)m.Height / im.Height);
                        int w = (int)(im.Width * k), h = (int)(im.Height * k);
                        e.Graphics.DrawImage(im, m.X + (m.Width - w) / 2, m.Y + (m.Height - h) / 2, w, h);
                    };
                    // Nothing is printed unless the user confirms the dialog.
                    if (dlg.ShowDialog(this) == DialogResult.OK) doc.Print();
                }
            } catch (Exception ex) { Toast("印刷できませんでした: " + ex.Message); }
        }
    }
}

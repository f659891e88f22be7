/*
 * Handles what the window does while a picture or video is shown. Key, wheel and mouse input
 * become moves between items, zoom, pan, turns, deletion and undo, and OnPaint draws the current
 * bitmap into the area that View() leaves free. Input handlers write img, zoom, off and fit, and
 * painting reads them. Most changes end with PlaceImage, UpdateTitle and Invalidate in that order,
 * so the offset, the title and the screen agree. Background threads share cache and items with the
 * UI under lk, and swapping items for a copy is how an unfinished look-ahead learns that indexes
 * have moved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyriTia
{
    partial class Viewer : Form, IMessageFilter
    {
        void TogglePlay()
        {
            // The player is reached through late binding, so any failure (no media yet, control
            // not ready) is swallowed and the key simply does nothing.
            try
            {
                dynamic o = player.Ocx;
                if ((int)o.playState == 3) o.controls.pause(); else o.controls.play();
            }
            catch (Exception) { }
        }

        // WMPコントロール ホストウィンドウが フォーカスを 持つと フォームの OnKeyDown には 届かない
        // → アプリ内メッセージを AddMessageFilter で 横取りして自前で処理する
        public bool PreFilterMessage(ref Message m)
        {
            // Only one message type is handled, and only while a video is on and this window is
            // active; anything else goes on to normal dispatch.
            if (m.Msg != 0x0100 || !VideoOn || Form.ActiveForm != this) return false;
            Keys k = (Keys)(int)m.WParam;
            if (k == Keys.Space) { TogglePlay(); return true; }
            // 上下キーは コントロール側へ 渡して WMP 標準の 音量調整に任せる
            if (k == Keys.Up || k == Keys.Down) return false;
            // The current modifier state is added so Ctrl+Z, Ctrl+C and similar shortcuts reach
            // OnKeyDown just as they do for photos.
            var ev = new KeyEventArgs(k | Control.ModifierKeys);
            OnKeyDown(ev);                  // Handled が 立てば メッセージは ここで 止める
            return ev.Handled;              // ←→ は OnKeyDown に 落ちて 写真と 同じく Show() で 前後へ
        }

        // ---------- 画像・表示 ----------
        void Swap(Bitmap b)
        {
            // Passing null is allowed; it just drops the current bitmap. Re-setting the same
            // bitmap must not dispose it, or the picture being shown would become unusable.
            var old = img; img = b;
            if (old != null && !ReferenceEquals(old, b)) old.Dispose();
        }

        // 指定の 1枚だけ 先に 読んでおく（ほかの 読み置きは 捨てる）
        void Prefetch(int i)
        {
            // Every cached bitmap except index i is disposed, so the cache holds at most the one
            // wanted item plus whatever a running load adds.
            lock (lk)
            {
                foreach (int k in cache.Keys.Where(k => k != i).ToList())
                { cache[k].Item1.Dispose(); cache.Remove(k); }
                if (i >= items.Count || cache.ContainsKey(i)) return;
            }
            // The list reference is captured so the loader can tell afterwards whether Del or
            // UndoDone replaced the list while it was decoding.
            List<string> gen = items;
            var t = new Thread(() =>
            {
                try
                {
                    var r = LoadAt(i, false);            // フル解像度
                    // A result is kept only if the list is still the same object and nothing
                    // filled that slot meanwhile; otherwise it is disposed, so no bitmap is left
                    // unowned.
                    lock (lk) { if (ReferenceEquals(gen, items) && !cache.ContainsKey(i)) cache[i] = r; else r.Item1.Dispose(); }
                }
                catch (Exception) { }
            })
            { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // 見た後は メモリを OS へ 返す
        static void Trim()
        {
            // Collecting first frees managed bitmaps before the working-set call; errors are
            // ignored because trimming is only an optimisation.
            try { GC.Collect(); W.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns the logical pixel size from info, which can be larger than img when img is a
        /// reduced preview; layout and painting scale by this, not by img's own size.
        /// </summary>
        Size ShownSize() { return info.Px; }

        /// <summary>
        /// Starts from the client area, takes TopBand off the top, the status bar off the bottom
        /// and the side panel off the right. Example: a 800×600 client area with TopBand 40 and a
        /// visible 30 px bar gives Y=40, Height=530.
        /// </summary>
        Rectangle View()
        {
            var r = ClientRectangle;
            int top = TopBand; r.Y += top; r.Height -= top;     // コントロールの下から
            if (bar.Visible) r.Height -= bar.Height;
            if (side != null && side.Visible) r.Width -= side.Width;
            // The floor of 1 keeps fit and clamp arithmetic away from zero or negative heights
            // when the window is very small.
            if (r.Height < 1) r.Height = 1;
            return r;
        }

        void PlaceImage()
        {
            if (img == null) return;
            var v = View();
            // In fit mode both zoom and the offset are recomputed from scratch (offset input 0);
            // otherwise the current offset is only clamped to the new size.
            if (fit) zoom = Logic.Fit(ShownSize(), v.Size);
            int w = (int)(ShownSize().Width * zoom), h = (int)(ShownSize().Height * zoom);
            // off.Y is stored in client coordinates, so it is made relative to the view for
            // clamping and then v.Y is added back.
            off = new Point(Logic.Clamp(fit ? 0 : off.X, w, v.Width),
                            v.Y + Logic.Clamp(fit ? 0 : off.Y - v.Y, h, v.Height));    // 余白の上下を拘束
        }

        void Zoom(double z, Point at)
        {
            if (img == null) return;
            // Zoom is kept between 2% and 1600%; for example a request for 20 becomes 16.
            z = Math.Max(0.02, Math.Min(16, z));
            double old = zoom;
            fit = false; zoom = z;
            // Each offset is recomputed from the old and new zoom around the point at, so that
            // point is meant to stay under the cursor or view centre.
            off = new Point(Logic.Anchor(off.X, at.X, old, z), Logic.Anchor(off.Y, at.Y, old, z));
            // img can be a reduced preview smaller than the real size in info.Px. Once the zoomed
            // width passes 5% more than the preview holds, the full file is loaded. For example, a
            // 1000 px preview of a 4000 px photo at zoom 0.3 gives 1200 > 1050, so it reloads. The
            // view's unsaved turn (RotateFlipType 1..3 are 90, 180, 270) goes onto the full decode too.
            if (img.Width < ShownSize().Width && zoom * ShownSize().Width > img.Width * 1.05)
            {
                // If the full decode fails the preview stays in place and zooming still goes on at
                // the preview's resolution.
                try { var b = LoadAt(idx, true); b.Item1.RotateFlip((RotateFlipType)(userRot / 90)); Swap(b.Item1); } catch (Exception) { }
            }
            PlaceImage(); UpdateTitle(); Invalidate();
        }

        void Full()
        {
            if (!fullscreen)
            {
                // Window state, border and size are saved before anything changes so the second
                // call can put them back.
                before = WindowState; beforeB = FormBorderStyle;
                // 最大化中は 元の サイズを Bounds が 持っていない。Windows標準と 同じく 復元時の サイズへ 戻す
                beforeR = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                FormBorderStyle = FormBorderStyle.None;
                // The state becomes Normal before Bounds is set, so the screen-sized bounds apply
                // to the window itself and not only to the size it restores to.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
                fullscreen = true;
            }
            else
            {
                FormBorderStyle = beforeB;
                fullscreen = false;
                if (!beforeR.IsEmpty) Bounds = beforeR;    // 最大化中でも こわれず 戻せる
                // Bounds are restored before WindowState, so a window that was maximized maximizes
                // again with beforeR as its restore size.
                WindowState = before;
                CursorVis(true);
            }
            if (fullBtn != null) fullBtn.Text = fullscreen ? "全画面を やめる" : "⛶ 全画面";
            if (tools != null) tools.Visible = !fullscreen;      // 全画面は 見て 操るだけ
            PlacePen(); PlaceImage(); UpdateTitle(); Invalidate();
            if (fullscreen) ToolsWake();
        }

        /// <summary>
        /// In edit mode the turn goes to Turn and nothing here changes. Otherwise the bitmap turns
        /// in place, the logical size swaps width and height, and userRot builds up modulo 360 (270
        /// then 270 gives 180). The save bar shows while there is an unsaved turn and the item is
        /// not inside a ZIP.
        /// </summary>
        void Rot(int deg) { if (ebase != null) { Turn(deg == 90 ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate270FlipNone); return; } if (img == null) return; img.RotateFlip(deg == 90 ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate270FlipNone); info.Px = new Size(info.Px.Height, info.Px.Width); userRot = (userRot + deg) % 360; bar.Visible = userRot != 0 && zipPath == null; fit = true; PlaceImage(); UpdateTitle(); Invalidate(); }

        void SaveRot()
        {
            string p = CurPath(); if (p == null || userRot == 0) return;
            // A null result means failure; an empty string and any other string both mean success,
            // and they choose between the two success messages.
            string r = Wic.SaveRotation(p, userRot);
            bar.Visible = false;
            if (r == null) Toast("保存できませんでした（読み取り専用か、ほかのアプリが開いています）");
            else Toast(r == "" ? "向きを保存しました（画質はそのまま）" : "向きを保存しました");
            userRot = 0;
            // The file on disk has changed, so every cached decode is out of date; after userRot
            // is reset, Show reads the rotated file again.
            lock (lk) cache.Clear();
            Show(idx, false);                    // 新しいファイルを 読み直して 表示
        }

        // Delete: ごみ箱へ（まちがえても ごみ箱から 戻せます）
        void Del()
        {
            string p = CurPath();
            // Anything that is not a real file on disk (ZIP entries, a missing path) is refused
            // before any state is touched.
            if (zipPath != null || p == null || !File.Exists(p)) { Toast("ZIP の中の画像は消せません"); return; }
            StopVideo();                  // WMPが ファイルを 掴んでいる と ごみ箱へ 送れない
            if (ebase != null) DropEdit();
            try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); }
            catch (Exception) { Toast("ごみ箱へ移せませんでした"); return; }
            // RemoveAt shifts every later index down by one, so cached entries keyed by index
            // would point at the wrong files. All of them are disposed, not just the current one, and
            // the list becomes a copy, so a look-ahead still loading sees a new list and drops its bitmap.
            lock (lk) { foreach (var b in cache.Values) b.Item1.Dispose(); cache.Clear(); items = new List<string>(items); }
            items.RemoveAt(idx);
            // The path and its old index are pushed so Undo can put the file back at the same
            // position.
            dels.Push(Tuple.Create(p, idx));
            Toast("ごみ箱へ移しました（Ctrl+Z で戻す）: " + Path.GetFileName(p));
            if (items.Count == 0) { Swap(null); idx = -1; Text = "ネコビューア"; Invalidate(); return; }
            // The same index now points at the next file; after deleting the last of five (idx 4),
            // Min gives 3, the new last item.
            Show(Math.Min(idx, items.Count - 1), false);
        }

        // Ctrl+Z: ファイルを ごみ箱から 戻して 直前の 場所に 並べ直す
        void Undo()
        {
            if (dels.Count == 0) { Toast("戻すものはありません"); return; }
            // Only one restore runs at a time, and the entry is peeked, not popped, so UndoDone
            // can check it is still on top when the thread finishes.
            if (restoring) return;
            var top = dels.Peek(); string p = top.Item1;
            restoring = true;
            Toast("ごみ箱から 戻しています…");
            var t = new Thread(() =>
            {
                bool ok = Recycle.Restore(p);
                // The restore runs on its own STA thread so the window stays responsive;
                // BeginInvoke brings the result back to the UI thread before any state is touched.
                BeginInvoke((Action)(() => { restoring = false; UndoDone(top, ok); }));
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        void UndoDone(Tuple<string, int> top, bool ok)
        {
            string p = top.Item1;
            // 戻している あいだに ほかの 削除が 重なった場合は 辻褄を 合わせられないので やめる
            if (dels.Count == 0 || !ReferenceEquals(dels.Peek(), top)) return;
            if (!ok) { Toast("戻せませんでした（ごみ箱から手で戻してください）: " + Path.GetFileName(p)); dels.Pop(); return; }
            dels.Pop();
            // An empty list counts as the same folder, so a restored file can refill a viewer
            // whose every item was deleted.
            bool same = items.Count == 0 || string.Equals(Path.GetDirectoryName(items[0]), Path.GetDirectoryName(p), StringComparison.OrdinalIgnoreCase);
            if (!same) { Toast("元の場所に戻しました: " + Path.GetFileName(p) + (dels.Count > 0 ? "（あと " + dels.Count + " 個 戻せます）" : "")); return; }
            // Min keeps the insert in range if the list shrank; a saved index of 7 with 5 items
            // appends at 5.
            items.Insert(Math.Min(top.Item2, items.Count), p);
            int i = items.IndexOf(p);
            // The list is swapped for a copy so a look-ahead started before the insert sees a
            // different list and discards its result.
            lock (lk) { cache.Clear(); items = new List<string>(items); }
            Show(i, false);
            Toast("元に戻しました" + (dels.Count > 0 ? "（あと " + dels.Count + " 個 戻せます）" : ""));
        }

        void OpenDialog()
        {
            // Each known extension becomes a "*ext" pattern, joined by semicolons and followed by
            // the ZIP and CBZ patterns; a second filter lists all files.
            using (var ofd = new OpenFileDialog { Filter = "画像・動画・ZIP|" + string.Join(";", Logic.AllExts.Select(x => "*" + x)) + ";*.zip;*.cbz|すべて|*.*" })
                if (ofd.ShowDialog(this) == DialogResult.OK) Open(ofd.FileName);
        }

        // 「プログラムから開く」に 出す（HKCUなので 権利は いらない）
        void Register()
        {
            try
            {
                string exe = Application.ExecutablePath;
                string progId = @"Software\Classes\Applications\" + Path.GetFileName(exe);
                // Everything is written under HKCU under the executable's file name: a display
                // name, an open command with the file passed as a quoted "%1", and one empty value
                // per supported extension.
                using (var k = Registry.CurrentUser.CreateSubKey(progId))
                {
                    k.SetValue("FriendlyAppName", "ネコビューア");
                    using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + exe + "\" \"%1\"");
                    using (var s = k.CreateSubKey("SupportedTypes"))
                        foreach (var ext in Logic.AllExts) s.SetValue(ext, "");
                }
                // Each extension also gets an empty OpenWithList subkey named after the
                // executable; creating the key is all that is needed.
                foreach (var ext in Logic.AllExts)
                    using (Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext + @"\OpenWithList\" + Path.GetFileName(exe))) { }
                Toast("画像・動画を右クリック →「プログラムから開く」にネコビューアが出ます");
            }
            catch (Exception) { Toast("登録できませんでした"); }
        }

        // キーと マウスの 使い方
        void Help()
        {
            MessageBox.Show(this,
                "←→・ホイール: 前・次の画像\u3000Home/End: 最初・最後\n" +
                "Ctrl+ホイール・＋－: 拡大縮小\u30000: 窓に合わせる\u30001: 原寸\n" +
                "ダブルクリック: 合わせる⇔原寸\u3000ドラッグ: 動かす\n" +
                "R・L: 回す（保存するかは下に出ます）\n" +
                "Delete: ごみ箱へ\u3000Ctrl+C: コピー\u3000I: 撮影の情報\n" +
                "F11・Enter: 全画面\u3000Esc: 全画面をやめる／閉じる\n" +
                "画像・フォルダ・ZIP を窓にドラッグしても開けます\n" +
                "動画: Space で 止める・流す（←→ で 前・次の ファイル）\n" +
                "マウスだけでも: 上の ◀ ▶・削除・戻す・回す・共有・印刷、画像の 左右の 端を 押して 前・次\n" +
                "E: 編集（色調・切り抜き・モザイク・文字入れ など）\u3000Ctrl+S: 別名で保存",
                "ネコビューアの使い方");
        }

        void Toast(string t)
        {
            // Stopping and starting the timer again restarts the countdown, so a second toast gets
            // its full display time.
            msg = t; msgT.Stop(); msgT.Start(); Invalidate();   // 続けて 呼ばれても 消灯を 送り直す
        }

        void UpdateTitle()
        {
            if (idx < 0 || idx >= items.Count) return;
            long len = 0;
            // ZIP entries are not files on disk, so their size is reported as 0; a file that
            // cannot be read also leaves 0.
            try { len = zipPath == null ? new FileInfo(items[idx]).Length : 0; } catch (Exception) { }
            Text = Logic.Title(Path.GetFileName(items[idx]), idx, items.Count, info.Px, len, zoom);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // 右の列で 文字や数を 入力中なら 写真の ショートカットキーを 効かせない
            if (side != null && side.ContainsFocus && (ActiveControl is TextBoxBase || ActiveControl is NumericUpDown || ActiveControl is ComboBox)) return;
            if (EditKey(e)) { e.Handled = true; return; }   // 編集中の キーは ここで
            // The view always starts at client X 0, so only the vertical centre needs View's top
            // offset.
            Point ViewCenter() { var v = View(); return new Point(v.Width / 2, v.Y + v.Height / 2); }
            switch (e.KeyCode)
            {
                // When a video is playing, Space and Up/Down never reach here because
                // PreFilterMessage takes them first.
                case Keys.Right: case Keys.Down: case Keys.Space: case Keys.Next: Show(Logic.Step(idx, 1, items.Count, false), false); break;
                case Keys.Left: case Keys.Up: case Keys.Prior: case Keys.Back: Show(Logic.Step(idx, -1, items.Count, false), false); break;
                case Keys.Home: Show(0, false); break;
                case Keys.End: Show(items.Count - 1, false); break;
                case Keys.Oemplus: case Keys.Add: Zoom(Logic.ZoomIn(zoom), ViewCenter()); break;
                case Keys.OemMinus: case Keys.Subtract: Zoom(Logic.ZoomOut(zoom), ViewCenter()); break;
                case Keys.D0: case Keys.NumPad0: case Keys.Multiply: fit = true; PlaceImage(); UpdateTitle(); Invalidate(); break;
                case Keys.D1: case Keys.NumPad1: Zoom(1, ViewCenter()); break;
                case Keys.R: Rot(90); break;
                case Keys.L: Rot(270); break;
                case Keys.Delete: Del(); break;
                case Keys.I: showInfo = !showInfo; Invalidate(); break;
                case Keys.F11: case Keys.Return: Full(); break;
                case Keys.F1: Help(); break;
                case Keys.Escape:
                    if (fullscreen) Full();
                    else Close();
                    break;
                case Keys.C: if (e.Control) CopyImg(); break;
                case Keys.Z: if (e.Control) Undo(); break;
                case Keys.O: if (e.Control) OpenDialog(); break;
                // Keys that are not used return without setting Handled, so PreFilterMessage lets
                // them go on to the player.
                default: return;
            }
            e.Handled = true;   // 効いた キーは ほかの コントロールへ 渡さない（音量などの二重発火を防ぐ）
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // When the image is zoomed (not fit), the wheel zooms at the cursor. In fit mode it
            // moves between images unless Ctrl is held, and a wheel turn away from the user
            // (positive Delta) goes back.
            if (Control.ModifierKeys.HasFlag(Keys.Control) || !fit)
                Zoom(e.Delta > 0 ? Logic.ZoomIn(zoom) : Logic.ZoomOut(zoom), e.Location);
            else
                Show(Logic.Step(idx, e.Delta > 0 ? -1 : 1, items.Count, false), false);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || tool != Tool.None || InEdge(e.Location)) return;
            // A fitted image shown smaller than actual size goes to 100% around the click point;
            // any other state goes back to fit.
            if (fit && zoom < 1) Zoom(1, e.Location);
            else { fit = true; PlaceImage(); UpdateTitle(); Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            downAt = e.Location;
            if (EditDown(e)) return;                   // 編集中は 道具が 拾う
            if (e.Button == MouseButtons.Left) { dragging = true; drag = e.Location; }
            else if (e.Button == MouseButtons.XButton1) Show(Logic.Step(idx, -1, items.Count, false), false);
            else if (e.Button == MouseButtons.XButton2) Show(Logic.Step(idx, 1, items.Count, false), false);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Only a real change in cursor position shows the cursor and wakes the toolbar, so
            // repeated move events at the same spot do nothing.
            if (fullscreen && Cursor.Position != lastMove) { lastMove = Cursor.Position; CursorVis(true); ToolsWake(); }
            EdgeHover(e.Location);
            if (EditMove(e)) return;                  // 編集中は 道具が 拾う
            if (!dragging || img == null || fit) return;
            // The drag moves the offset by the mouse delta since the last event and then uses the
            // same clamping as PlaceImage, so panning cannot push the picture past the limits that
            // PlaceImage keeps.
            off.Offset(e.X - drag.X, e.Y - drag.Y);
            drag = e.Location;
            var v = View();
            off = new Point(Logic.Clamp(off.X, (int)(ShownSize().Width * zoom), v.Width),
                            v.Y + Logic.Clamp(off.Y - v.Y, (int)(ShownSize().Height * zoom), v.Height));
            Invalidate();
        }

        /// <summary>
        /// Drag state is cleared first, so the edit tool and the edge-click handler see a finished
        /// gesture.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { dragging = false; EditUp(e); EdgeClick(e); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); EdgeHover(new Point(-1, -1)); }   // 窓から マウスが 出たら 端の 目印も 消す

        protected override void OnResize(EventArgs e)
        { base.OnResize(e); PlaceImage(); UpdateTitle(); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var v = View();

            if (img == null)
            {
                using (var f = new Font("Yu Gothic UI", 14))
                using (var br = new SolidBrush(Color.FromArgb(170, 170, 176)))
                using (var fm = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(items.Count == 0
                        ? "画像・動画・フォルダ・ZIP をここにドラッグ\n（右クリック →「開く」でも）" : failMsg, f, br, v, fm);
            }
            else
            {
                // Logical size times zoom gives the on-screen size; the source rectangle below
                // maps that back onto img, which may be a smaller preview.
                int w = (int)(ShownSize().Width * zoom), h = (int)(ShownSize().Height * zoom);
                var dst = new Rectangle(off.X, off.Y, w, h);
                // Nearest-neighbour is used once each source pixel covers two or more screen
                // pixels; a 1000 px preview of a 4000 px photo at zoom 0.6 gives 2400/1000 = 2.4.
                g.InterpolationMode = zoom * ShownSize().Width / img.Width >= 2
                    ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;

                // 画面に 出ている ぶんだけ 元絵から 拾って 描く
                var shown = Rectangle.Intersect(dst, v);
                if (!shown.IsEmpty)
                {
                    // Example: a 2000 px wide bitmap drawn 4000 px wide gives sx 0.5, so a visible
                    // area starting 500 px to the right of dst starts at source x 250.
                    double sx = (double)img.Width / w, sy = (double)img.Height / h;
                    var src = new RectangleF((float)((shown.X - dst.X) * sx), (float)((shown.Y - dst.Y) * sy),
                                             (float)(shown.Width * sx), (float)(shown.Height * sy));
                    g.DrawImage(img, shown, src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel);
                }
            }
            EditPaint(g);
            EdgePaint(g);

            if (showInfo && img != null) DrawBox(g, InfoText(), new Point(12, 12));
            if (msg != "")
            {
                var s = g.MeasureString(msg, Font);
                // The toast box is centred across the view and placed 36 px above its bottom,
                // allowing for the measured text height.
                DrawBox(g, msg, new Point((int)(v.Width - s.Width) / 2 - 10, v.Bottom - (int)s.Height - 36));
            }
        }
    }
}

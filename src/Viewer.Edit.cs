/*
 * Runs the image editing side of the viewer and the panel that drives it, plus trimming and frame
 * capture for videos. The committed picture lives in ebase, and img is only what is drawn: either
 * ebase itself or a colour-adjusted copy that Render makes from the tone slider values. Each
 * destructive operation goes through Apply, which first bakes pending slider changes with Commit
 * and then pushes the old ebase onto undoL. undoL, redoL, ebase and img can share Bitmap
 * instances, so every disposal checks the others first. BuildPanel rebuilds the side panel from
 * Feats and hiddenF each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Forms;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace CyriTia
{
    /* Viewer: 画像 / ZIP / 動画を 開く + 編集パネルと Ctrl+Z / Ctrl+Y。 */
    partial class Viewer
    {
        // ────────────────── 画像編集 ──────────────────
        // 戻す／進むは Ctrl+Z / Ctrl+Y です。

        void DropEdit()
        {
            // Gathers every bitmap the editor may own. Distinct below keeps a bitmap that is held
            // twice, such as img being ebase, from being disposed twice.
            var all = new List<Bitmap>(undoL);
            all.AddRange(redoL);
            all.Add(ebase);
            all.Add(img);          // ebase が null でも 入っていれば 解放する
            img = null;
            foreach (var b in all.Where(b => b != null).Distinct()) b.Dispose();
            undoL.Clear(); redoL.Clear(); ebase = null; dirty = false;
            // Resets the tone values to zero so the next opened image starts with no adjustment.
            bright = contrast = sat = temp = 0;
            tool = Tool.None; painting = false;
        }

        // 次の画像へ行くとき・プログラムを閉じるとき: 変更を 別名で 保存するかを 聞きます。
        bool AskLeave()
        {
            // Nothing to ask when no image is being edited, or when nothing was changed and no
            // slider adjustment is pending.
            if (ebase == null || (!dirty && Pending == 0)) return true;
            var yn = MessageBox.Show(this,
                "編集した内容を 保存しますか？\n（はい＝別名で保存　いいえ＝保存しない）",
                "ネコビューア", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (yn == DialogResult.Cancel) return false;
            // No leaves without saving; Yes leaves only if the save-as succeeded, so a cancelled
            // or failed save keeps the user on the image.
            return yn != DialogResult.Yes || SaveEdit(false);
        }

        // 画面に 見せる画像（色スライダーの 動いている 間だけ 違うもの）。
        // 今 見えている画像・ebase・戻り候補は 解放しません。
        void SetView(Bitmap b)
        {
            Bitmap old = img;
            img = b;
            // old is disposed only when nothing else refers to it. For example, when a slider
            // preview replaces an earlier preview, the earlier one is in no list and is freed,
            // while ebase and history entries are kept.
            if (old != null && old != b && old != ebase
                && !undoL.Contains(old) && !redoL.Contains(old)) old.Dispose();
        }

        /// <summary>
        /// Rebuilds img from ebase. With no pending tone change the committed bitmap is shown
        /// directly; otherwise a new 32-bit ARGB copy is drawn through the colour matrix. The
        /// preview never changes ebase.
        /// </summary>
        void Render()
        {
            if (ebase == null) return;
            if (Pending == 0) { SetView(ebase); Invalidate(); return; }
            var dst = new Bitmap(ebase.Width, ebase.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(dst))
            using (var ia = new ImageAttributes())
            {
                // GDI+ multiplies each pixel's row vector (R, G, B, A, 1) by this 5×5 matrix, so
                // the fifth row holds per-channel offsets in the 0..1 range.
                ia.SetColorMatrix(ToneMatrix(bright, contrast, sat, temp));
                g.DrawImage(ebase, new Rectangle(0, 0, dst.Width, dst.Height),
                    0, 0, dst.Width, dst.Height, GraphicsUnit.Pixel, ia);
            }
            SetView(dst);
            Invalidate();
        }

        // 明るさ・コントラスト・彩度・色温度を 1つの 色行列に まとめます。
        public static ColorMatrix ToneMatrix(int bright, int contrast, int sat, int temp)
        {
            // Each slider runs from -100 to 100, so bright 100 gives +0.5 added to every channel
            // and -100 gives -0.5.
            float br = bright / 200f;                 // ±0.5
            float ct = 1f + contrast / 100f;          // 0..2
            float sa = 1f + sat / 100f;               // 0..2 (彩度)
            // Contrast scales each channel around 0.5. With contrast 50, ct = 1.5 and ofs = -0.25,
            // so mid-grey 0.5 maps to 0.75 - 0.25 = 0.5, while 0.8 maps to 0.95.
            float ofs = (1f - ct) / 2f;               // 中間調を 動かさない
            // Temperature shifts red up and blue down by the same amount: temp 100 gives 0.1 in
            // the offset row, a tenth of the normalized 0..1 channel.
            float warm = temp / 1000f;                // 色温度: 暖（黄）＋ ／ 寒（青）−
            const float wr = 0.3086f, wg = 0.6094f, wb = 0.0820f;   // NTSC 輝度
            // Standard saturation matrix built from luminance weights. With sat -100, sa = 0 and
            // every output channel becomes the same weighted sum 0.3086R + 0.6094G + 0.0820B,
            // giving grey. With sat 0, sa = 1, a = b = c = 0, and the matrix is the identity
            // before contrast.
            float a = (1f - sa) * wr, b = (1f - sa) * wg, c = (1f - sa) * wb;
            return new ColorMatrix(new float[][]
            {
                new float[]{ ct*(a+sa), ct*a,    ct*a,    0, 0 },
                new float[]{ ct*b,    ct*(b+sa), ct*b, 0, 0 },
                new float[]{ ct*c,    ct*c,    ct*(c+sa), 0, 0 },
                new float[]{ 0,0,0,1,0 },
                new float[]{ ofs+br+warm, ofs+br, ofs+br-warm, 0, 1 }
            });
        }

        // 色スライダーの 変更を ebase に 焼き付けて、元の ebase を 履歴へ 積む。
        void Commit()
        {
            // Only a pending slider change is baked; with all four values at zero there is nothing
            // to record.
            if (ebase == null || Pending == 0) return;
            // The rendered bitmap becomes the new ebase, so img is cleared first; Push disposes
            // redo entries and old undo entries unless they are img, and an unchanged img there
            // would escape that check. A slider moved since the last render is drawn first.
            if (renderT.Enabled) Render();
            var rendered = img;                     // 今 見えている色替え後の画像
            img = null;                            // Push で 解放しないように
            Push();                                // 元の ebase を 戻す履歴へ
            // The colour-adjusted bitmap becomes the committed image, so the tone values must
            // return to zero. Otherwise Render would apply the same adjustment a second time.
            ebase = rendered;
            bright = contrast = sat = temp = 0;
            // Setting each TrackBar fires its ValueChanged handler from Section, which writes the
            // field and restarts renderT. The null check covers a panel built without the tone
            // section.
            foreach (var t in new[]{ tBright, tContrast, tSat, tTemp })
                if (t != null) t.Value = 0;
            dirty = true;
            Render();
        }

        void Push()
        {
            // Any new edit invalidates the redo branch, so its bitmaps are released. img is
            // skipped because it may still be on screen.
            undoL.Add(ebase);
            foreach (var b in redoL) if (b != img) b.Dispose();
            redoL.Clear();
            // サイズに応じて 件数を 決め、約700 MB を超えないようにします。
            long px = (long)ebase.Width * ebase.Height * 4;
            // The cap is measured on the bitmap just pushed, at 4 bytes per pixel, against 700 MiB
            // and clamped to 3..30 entries. For 4000×3000, px = 48,000,000 and 734,003,200 /
            // 48,000,000 = 15 entries; for 1920×1080 the quotient is 88, so 30; for 8000×6000 it
            // is 3.
            int maxN = (int)Math.Max(3, Math.Min(30, (700L << 20) / Math.Max(1, px)));
            while (undoL.Count > maxN)
            {
                Bitmap d = undoL[0]; undoL.RemoveAt(0);
                if (d != img) d.Dispose();          // 表示中の画像は 解放しない
            }
        }

        /// <summary>
        /// Runs one destructive operation on ebase and records it. op must return a new bitmap and
        /// leave its input intact, because the input goes onto the undo list.
        /// </summary>
        void Apply(Func<Bitmap, Bitmap> op)
        {
            if (ebase == null) { Toast("先に 画像を 開いてください"); return; }
            Commit();        // 色替えを 先に 焼いて 履歴へ
            Bitmap res;
            // If op throws, only the Commit has happened, so the history and the shown image stay
            // consistent.
            try { res = op(ebase); }
            catch (Exception e) { Toast("できませんでした: " + e.Message); return; }
            Push();
            ebase = res;
            // info.Px follows the new size, because crop and resize change the dimensions.
            info.Px = ebase.Size;
            dirty = true;
            Render();
            fit = true; PlaceImage(); UpdateTitle();       // 大きさが 変わっても 画面に 収める
            ActiveControl = null;
        }

        void EditUndo()
        {
            if (ebase == null) return;
            // A pending slider change is first turned into its own history step. As a result, the
            // first Ctrl+Z after moving a slider undoes just that adjustment. The call also clears
            // redoL through Push.
            Commit();
            if (undoL.Count == 0) { Toast("これ以上 戻せません"); return; }
            redoL.Add(ebase);
            // The newest undo entry is taken from the end of the list and the current ebase moves
            // to redo, so the two lists act as stacks.
            ebase = undoL[undoL.Count - 1];
            undoL.RemoveAt(undoL.Count - 1);
            info.Px = ebase.Size; dirty = true;
            Render();
            PlaceImage(); UpdateTitle();
        }

        void EditRedo()
        {
            // Unlike EditUndo there is no Commit here. Tone values that are still pending stay
            // set, and Render applies them to the restored bitmap.
            if (ebase == null || redoL.Count == 0) return;
            undoL.Add(ebase);
            ebase = redoL[redoL.Count - 1];
            redoL.RemoveAt(redoL.Count - 1);
            info.Px = ebase.Size; dirty = true;
            Render();
            PlaceImage(); UpdateTitle();
        }

        void BuildPanel()
        {
            body.SuspendLayout();
            // The controls are copied into a list before disposing, because disposing a control
            // removes it from body.Controls while the loop would still be walking it.
            foreach (Control c in body.Controls.Cast<Control>().ToList()) c.Dispose();
            body.Controls.Clear();

            var topRow = Row();
            topRow.Controls.Add(new Label {
                Text = "編集", AutoSize = true, ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
                Margin = new Padding(0, 4, 8, 0)
            });
            // 使う機能を 選ぶボタンは パネルの 上に 常に 出します（外した 機能は 開かずに 呼び戻せます）
            topRow.Controls.Add(Btn(picking ? "✓ 決定" : "⚙ 表示する機能をえらぶ", () => { picking = !picking; BuildPanel(); }));
            body.Controls.Add(topRow);

            // Picking mode shows one checkbox per Feats entry instead of the tools. Each entry is
            // read as key in f[0] and title in f[1].
            if (picking)
            {
                body.Controls.Add(Note("使う 機能に ✓。外した 機能は 欄に 出なく なります（この パソコンに 覚えます）"));
                foreach (var f in Feats)
                {
                    string key = f[0];
                    var cb = new CheckBox {
                        Text = f[1], Checked = !hiddenF.Contains(key),
                        AutoSize = true, ForeColor = Color.White,
                        Margin = new Padding(0, 2, 0, 2)
                    };
                    cb.CheckedChanged += (s, e) => {
                        // Every toggle rewrites the whole hiddenF set to EditConf, one key per
                        // line. A write failure is ignored, so the choice then lasts only for this
                        // session.
                        if (cb.Checked) hiddenF.Remove(key); else hiddenF.Add(key);
                        try { Directory.CreateDirectory(Path.GetDirectoryName(EditConf));
                              File.WriteAllLines(EditConf, hiddenF); } catch {}
                    };
                    body.Controls.Add(cb);
                }
                body.ResumeLayout(); return;
            }

            // A file counts as a video only when it is opened from a folder, not from a ZIP, and
            // idx points inside items.
            bool isVideo = zipPath == null && idx >= 0 && idx < items.Count && Logic.IsVideo(items[idx]);
            if (isVideo)
            {
                if (hiddenF.Contains("video")) body.Controls.Add(Note("動画の 編集は「表示する機能をえらぶ」で 出せます"));
                else { body.Controls.Add(Head("動画の 切り取り・コマ保存")); VideoSection(); }
                body.ResumeLayout(); return;
            }

            // Images inside a ZIP and the state with no image both leave ebase null, so only a
            // note is shown.
            if (ebase == null)
            {
                body.Controls.Add(Note(zipPath != null ? "ZIP の 中の 画像は 編集できません"
                                                        : "画像を 開くと 編集できます"));
                body.ResumeLayout(); return;
            }

            // Sections appear in Feats order. The "video" entry is never drawn for images.
            foreach (var f in Feats)
                if (f[0] != "video" && !hiddenF.Contains(f[0]))
                    Section(f[0], f[1]);

            var undoRow = Row();
            undoRow.Controls.Add(Btn("↶ 戻す", EditUndo));
            undoRow.Controls.Add(Btn("↷ 進む", EditRedo));
            body.Controls.Add(Head("保存"));
            body.Controls.Add(undoRow);
            var saveRow = Row();
            var save1 = Btn("別名で 保存", () => SaveEdit(false));
            save1.BackColor = Amber; save1.ForeColor = Color.Black;
            saveRow.Controls.Add(save1);
            saveRow.Controls.Add(Btn("上書き保存", () => SaveEdit(true)));
            body.Controls.Add(saveRow);
            body.Controls.Add(Note("上書きすると、元の 画像は ごみ箱に 入ります（Ctrl+Z で 戻せません、ごみ箱から 戻せます）"));
            // hint is kept in a field so that SetHint can rewrite it when the tool changes.
            hint = Note("");
            body.Controls.Add(hint);
            SetHint();
            body.ResumeLayout();
        }

        // 動画: えらんだ 範囲を 新しい 動画に、今の コマを 画像に 保存する
        void VideoSection()
        {
            // vStart 0 and vEnd -1 mean the whole video; the reset button restores exactly these
            // values.
            vInfo = Note(VRange());
            vInfo.ForeColor = Color.White;
            body.Controls.Add(vInfo);
            var r1 = Row();
            r1.Controls.Add(Btn("ここから", () => VMark(true)));
            r1.Controls.Add(Btn("ここまで", () => VMark(false)));
            r1.Controls.Add(Btn("全部に 戻す", () => { vStart = 0; vEnd = -1; vInfo.Text = VRange(); Toast("範囲を 全部に 戻しました"); }));
            body.Controls.Add(r1);
            var mute = new CheckBox { Text = "音なしで 保存", Checked = vMute, AutoSize = true, ForeColor = Color.White, Margin = new Padding(0, 2, 0, 2) };
            mute.CheckedChanged += (s, e) => vMute = mute.Checked;
            body.Controls.Add(mute);
            var r2 = Row();
            var save = Btn("範囲を 動画で 保存", () => VSave(false));
            save.BackColor = Amber; save.ForeColor = Color.Black;
            r2.Controls.Add(save);
            r2.Controls.Add(Btn("今の コマを 画像で 保存", () => VSave(true)));
            body.Controls.Add(r2);
        }

        string VRange()
        {
            // Formats seconds as m:ss, truncating fractions. For example, 125.7 gives "2:05".
            Func<double, string> m = t => (int)t / 60 + ":" + ((int)t % 60).ToString("00");
            // A negative vStart is shown as 0, and a negative vEnd is shown as the end of the
            // video.
            return vStart <= 0 && vEnd < 0 ? "範囲 全部" : "範囲 " + m(Math.Max(0, vStart)) + " – " + (vEnd < 0 ? "最後" : m(vEnd));
        }

        // 再生中の 位置を 始め（または 終わり）に する
        void VMark(bool start)
        {
            double pos;
            // The position is read from the player's ActiveX control, and any failure there is
            // reported instead of thrown.
            try { pos = (double)player.Ocx.controls.currentPosition; }
            catch (Exception) { Toast("動画の 位置を 読めませんでした"); return; }
            // A start must stay before an end that is already set, and an end must be later than
            // the start. With vStart 30, marking an end at 20 is refused and nothing changes.
            if (start ? vEnd >= 0 && pos >= vEnd : pos <= Math.Max(0, vStart)) { Toast("終わりは 始めより 後に してください"); return; }
            if (start) vStart = pos; else vEnd = pos;
            vInfo.Text = VRange();
        }

        async void VSave(bool frame)
        {
            // vBusy blocks a second save while the awaits below are still running.
            if (vBusy) { Toast("保存中です。終わるまで お待ちください"); return; }
            // src is captured now, because the user may move to another file while the save is
            // awaited.
            string src = items[idx], dest = null;
            double pos = 0; int w = 0, h = 0;
            if (frame)
                try { dynamic o = player.Ocx; pos = (double)o.controls.currentPosition; w = (int)o.currentMedia.imageSourceWidth; h = (int)o.currentMedia.imageSourceHeight; }
                catch (Exception) { Toast("動画の 位置を 読めませんでした"); return; }
            vBusy = true;
            try
            {
                var comp = new Windows.Media.Editing.MediaComposition();
                var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(src));
                comp.Clips.Add(clip);
                string name = Path.Combine(Path.GetDirectoryName(src), Path.GetFileNameWithoutExtension(src));
                if (frame)
                {
                    dest = Filters.FreeName(name + "_コマ.jpg");
                    using (var st = await comp.GetThumbnailAsync(TimeSpan.FromSeconds(pos), w, h, Windows.Media.Editing.VideoFramePrecision.NearestFrame))
                    using (var sb = await (await BitmapDecoder.CreateAsync(st)).GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight))
                    {
                        // BGRA8 uses 4 bytes per pixel. On little-endian Windows each B,G,R,A
                        // quadruple read as an int is 0xAARRGGBB, which is what BlockCopy puts
                        // into px.
                        var buf = new Windows.Storage.Streams.Buffer((uint)(sb.PixelWidth * sb.PixelHeight * 4));
                        sb.CopyToBuffer(buf);
                        var px = new int[sb.PixelWidth * sb.PixelHeight];
                        System.Buffer.BlockCopy(buf.ToArray(), 0, px, 0, px.Length * 4);
                        using (var bmp = Filters.Put(px, sb.PixelWidth, sb.PixelHeight)) Filters.Save(bmp, dest, ImageFormat.Jpeg);
                    }
                }
                else
                {
                    // TrimTimeFromEnd counts back from the end of the clip. For a 300 s video with
                    // vEnd 120, 180 s is cut from the end.
                    clip.TrimTimeFromStart = TimeSpan.FromSeconds(Math.Max(0, vStart));
                    if (vEnd >= 0) clip.TrimTimeFromEnd = clip.OriginalDuration - TimeSpan.FromSeconds(vEnd);
                    if (vMute) clip.Volume = 0;
                    dest = Filters.FreeName(name + "_切り取り.mp4");
                    // An empty file is created first because GetFileFromPathAsync needs a file
                    // that already exists for the render to write into.
                    File.WriteAllBytes(dest, new byte[0]);
                    var why = await comp.RenderToFileAsync(await StorageFile.GetFileFromPathAsync(dest));
                    // Any failure reason other than None is turned into an exception, so it
                    // reaches the same cleanup and message as other errors.
                    if (why != Windows.Media.Transcoding.TranscodeFailureReason.None) throw new InvalidOperationException(why.ToString());
                }
                // 保存の 間に 別の ファイルへ 移っていても、元の 動画の すぐ 後ろに 並べる
                int at = items.IndexOf(src);
                // Inserting before the current position shifts it, so idx moves up by one to keep
                // pointing at the same file.
                if (at >= 0) { items.Insert(at + 1, dest); if (idx > at) idx++; }
                lock (lk) { cache.Clear(); items = new List<string>(items); }    // 先読みの キーは items の 位置
                Toast("保存しました: " + Path.GetFileName(dest));
                UpdateTitle();
            }
            catch (Exception ex)
            {
                // A partly written or empty output file is removed. An error during that delete is
                // swallowed so the original message is still shown.
                try { if (dest != null) File.Delete(dest); } catch (Exception) { }
                Toast("保存できませんでした: " + ex.Message);
            }
            finally { vBusy = false; }
        }

        /// <summary>
        /// Adds one titled tool section to body. Controls appear in the order they are added,
        /// because Slider puts its label and bar straight into body.
        /// </summary>
        void Section(string key, string title)
        {
            body.Controls.Add(Head(title));
            NumericUpDown num = null;
            ComboBox cmb = null;
            Button sw = null, tsw = null;
            switch (key)
            {
                case "tone":
                    // Each tone slider restarts renderT on every change. A fast drag therefore
                    // produces a single redraw after it pauses, rather than one for each step.
                    tBright = Slider("明るさ", -100, 100, bright, v => { bright = v; renderT.Stop(); renderT.Start(); });
                    tContrast = Slider("コントラスト", -100, 100, contrast, v => { contrast = v; renderT.Stop(); renderT.Start(); });
                    tSat = Slider("彩度", -100, 100, sat, v => { sat = v; renderT.Stop(); renderT.Start(); });
                    tTemp = Slider("色温度（青 ← → 黄）", -100, 100, temp, v => { temp = v; renderT.Stop(); renderT.Start(); });
                    var warmRow = Row();
                    // Black and white only moves the saturation slider to -100. It is a pending
                    // preview like any slider change and is baked by the next Commit.
                    warmRow.Controls.Add(Btn("白黒", () => { tSat.Value = -100; }));
                    // Sepia goes through Apply, so it is baked and recorded at once, unlike the
                    // black-and-white button.
                    warmRow.Controls.Add(Btn("セピア", () => Apply(b => Matrix(b, Sepia))));
                    warmRow.Controls.Add(Btn("色調を 戻す", () => { foreach (var t in new[]{ tBright,tContrast,tSat,tTemp }) t.Value = 0; }));
                    body.Controls.Add(warmRow);
                    return;
                case "sharp":
                    Slider("ぼかし ← → くっきり", -10, 10, sharpV, v => sharpV = v);
                    var shRow = Row();
                    // A strength of 0 does nothing, so no history step is recorded for it.
                    shRow.Controls.Add(Btn("かける", () => { if (sharpV != 0) Apply(b => Filters.Sharp(b, sharpV)); }));
                    body.Controls.Add(shRow);
                    return;
                case "crop":
                    var cRow = Row();
                    cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
                    cmb.Items.AddRange(new object[] { "自由", "1:1", "4:3", "3:4", "16:9", "9:16" });
                    // cropRatio is an index into the list above: 0 is free, 1 is 1:1, up to 5 for
                    // 9:16.
                    cmb.SelectedIndex = cropRatio;
                    cmb.SelectedIndexChanged += (s, e) => cropRatio = cmb.SelectedIndex;
                    cRow.Controls.Add(Btn("範囲を えらぶ", () => SetTool(Tool.Crop)));
                    cRow.Controls.Add(cmb);
                    body.Controls.Add(cRow);
                    var cRow2 = Row();
                    cRow2.Controls.Add(Btn("✂ 切り抜く（Enter）", DoCrop));
                    body.Controls.Add(cRow2);
                    return;
                case "size":
                    var sRow = Row();
                    num = new NumericUpDown
                    {
                        Minimum = 16, Maximum = 20000, Width = 80,
                        Value = Math.Max(16, Math.Min(20000, ebase != null ? Math.Max(ebase.Width, ebase.Height) : 1920))
                    };
                    sRow.Controls.Add(new Label { Text = "長い辺", AutoSize = true, ForeColor = Color.White, Margin = new Padding(0, 6, 4, 0) });
                    sRow.Controls.Add(num);
                    sRow.Controls.Add(new Label { Text = "px", AutoSize = true, ForeColor = Color.White, Margin = new Padding(0, 6, 4, 0) });
                    sRow.Controls.Add(Btn("変える", () => Apply(b => Filters.ResizeLong(b, (int)num.Value))));
                    body.Controls.Add(sRow);
                    var hRow = Row();
                    // Half and quarter use the size of the bitmap passed to op at apply time, not
                    // the value in num.
                    hRow.Controls.Add(Btn("半分", () => Apply(b => Filters.ResizeLong(b, Math.Max(b.Width, b.Height) / 2))));
                    hRow.Controls.Add(Btn("4分の1", () => Apply(b => Filters.ResizeLong(b, Math.Max(b.Width, b.Height) / 4))));
                    body.Controls.Add(hRow);
                    return;
                case "turn":
                    var rRow = Row();
                    rRow.Controls.Add(Btn("↻ 右へ", () => Turn(RotateFlipType.Rotate90FlipNone)));
                    rRow.Controls.Add(Btn("↺ 左へ", () => Turn(RotateFlipType.Rotate270FlipNone)));
                    rRow.Controls.Add(Btn("⇆", () => Turn(RotateFlipType.RotateNoneFlipX)));
                    // Rotating 180° and then mirroring horizontally is the same as flipping
                    // vertically.
                    rRow.Controls.Add(Btn("⇅", () => Turn(RotateFlipType.Rotate180FlipX)));
                    body.Controls.Add(rRow);
                    return;
                case "mosaic":
                    var mRow = Row();
                    mRow.Controls.Add(Btn("なぞって モザイク", () => SetTool(Tool.Mosaic)));
                    body.Controls.Add(mRow);
                    Slider("太さ", 4, 300, brushW, v => brushW = v);
                    Slider("粒の 大きさ", 4, 80, mosaicN, v => mosaicN = v);
                    return;
                case "brush":
                    var pRow = Row();
                    // The swatch button gets no action from Btn. Its own Click handler opens the
                    // colour dialog and updates both ink and the swatch.
                    sw = Btn("  ", null); sw.BackColor = ink; sw.Width = 34; sw.AutoSize = false; sw.Height = 26;
                    sw.Click += (s, e) => { using (var dlg = new ColorDialog { Color = ink })
                        if (dlg.ShowDialog() == DialogResult.OK) sw.BackColor = ink = dlg.Color; };
                    pRow.Controls.Add(Btn("ブラシで 塗る", () => SetTool(Tool.Brush)));
                    pRow.Controls.Add(sw);
                    pRow.Controls.Add(Btn("スポイト", () => SetTool(Tool.Picker)));
                    body.Controls.Add(pRow);
                    Slider("太さ", 1, 300, brushW, v => brushW = v);
                    return;
                case "text":
                    var textT = new TextBox { Text = textS, Width = 250, Multiline = true, Height = 46 };
                    textT.TextChanged += (s, e) => textS = textT.Text;
                    body.Controls.Add(textT);
                    Slider("文字の 大きさ", 10, 400, textSize, v => textSize = v);
                    tsw = Btn("色", null); tsw.BackColor = textC;
                    // The label text is black or white depending on which gives contrast with the
                    // chosen colour, set again after a new colour is picked.
                    tsw.ForeColor = textC.GetBrightness() > 0.5 ? Color.Black : Color.White;
                    tsw.Click += (s, e) => { using (var dlg = new ColorDialog { Color = textC })
                        if (dlg.ShowDialog() == DialogResult.OK) { tsw.BackColor = textC = dlg.Color; tsw.ForeColor = textC.GetBrightness() > 0.5 ? Color.Black : Color.White; } };
                    var edge = new CheckBox { Text = "縁取り", Checked = textEdge, AutoSize = true, ForeColor = Color.White, Margin = new Padding(4,6,4,0) };
                    edge.CheckedChanged += (s, e) => textEdge = edge.Checked;
                    var shp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
                    shp.Items.AddRange(new object[] { "枠なし", "楕円", "角丸" });
                    shp.SelectedIndex = textShape;
                    shp.SelectedIndexChanged += (s, e) => textShape = shp.SelectedIndex;
                    var tR = Row();
                    tR.Controls.Add(tsw); tR.Controls.Add(edge); tR.Controls.Add(shp);
                    body.Controls.Add(tR);
                    var tR2 = Row();
                    tR2.Controls.Add(Btn("クリックで 置く", () => SetTool(Tool.Text)));
                    body.Controls.Add(tR2);
                    return;
                case "white":
                    // Whiten is passed as a method group. The threshold in the note is the one the
                    // text states; the code is in Filters.
                    body.Controls.Add(Note("ほぼ白（明るさ 242 以上）を 真っ白に して、背景の うすい ムラを 消します"));
                    var wRow = Row();
                    wRow.Controls.Add(Btn("白飛ばし", () => Apply(Filters.Whiten)));
                    body.Controls.Add(wRow);
                    return;
            }
        }

        void SetTool(Tool t)
        {
            // Choosing the active tool again switches it off.
            tool = tool == t ? Tool.None : t;
            // A crop selection survives only when the Crop button itself was pressed. Picking any
            // other tool drops it.
            if (t != Tool.Crop) cropR = Rectangle.Empty;
            SetHint();
            ActiveControl = null;
            Invalidate();
        }

        void SetHint()
        {
            // A rebuild that stopped early, such as in picking mode, leaves hint as a disposed
            // label, so writing to it is skipped.
            if (hint == null || hint.IsDisposed) return;
            hint.Text =
                tool == Tool.Crop ? "▶ 画像の 上を ドラッグして 範囲を えらび、Enter で 切り抜き" :
                tool == Tool.Mosaic ? "▶ 画像の 上を なぞると モザイク（Esc で やめる）" :
                tool == Tool.Brush ? "▶ 画像の 上を なぞって 塗る（Esc で やめる）" :
                tool == Tool.Picker ? "▶ 画像を クリックして 色を 取る" :
                tool == Tool.Text ? "▶ 文字を 置きたい 所を クリック" :
                "Ctrl+Z 戻す ／ Ctrl+Y 進む ／ Ctrl+S 別名で保存";
        }

        FlowLayoutPanel Row()
        {
            // A height of 0 in MaximumSize leaves height unbounded. Buttons wrap to a new line
            // after 260 px of width.
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
                MaximumSize = new Size(260, 0), Margin = new Padding(0, 2, 0, 2)
            };
        }

        Label Head(string t)
        {
            return new Label
            {
                Text = t, AutoSize = true, ForeColor = Amber,
                Font = new Font(Font.FontFamily, 9.5f, FontStyle.Bold),
                Margin = new Padding(0, 12, 0, 2)
            };
        }

        Label Note(string t)
        {
            return new Label
            {
                Text = t, AutoSize = true, MaximumSize = new Size(255, 0),
                ForeColor = Color.FromArgb(170, 170, 176), Margin = new Padding(0, 4, 0, 2)
            };
        }

        // 押しても フォーカスを 移さないボタン
        Button Btn(string t, Action a)
        {
            var b = new NoFocusButton {
                Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(62, 62, 70), ForeColor = Color.White,
                Margin = new Padding(0, 0, 4, 4), TabStop = false
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 100);
            // After each action, focus is taken off the panel so that keys such as Enter, Esc and
            // Ctrl+Z reach the viewer.
            if (a != null) b.Click += (s, e) => { a(); ActiveControl = null; };
            return b;
        }

        TrackBar Slider(string label, int min, int max, int val, Action<int> on)
        {
            var l = new Label
            {
                Text = label + "  " + val, AutoSize = true, ForeColor = Color.White,
                Margin = new Padding(0, 2, 0, 0)
            };
            // The start value is clamped into min..max, because assigning an out-of-range value to
            // TrackBar.Value throws.
            var t = new TrackBar
            {
                Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, val)),
                TickStyle = TickStyle.None, Width = 255, AutoSize = false, Height = 22,
                Margin = new Padding(0, 0, 0, 2), TabStop = false, BackColor = PanelBg
            };
            // ValueChanged also fires when code sets Value, as Commit and the reset buttons do, so
            // those assignments run the same callback.
            t.ValueChanged += (s, e) => { l.Text = label + "  " + t.Value; on(t.Value); };
            // 離したとき フォーカスを 外す（でないと キー操作で つまみが 動く）
            t.MouseUp += (s, e) => ActiveControl = null;
            body.Controls.Add(l);
            body.Controls.Add(t);
            return t;
        }
    }
}

/*
 * Decodes photos through WPF imaging into GDI+ bitmaps that are scaled to the screen and turned
 * upright, collecting orientation, capture date, camera and GPS into an Info. It also saves a
 * requested rotation back to disk. Load reads metadata first, sizes the decode against the screen
 * turned by the orientation, scales, copies the pixels into a GDI+ bitmap, then applies the turn
 * or mirror. SaveRotation first tries SaveOrient, which rewrites only a JPEG's orientation tag in
 * place, then falls back to a GDI+ lossless JPEG transform or to re-encoding turned pixels. The
 * file also declares a COM interface for the Windows share UI and a few native Win32 calls.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Media.Imaging;
using Microsoft.Win32;


namespace CyriTia
{
    /// <summary>
    /// Px holds the size as displayed, swapped by Load for 90 or 270 degree orientations; Lat and
    /// Lon stay NaN when no GPS position was read, and HasGps tests only Lat.
    /// </summary>
    public class Info
    {
        public Size Px;
        public int Orient = 1;
        public double Lat = double.NaN, Lon = double.NaN;
        public bool HasGps { get { return !double.IsNaN(Lat); } }
        public string Taken = "", Camera = "", Format = "";
    }

    internal static class Wic
    {
        /// <summary>
        /// src must stay open until Load returns, because with BitmapCacheOption.None the decoder
        /// reads pixels from it lazily, at CopyPixels. full goes to Logic.DecodeSize together with
        /// the screen size.
        /// </summary>
        public static Bitmap Load(Stream src, Size screen, bool full, out Info info)
        {
            info = new Info();
            var dec = BitmapDecoder.Create(src, BitmapCreateOptions.IgnoreColorProfile,
                                           BitmapCacheOption.None);
            BitmapSource bs = dec.Frames[0];
            info.Px = new Size(bs.PixelWidth, bs.PixelHeight);

            try
            {
                // Strips the English or Japanese decoder suffix from the codec name; if the lookup
                // throws, Format keeps its default.
                info.Format = dec.CodecInfo.FriendlyName
                    .Replace(" Decoder", "").Replace("デコーダー", "");
            }
            catch (Exception) { }
            // Metadata must be read before sizing, because the orientation decides whether the
            // screen is measured turned.
            ReadMeta(dec.Frames[0].Metadata as BitmapMetadata, info);

            // The screen is swapped for 90 or 270 degrees so the result fits after the final turn;
            // the self-test expects 6000x4000 with orientation 6 to decode at 1080x720.
            var sz = Logic.DecodeSize(info.Px, Rotated(screen, info.Orient), full);
            BitmapSource scaled = bs;
            // Scaling before format conversion keeps the conversion and copy on the smaller image,
            // and the two factors are separate so sz need not keep the exact ratio.
            if (sz != info.Px)
                scaled = new TransformedBitmap(bs, new System.Windows.Media.ScaleTransform(
                    (double)sz.Width / bs.PixelWidth, (double)sz.Height / bs.PixelHeight));

            // Pbgra32 has the same byte layout as GDI+ Format32bppPArgb, so the pixels can be
            // copied straight into the locked bitmap.
            var conv = new FormatConvertedBitmap(scaled, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            var bmp = new Bitmap(conv.PixelWidth, conv.PixelHeight, PixelFormat.Format32bppPArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                  ImageLockMode.WriteOnly, bmp.PixelFormat);
            try
            {
                // Int32Rect.Empty copies the whole frame into a buffer of stride times height of
                // the locked bitmap.
                conv.CopyPixels(System.Windows.Int32Rect.Empty, bd.Scan0,
                                bd.Stride * bd.Height, bd.Stride);
            }
            finally { bmp.UnlockBits(bd); }

            int rot = Logic.Rotate(info.Orient);
            bool mir = Logic.Flip(info.Orient);
            // Each orientation becomes one clockwise turn plus an optional horizontal flip, done
            // in a single RotateFlip call.
            var flip = rot == 90 ? (mir ? RotateFlipType.Rotate90FlipX : RotateFlipType.Rotate90FlipNone)
                     : rot == 180 ? (mir ? RotateFlipType.Rotate180FlipX : RotateFlipType.Rotate180FlipNone)
                     : rot == 270 ? (mir ? RotateFlipType.Rotate270FlipX : RotateFlipType.Rotate270FlipNone)
                     :              (mir ? RotateFlipType.RotateNoneFlipX : RotateFlipType.RotateNoneFlipNone);
            if (flip != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(flip);

            // Px was the stored size, so it is swapped to match the bitmap just turned.
            if (rot == 90 || rot == 270) info.Px = new Size(info.Px.Height, info.Px.Width);
            return bmp;
        }

        static Size Rotated(Size s, int orient)
        {
            int r = Logic.Rotate(orient);
            return r == 90 || r == 270 ? new Size(s.Height, s.Width) : s;
        }

        /// <summary>
        /// Each field is read in its own try so a failing query only loses that field.
        /// </summary>
        static void ReadMeta(BitmapMetadata md, Info info)
        {
            if (md == null) return;
            try { var o = md.GetQuery("System.Photo.Orientation"); if (o != null) info.Orient = Convert.ToInt32(o); }
            catch (Exception) { }
            try { if (md.DateTaken != null) info.Taken = md.DateTaken; }
            catch (Exception) { }
            // Trim drops the joining space when the maker or model is missing.
            try { info.Camera = ((md.CameraManufacturer ?? "") + " " + (md.CameraModel ?? "")).Trim(); }
            catch (Exception) { }
            try
            {
                // EXIF GPS tags 2 and 4 hold latitude and longitude as three rationals (degrees,
                // minutes, seconds), and tags 1 and 3 hold their reference letters, which are
                // passed to Logic.Deg.
                var lat = Rat(md.GetQuery("/app1/ifd/gps/{ushort=2}"));
                var lon = Rat(md.GetQuery("/app1/ifd/gps/{ushort=4}"));
                if (lat != null && lon != null)
                {
                    info.Lat = Logic.Deg(lat[0], lat[1], lat[2],
                        Convert.ToString(md.GetQuery("/app1/ifd/gps/{ushort=1}")));
                    info.Lon = Logic.Deg(lon[0], lon[1], lon[2],
                        Convert.ToString(md.GetQuery("/app1/ifd/gps/{ushort=3}")));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each rational arrives packed in one ulong, with the low 32 bits as numerator and the
        /// high 32 as denominator; e.g. 0x0000000A00000019 gives 25/10 = 2.5, a zero denominator
        /// gives 0, and fewer than three values give null.
        /// </summary>
        static double[] Rat(object o)
        {
            var v = o as ulong[];
            if (v == null || v.Length < 3) return null;
            return v.Take(3).Select(x =>
            {
                double den = x >> 32, num = x & 0xFFFFFFFF;
                return den == 0 ? 0.0 : num / den;
            }).ToArray();
        }

        /// <summary>
        /// Returns an empty string when the turn was stored without re-encoding pixels, "re" when
        /// the pixels were turned and re-encoded, and null on failure. In the GDI+ paths any addDeg
        /// other than 90 or 180 takes the 270 branch.
        /// </summary>
        public static string SaveRotation(string path, int addDeg)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            bool isJpeg = ext == ".jpg" || ext == ".jpeg" || ext == ".jpe" || ext == ".jfif";
            // libgdiplus (Mono) ignores the JPEG encoder's lossless turn, so there the pixels are turned.
            bool lossless = isJpeg && Type.GetType("Mono.Runtime") == null;

            // JPEG で鏡映の無い物は 向きの印だけを書き換える。画素は一つも触らない。
            if (isJpeg)
            {
                try
                {
                    // Exceptions from the in-place path are ignored so the GDI+ paths below still
                    // get a try.
                    if (SaveOrient(path, addDeg)) return "";
                }
                catch (Exception) { }
            }

            try
            {
                // Output goes to a side file and replaces the original only after encoding
                // succeeded, so a failed save leaves the file as it was.
                string tmp = path + ".solsavik-tmp";
                // Loading from a memory copy keeps no handle on path, which File.Copy overwrites
                // below.
                using (var img = System.Drawing.Image.FromStream(
                    new MemoryStream(File.ReadAllBytes(path))))
                {
                    if (lossless)
                    {
                        // 鏡映の 印は 残るので、その 下の 画素は 逆へ 回すと 見た目が 頼んだ 向きに 回る
                        int orient = 1;
                        // 0x0112 is the same orientation tag; without it orient stays 1.
                        try { orient = BitConverter.ToUInt16(img.GetPropertyItem(0x0112).Value, 0); } catch (Exception) { }
                        if (Logic.Flip(orient)) addDeg = 360 - addDeg;
                        var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                            .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        var ep = new System.Drawing.Imaging.EncoderParameters(1);
                        // The GDI+ Transformation parameter turns the compressed JPEG data instead
                        // of decoding it to pixels, unlike the branch below.
                        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                            System.Drawing.Imaging.Encoder.Transformation,
                            (long)(addDeg == 90 ? EncoderValue.TransformRotate90
                                : addDeg == 180 ? EncoderValue.TransformRotate180
                                : EncoderValue.TransformRotate270));
                        img.Save(tmp, enc, ep);
                    }
                    else
                    {
                        // RawFormat is taken before RotateFlip so the file is written back in its
                        // own format.
                        var fmt = img.RawFormat;
                        img.RotateFlip(addDeg == 90 ? RotateFlipType.Rotate90FlipNone
                            : addDeg == 180 ? RotateFlipType.Rotate180FlipNone
                            : RotateFlipType.Rotate270FlipNone);
                        Filters.Save((Bitmap)img, tmp, fmt);
                    }
                }
                File.Copy(tmp, path, true);
                File.Delete(tmp);
                return lossless ? "" : "re";
            }
            catch (Exception)
            {
                // The side file may not exist yet, so its deletion is attempted and any error
                // ignored.
                try { File.Delete(path + ".solsavik-tmp"); } catch (Exception) { }
                return null;
            }
        }

        // WPF の 無い 所（Mono）では 呼んだ 時点で 投げるので、呼ぶ 側の try が 拾って GDI+ で 回す
        static bool SaveOrient(string path, int addDeg)
        {
            // FileShare.None keeps other processes from opening the file while its metadata is
            // rewritten in place.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                FileShare.None))
            {
                var dec = BitmapDecoder.Create(fs,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
                var frame = dec.Frames[0];
                int orient = 1;
                try
                {
                    // A frame without metadata or orientation keeps orient 1.
                    object o = frame.Metadata == null ? null : ((BitmapMetadata)frame.Metadata).GetQuery("System.Photo.Orientation");
                    if (o != null) orient = Convert.ToInt32(o);
                }
                catch (Exception) { }

                // Mirrored orientations are left to the caller's GDI+ path; false is also returned
                // when no writer is available or TrySave cannot fit the change into the existing
                // metadata.
                if (!Logic.Flip(orient))
                {
                    var w = frame.CreateInPlaceBitmapMetadataWriter();
                    if (w != null)
                    {
                        // Adds the turn to the current angle; the self-test expects orientation 6
                        // plus 90 to become 180, written as 3.
                        w.SetQuery("System.Photo.Orientation", (ushort)OrientFor((Logic.Rotate(orient) + addDeg) % 360));
                        if (w.TrySave()) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a clockwise angle to an unmirrored EXIF orientation value, and 0 or any other angle
        /// gives 1.
        /// </summary>
        public static int OrientFor(int deg)
        {
            return deg == 90 ? 6 : deg == 180 ? 3 : deg == 270 ? 8 : 1;
        }
    }

    /// <summary>
    /// COM interop for the Windows share broker; with InterfaceIsIUnknown the method order must
    /// match the native vtable, so members must not be reordered or inserted.
    /// </summary>
    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDataTransferManagerInterop
    {
        /// <summary>
        /// Returns the interface pointer for riid tied to appWindow.
        /// </summary>
        IntPtr GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(IntPtr appWindow);
    }

    /// <summary>
    /// Raw P/Invoke declarations whose results are handed back unchecked; none requests
    /// SetLastError.
    /// </summary>
    internal static class W
    {
        /// <summary>
        /// a and b are the minimum and maximum working set sizes for process p.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);

        [DllImport("user32.dll")]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        /// <summary>
        /// Sets DWM attribute a on window h from v, with s the size of v in bytes, and returns an
        /// HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int s);
    }
}

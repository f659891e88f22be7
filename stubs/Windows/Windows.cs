// A plain stand-in for the Windows Runtime (the assembly "Windows"), so the viewer builds and runs
// where the Windows Runtime can't be had. It holds only the types and members the viewer calls, with
// the Windows API's names and signatures. What needs Windows' share broker, media engine or imaging
// throws PlatformNotSupportedException; plain file work (a StorageFile for a path) is done for real.
// The two extension classes at the end stand in for System.Runtime.WindowsRuntime's, which lets C#
// await these operations and read a buffer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult> { TResult GetResults(); }
    public interface IAsyncOperationWithProgress<TResult, TProgress> { TResult GetResults(); }
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    // An operation that is already done
    internal sealed class Done<TResult> : IAsyncOperation<TResult>
    {
        readonly TResult result;
        public Done(TResult result) { this.result = result; }
        public TResult GetResults() { return result; }
    }
}

namespace Windows.Storage
{
    public interface IStorageItem { string Name { get; } string Path { get; } }
    public interface IStorageFile : IStorageItem { }

    public sealed class StorageFile : IStorageFile
    {
        StorageFile(string path) { Path = path; }
        public string Path { get; }
        public string Name { get { return System.IO.Path.GetFileName(Path); } }

        /// <summary>
        /// Throws FileNotFoundException from the call itself and turns a relative path into a full
        /// one; Windows reports a missing file through the returned operation, which surfaces when
        /// it is awaited.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            string full = System.IO.Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("ファイルが ありません", full);
            return new Done<StorageFile>(new StorageFile(full));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { uint Capacity { get; } uint Length { get; set; } }
    public interface IRandomAccessStream : IDisposable { }

    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;
        public Buffer(uint capacity) { Bytes = new byte[capacity]; }
        public uint Capacity { get { return (uint)Bytes.Length; } }
        public uint Length { get; set; }
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    // Only Windows' share broker hands one out (IDataTransferManagerInterop.GetForWindow).
    public sealed class DataTransferManager
    {
        DataTransferManager() { }
        public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs> DataRequested;
    }

    public sealed class DataRequestedEventArgs
    {
        public DataRequest Request { get; } = new DataRequest();
    }

    public sealed class DataRequest
    {
        public DataPackage Data { get; set; } = new DataPackage();
    }

    public sealed class DataPackage
    {
        readonly List<IStorageItem> items = new List<IStorageItem>();
        public DataPackagePropertySet Properties { get; } = new DataPackagePropertySet();
        /// <summary>
        /// The items are held but never handed on; in Windows they go to the chosen share target.
        /// </summary>
        public void SetStorageItems(IEnumerable<IStorageItem> value) { items.Clear(); items.AddRange(value); }
    }

    public sealed class DataPackagePropertySet
    {
        public string Title { get; set; }
    }
}

namespace Windows.Media.Transcoding
{
    public enum TranscodeFailureReason { None = 0, Unknown = 1, InvalidProfile = 2, CodecNotFound = 3 }
}

namespace Windows.Media.Editing
{
    public enum VideoFramePrecision { NearestFrame = 0, NearestKeyFrame = 1 }

    public sealed class MediaClip
    {
        MediaClip() { }
        public TimeSpan TrimTimeFromStart { get; set; }
        public TimeSpan TrimTimeFromEnd { get; set; }
        public TimeSpan OriginalDuration { get; }
        public double Volume { get; set; } = 1;

        public static IAsyncOperation<MediaClip> CreateFromFileAsync(IStorageFile file)
        {
            throw new PlatformNotSupportedException("Windows の 動画の 部品が ありません");
        }
    }

    public sealed class MediaComposition
    {
        public IList<MediaClip> Clips { get; } = new List<MediaClip>();

        public IAsyncOperationWithProgress<TranscodeFailureReason, double> RenderToFileAsync(IStorageFile destination)
        {
            throw new PlatformNotSupportedException("Windows の 動画の 部品が ありません");
        }

        public IAsyncOperation<ImageStream> GetThumbnailAsync(TimeSpan timeFromStart, int scaledWidth, int scaledHeight, VideoFramePrecision framePrecision)
        {
            throw new PlatformNotSupportedException("Windows の 動画の 部品が ありません");
        }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba8 = 30, Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    public sealed class ImageStream : IRandomAccessStream
    {
        ImageStream() { }
        public void Dispose() { }
    }

    public sealed class BitmapDecoder
    {
        BitmapDecoder() { }

        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            throw new PlatformNotSupportedException("Windows の 画像の 部品が ありません");
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
        {
            throw new PlatformNotSupportedException("Windows の 画像の 部品が ありません");
        }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        SoftwareBitmap() { }
        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public void CopyToBuffer(IBuffer buffer) { throw new PlatformNotSupportedException("Windows の 画像の 部品が ありません"); }
        public void Dispose() { }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Reads the result at once, which works because every stub operation is either finished or
        /// has already thrown; the library's awaiter waits for a pending operation to complete.
        /// </summary>
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return Task.FromResult(source.GetResults()).GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            return Task.FromResult(source.GetResults()).GetAwaiter();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Casts to this stub's Buffer, so any other IBuffer throws InvalidCastException; the
        /// library copies from any IBuffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source)
        {
            var b = new byte[source.Length];
            Array.Copy(((global::Windows.Storage.Streams.Buffer)source).Bytes, b, b.Length);
            return b;
        }
    }
}

/*
 * Wraps one SkiaSharp codec for a still or animated image and decodes frames on demand into BGRA
 * premultiplied bitmaps. Load opens a disk file or archive entry and returns null on any failure;
 * GetFrame then returns a cached bitmap or decodes one. Still images are decoded once and turned
 * upright from their encoded origin. Animated frames are built up in a shared composite buffer,
 * which continues from the last decoded frame when moving forward. Decoded frames stay in a
 * first-in first-out cache of at most 60, and every returned bitmap belongs to the document and is
 * disposed with it or on eviction.
 */
using System;
using System.IO;
using SkiaSharp;
using System.Collections.Generic;

namespace Miruka.Services
{
    public sealed class SkiaImageDocument : IDisposable
    {
        /// <summary>
        /// Upper bound for _frameCache; AddToCache removes the oldest entries beyond it.
        /// </summary>
        private const int MaxCachedFrames = 60;

        // GIF default frame duration. Many older GIFs use 0/1/5 cs delays
        // historically clamped to 100ms by browsers; we mimic that behavior.
        private const int DefaultFrameDurationMs = 100;

        private readonly SKCodec _codec;
        private readonly SKImageInfo _imageInfo;
        private readonly int _frameCount;
        private readonly SKCodecFrameInfo[] _frameInfos;

        private readonly Dictionary<int, SKBitmap> _frameCache;
        /// <summary>
        /// Insertion order of the _frameCache keys, used for first-in first-out eviction.
        /// </summary>
        private readonly Queue<int> _cacheOrder;
        /// <summary>
        /// Running result of compositing frames in order. It is allocated only for animated images,
        /// so still images never touch it.
        /// </summary>
        private readonly SKBitmap _compositeBuffer;
        /// <summary>
        /// Index whose composite is currently in _compositeBuffer, or -1 before any animated
        /// decode.
        /// </summary>
        private int _lastDecodedFrameIndex;
        private bool _disposed;

        private SkiaImageDocument(SKCodec codec)
        {
            _codec = codec;
            // The decode format is fixed to 4-byte BGRA premultiplied whatever the source format,
            // and EstimatedMemoryBytes relies on this.
            _imageInfo = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            _frameInfos = codec.FrameInfo ?? new SKCodecFrameInfo[0];
            // A codec that reports no frame info is treated as one still frame.
            _frameCount = (_frameInfos.Length > 0) ? _frameInfos.Length : 1;
            _frameCache = new Dictionary<int, SKBitmap>();
            _cacheOrder = new Queue<int>();
            _lastDecodedFrameIndex = -1;

            if (_frameCount > 1)
            {
                _compositeBuffer = new SKBitmap(_imageInfo);
            }
        }

        public int Width { get { return _imageInfo.Width; } }
        public int Height { get { return _imageInfo.Height; } }
        public int FrameCount { get { return _frameCount; } }
        public bool IsAnimated { get { return _frameCount > 1; } }

        public long EstimatedMemoryBytes
        {
            get
            {
                // Example: a 1000x1500 still image counts 6,000,000 bytes even before decoding,
                // because at least one frame is always counted. An animated 500x500 image with 10
                // cached frames counts 1,000,000 x (10 + 1 composite) = 11,000,000.
                long frameBytes = (long)_imageInfo.Width * _imageInfo.Height * 4;
                int cacheable = Math.Max(1, _frameCache.Count);
                if (_compositeBuffer != null) cacheable++;
                return frameBytes * cacheable;
            }
        }

        public static SkiaImageDocument Load(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return null;

            try
            {
                SKCodec codec = null;
                // Archive entries are read fully into memory and copied into SKData; other paths
                // are opened by file name.
                if (ZipArchiveService.IsVirtualPath(filePath))
                {
                    byte[] data = ZipArchiveService.ReadEntryBytes(filePath);
                    if (data == null || data.Length == 0) return null;
                    using (SKData skData = SKData.CreateCopy(data))
                    {
                        codec = SKCodec.Create(skData);
                    }
                }
                else
                {
                    if (!File.Exists(filePath)) return null;
                    codec = SKCodec.Create(filePath);
                }

                // Zero or negative dimensions make the codec unusable, so it is disposed and null
                // is returned.
                if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
                {
                    if (codec != null) codec.Dispose();
                    return null;
                }

                return new SkiaImageDocument(codec);
            }
            catch
            {
                // Every failure returns null, so callers check one value instead of catching.
                return null;
            }
        }

        public int GetFrameDurationMs(int frameIndex)
        {
            if (_frameInfos == null || frameIndex < 0 || frameIndex >= _frameInfos.Length)
            {
                return DefaultFrameDurationMs;
            }

            int d = _frameInfos[frameIndex].Duration;
            // Example: a 10 ms frame plays for 100 ms, while a 20 ms frame keeps its 20 ms.
            if (d < 15)
            {
                // GIF historically treats very short / unset delays as 100ms.
                return DefaultFrameDurationMs;
            }
            return d;
        }

        public SKBitmap GetFrame(int frameIndex)
        {
            if (_disposed) return null;
            // Out-of-range indices are clamped: -3 gives frame 0, and 100 on a 20-frame image
            // gives 19.
            if (frameIndex < 0) frameIndex = 0;
            if (frameIndex >= _frameCount) frameIndex = _frameCount - 1;

            SKBitmap cached;
            if (_frameCache.TryGetValue(frameIndex, out cached))
            {
                return cached;
            }

            try
            {
                if (!IsAnimated)
                {
                    // A still image is decoded once and cached under index 0, which every clamped
                    // index maps to.
                    SKBitmap staticFrame = DecodeStaticWithOrientation();
                    if (staticFrame != null) AddToCache(0, staticFrame);
                    return staticFrame;
                }

                return DecodeAnimatedFrame(frameIndex);
            }
            catch
            {
                // Decode errors return null instead of throwing.
                return null;
            }
        }

        private SKBitmap DecodeStaticWithOrientation()
        {
            SKBitmap target = new SKBitmap(_imageInfo);
            // IncompleteInput is accepted, so a truncated file still shows the part that decoded.
            SKCodecResult r = _codec.GetPixels(_imageInfo, target.GetPixels());
            if (r != SKCodecResult.Success && r != SKCodecResult.IncompleteInput)
            {
                target.Dispose();
                return null;
            }

            SKEncodedOrigin origin = _codec.EncodedOrigin;
            if (origin == SKEncodedOrigin.TopLeft || origin == SKEncodedOrigin.Default)
            {
                return target;
            }

            SKBitmap oriented = ApplyOrientation(target, origin);
            // The unrotated bitmap is disposed once a separate oriented copy exists.
            if (!object.ReferenceEquals(oriented, target)) target.Dispose();
            return oriented;
        }

        /// <summary>
        /// Decodes straight into _compositeBuffer and lets Skia composite: with frame 4 last
        /// decoded, a request for 5 continues from the buffer, and Skia applies frame 4's disposal
        /// before drawing frame 5. When the buffer cannot serve as the prior frame (a backward
        /// request, or a last frame restored to the one before it), the buffer is cleared and
        /// Skia rebuilds the target from the frames it requires.
        /// </summary>
        private SKBitmap DecodeAnimatedFrame(int targetIndex)
        {
            SKCodecOptions opts = PrepareFrameDecode(_frameInfos, targetIndex, _lastDecodedFrameIndex, _compositeBuffer);
            _lastDecodedFrameIndex = -1;
            SKCodecResult r = _codec.GetPixels(_imageInfo, _compositeBuffer.GetPixels(), opts);
            if (r != SKCodecResult.Success && r != SKCodecResult.IncompleteInput)
            {
                return null;
            }

            // The copy goes to the cache, so later compositing into the shared buffer cannot
            // change a bitmap already handed out.
            SKBitmap output = _compositeBuffer.Copy();
            AddToCache(targetIndex, output);
            _lastDecodedFrameIndex = targetIndex;
            return output;
        }

        /// <summary>
        /// Chooses the options for decoding frameIndex into buffer, which holds the composite of
        /// bufferFrame (-1 for nothing). Skia accepts a prior frame from the frame's RequiredFrame
        /// up to the frame before it, unless that prior frame is disposed by restoring the
        /// previous one; then it continues from the buffer and applies the prior frame's disposal
        /// itself. Otherwise the buffer is cleared and no prior frame is named.
        /// </summary>
        internal static SKCodecOptions PrepareFrameDecode(SKCodecFrameInfo[] frameInfos, int frameIndex, int bufferFrame, SKBitmap buffer)
        {
            int required = frameInfos[frameIndex].RequiredFrame;
            if (required >= 0 && bufferFrame >= required && bufferFrame < frameIndex &&
                frameInfos[bufferFrame].DisposalMethod != SKCodecAnimationDisposalMethod.RestorePrevious)
            {
                return new SKCodecOptions(frameIndex, bufferFrame);
            }

            ClearBitmap(buffer);
            return new SKCodecOptions(frameIndex);
        }

        private void AddToCache(int frameIndex, SKBitmap bitmap)
        {
            // Evict the oldest frames once the cap is reached.
            while (_cacheOrder.Count >= MaxCachedFrames && !_frameCache.ContainsKey(frameIndex))
            {
                int oldest = _cacheOrder.Dequeue();
                SKBitmap old;
                if (_frameCache.TryGetValue(oldest, out old))
                {
                    _frameCache.Remove(oldest);
                    old.Dispose();
                }
            }

            // Keep any existing entry.
            if (_frameCache.ContainsKey(frameIndex)) return;

            _frameCache[frameIndex] = bitmap;
            _cacheOrder.Enqueue(frameIndex);
        }

        private static void ClearBitmap(SKBitmap bitmap)
        {
            if (bitmap == null) return;
            using (SKCanvas c = new SKCanvas(bitmap))
            {
                c.Clear(SKColors.Transparent);
            }
        }

        private static SKBitmap ApplyOrientation(SKBitmap source, SKEncodedOrigin origin)
        {
            // The four origins that turn the image by 90 or 270 degrees swap width and height; for
            // example, a 4000x3000 bitmap with origin RightTop becomes 3000x4000.
            bool swap = origin == SKEncodedOrigin.LeftTop ||
                        origin == SKEncodedOrigin.RightTop ||
                        origin == SKEncodedOrigin.RightBottom ||
                        origin == SKEncodedOrigin.LeftBottom;

            int width = swap ? source.Height : source.Width;
            int height = swap ? source.Width : source.Height;

            SKBitmap oriented = new SKBitmap(width, height, source.ColorType, source.AlphaType);
            using (SKCanvas canvas = new SKCanvas(oriented))
            {
                // Each case sets the canvas transform so that drawing the source at 0,0 lands it
                // upright. For RightTop, translating by the source height and then rotating 90
                // degrees sends source point (x, y) to (height - y, x), a clockwise quarter turn.
                switch (origin)
                {
                    case SKEncodedOrigin.TopRight:
                        canvas.Scale(-1f, 1f);
                        canvas.Translate(-source.Width, 0);
                        break;
                    case SKEncodedOrigin.BottomRight:
                        canvas.Translate(source.Width, source.Height);
                        canvas.RotateDegrees(180f);
                        break;
                    case SKEncodedOrigin.BottomLeft:
                        canvas.Scale(1f, -1f);
                        canvas.Translate(0, -source.Height);
                        break;
                    case SKEncodedOrigin.LeftTop:
                        canvas.Translate(source.Height, 0);
                        canvas.RotateDegrees(90f);
                        canvas.Scale(1f, -1f);
                        canvas.Translate(0, -source.Height);
                        break;
                    case SKEncodedOrigin.RightTop:
                        canvas.Translate(source.Height, 0);
                        canvas.RotateDegrees(90f);
                        break;
                    case SKEncodedOrigin.RightBottom:
                        canvas.Translate(source.Height, 0);
                        canvas.RotateDegrees(90f);
                        canvas.Scale(-1f, 1f);
                        canvas.Translate(-source.Width, 0);
                        break;
                    case SKEncodedOrigin.LeftBottom:
                        canvas.Translate(0, source.Width);
                        canvas.RotateDegrees(270f);
                        break;
                }

                canvas.DrawBitmap(source, 0, 0);
            }

            return oriented;
        }

        /// <summary>
        /// Safe to call more than once. It disposes the cached frames, the composite buffer and the
        /// codec, so bitmaps returned by GetFrame are disposed along with the document.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            foreach (KeyValuePair<int, SKBitmap> kv in _frameCache)
            {
                if (kv.Value != null) kv.Value.Dispose();
            }
            _frameCache.Clear();
            _cacheOrder.Clear();
            if (_compositeBuffer != null) _compositeBuffer.Dispose();
            if (_codec != null) _codec.Dispose();
        }
    }
}

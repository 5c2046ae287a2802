/*
 * Holds the viewer's saved preferences and keeps every numeric one inside a fixed range. Each
 * property is a DataMember backed by a private field, and both its setter and its getter pass
 * through a static Clamp method. Values from the JSON file, from the UI and from the constructor
 * defaults therefore all come out in range. The constructor and the OnDeserializing hook assign
 * the same defaults. The static label and description helpers map enum values to the Japanese text
 * shown to the user, and they fall back the same way the clamps do.
 */
using System.Runtime.Serialization;

namespace Miruka.Models
{
    /// <summary>永続化するアプリ設定を表現します。</summary>
    [DataContract]
    public class AppSettings
    {
        /// <summary>
        /// Bounds used by ClampThumbnailSize; a value of zero or below falls back to 296 rather
        /// than to the minimum of 80.
        /// </summary>
        public const int MinThumbnailSize = 80;
        public const int MaxThumbnailSize = 2000;
        public const int DefaultThumbnailSize = 296;

        /// <summary>
        /// One range shared by the page cache limit and the thumbnail cache limit through
        /// ClampCacheMemoryMB.
        /// </summary>
        public const int MinCacheMemoryMB = 128;
        public const int MaxCacheMemoryMB = 8192;
        public const int DefaultCacheMemoryMB = 512;

        /// <summary>
        /// Zero is a valid setting here, because ClampThumbnailAnimConcurrent keeps 0 instead of
        /// replacing it with the default.
        /// </summary>
        public const int MinThumbnailAnimConcurrent = 0;
        public const int MaxThumbnailAnimConcurrent = 100;
        public const int DefaultThumbnailAnimConcurrent = 30;

        // サブフォルダ探索の上限階層数
        public const int MinSubfolderDepth = 1;
        /// <summary>
        /// ClampSubfolderDepth replaces 0 or less with 2, not with 1, so the minimum is only
        /// reached when 1 is set explicitly.
        /// </summary>
        public const int MaxAllowedSubfolderDepth = 50;
        public const int DefaultSubfolderDepth = 2;

        // 表示対象にできる最大ファイル件数の上限
        public const int MinImageCountLimit = 100;
        /// <summary>
        /// ClampImageCountLimit maps 0 or less to 15000 and caps anything above one million.
        /// </summary>
        public const int MaxAllowedImageCountLimit = 1000000;
        public const int DefaultImageCountLimit = 15000;

        // 先読み（フォワードキャッシュ）の枚数上限
        public const int MinPagePreloadRadius = 0;
        /// <summary>
        /// Zero is kept as a real value, unlike the depth and image count limits, which treat zero
        /// as unset.
        /// </summary>
        public const int MaxPagePreloadRadius = 20;
        public const int DefaultPagePreloadRadius = 5;

        /// <summary>
        /// Sets the same defaults as OnDeserializing, so both lists must be changed together.
        /// Otherwise a newly created object and one loaded from a file that lacks some members
        /// would disagree.
        /// </summary>
        public AppSettings()
        {
            _viewerIncludeSubfolders = false;
            _viewerSortOrder = ImageSortOrder.NameAsc;
            _thumbnailSize = DefaultThumbnailSize;
            _maxSubfolderDepth = DefaultSubfolderDepth; // 起動時デフォルト値を設定
            _maxImageCount = DefaultImageCountLimit; // デフォルト15000
            _pagePreloadRadius = DefaultPagePreloadRadius;
            _restoreLastViewOnStartup = true;
            _pageCacheMemoryLimitMB = DefaultCacheMemoryMB;
            _thumbnailCacheMemoryLimitMB = DefaultCacheMemoryMB;
            _thumbnailAnimMaxConcurrent = DefaultThumbnailAnimConcurrent;
            _interpolationMode = ImageInterpolationMode.None;
            _showMetadataOverlay = false;
            _metadataMode = MetadataDetailMode.Normal;
            _normalWindow = new WindowBoundsSettings();
            _standaloneWindow = new WindowBoundsSettings();
            _preventMultipleNormalInstances = true;
            _preventMultipleStandaloneInstances = true;
        }

        /// <summary>
        /// DataContractJsonSerializer creates the object without running the constructor, so
        /// without this hook the fields would start as zero, false or null. The hook runs before
        /// any member is read. A property missing from the JSON keeps the value set here, and a
        /// property that is present overwrites it through its clamping setter.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            _viewerIncludeSubfolders = false;
            _viewerSortOrder = ImageSortOrder.NameAsc;
            _thumbnailSize = DefaultThumbnailSize;
            _maxSubfolderDepth = DefaultSubfolderDepth;
            _maxImageCount = DefaultImageCountLimit;
            _pagePreloadRadius = DefaultPagePreloadRadius;
            _restoreLastViewOnStartup = true;
            _pageCacheMemoryLimitMB = DefaultCacheMemoryMB;
            _thumbnailCacheMemoryLimitMB = DefaultCacheMemoryMB;
            _thumbnailAnimMaxConcurrent = DefaultThumbnailAnimConcurrent;
            _interpolationMode = ImageInterpolationMode.None;
            _showMetadataOverlay = false;
            _metadataMode = MetadataDetailMode.Normal;
            _normalWindow = new WindowBoundsSettings();
            _standaloneWindow = new WindowBoundsSettings();
            _preventMultipleNormalInstances = true;
            _preventMultipleStandaloneInstances = true;
        }

        private bool _viewerIncludeSubfolders;
        [DataMember(Order = 0)]
        public bool ViewerIncludeSubfolders
        {
            get { return _viewerIncludeSubfolders; }
            set { _viewerIncludeSubfolders = value; }
        }

        private ImageSortOrder _viewerSortOrder;
        [DataMember(Order = 1)]
        public ImageSortOrder ViewerSortOrder
        {
            get { return _viewerSortOrder; }
            set { _viewerSortOrder = value; }
        }

        private int _thumbnailSize;
        [DataMember(Order = 2)]
        public int ThumbnailSize
        {
            // The getter clamps as well as the setter, so even a field assigned directly inside
            // this class reads back in range; e.g. a stored 50 would read as 80.
            get { return ClampThumbnailSize(_thumbnailSize); }
            set { _thumbnailSize = ClampThumbnailSize(value); }
        }

        private WindowBoundsSettings _normalWindow;
        [DataMember(Order = 3)]
        public WindowBoundsSettings NormalWindow
        {
            get
            {
                // Never returns null: a missing object is created on first read and kept, and the
                // setter turns null into a new instance, so callers can read its members without a
                // null check.
                if (_normalWindow == null)
                    _normalWindow = new WindowBoundsSettings();
                return _normalWindow;
            }
            set { _normalWindow = value ?? new WindowBoundsSettings(); }
        }

        private WindowBoundsSettings _standaloneWindow;
        [DataMember(Order = 4)]
        public WindowBoundsSettings StandaloneWindow
        {
            get
            {
                if (_standaloneWindow == null)
                    _standaloneWindow = new WindowBoundsSettings();
                return _standaloneWindow;
            }
            // Same null handling as NormalWindow, kept separate so the two windows remember their
            // bounds independently.
            set { _standaloneWindow = value ?? new WindowBoundsSettings(); }
        }

        private int _maxSubfolderDepth;
        [DataMember(Order = 5)]
        public int MaxSubfolderDepth
        {
            get { return ClampSubfolderDepth(_maxSubfolderDepth); }
            set { _maxSubfolderDepth = ClampSubfolderDepth(value); }
        }

        private int _maxImageCount;
        [DataMember(Order = 6)]
        public int MaxImageCount
        {
            get { return ClampImageCountLimit(_maxImageCount); }
            set { _maxImageCount = ClampImageCountLimit(value); }
        }

        private int _pagePreloadRadius;
        [DataMember(Order = 7)]
        public int PagePreloadRadius
        {
            get { return ClampPagePreloadRadius(_pagePreloadRadius); }
            set { _pagePreloadRadius = ClampPagePreloadRadius(value); }
        }

        private bool _restoreLastViewOnStartup;
        [DataMember(Order = 8)]
        public bool RestoreLastViewOnStartup
        {
            get { return _restoreLastViewOnStartup; }
            set { _restoreLastViewOnStartup = value; }
        }

        /// <summary>
        /// The page cache limit and the thumbnail cache limit are stored and clamped independently,
        /// each within 128 to 8192 MB.
        /// </summary>
        private int _pageCacheMemoryLimitMB;
        [DataMember(Order = 9)]
        public int PageCacheMemoryLimitMB
        {
            get { return ClampCacheMemoryMB(_pageCacheMemoryLimitMB); }
            set { _pageCacheMemoryLimitMB = ClampCacheMemoryMB(value); }
        }

        private int _thumbnailCacheMemoryLimitMB;
        [DataMember(Order = 10)]
        public int ThumbnailCacheMemoryLimitMB
        {
            get { return ClampCacheMemoryMB(_thumbnailCacheMemoryLimitMB); }
            set { _thumbnailCacheMemoryLimitMB = ClampCacheMemoryMB(value); }
        }

        private int _thumbnailAnimMaxConcurrent;
        [DataMember(Order = 11)]
        public int ThumbnailAnimMaxConcurrent
        {
            get { return ClampThumbnailAnimConcurrent(_thumbnailAnimMaxConcurrent); }
            set { _thumbnailAnimMaxConcurrent = ClampThumbnailAnimConcurrent(value); }
        }

        private ImageInterpolationMode _interpolationMode;
        [DataMember(Order = 12)]
        public ImageInterpolationMode InterpolationMode
        {
            // Any stored mode other than None reads back as Medium, so only these two values ever
            // leave this property.
            get { return ClampInterpolationMode(_interpolationMode); }
            set { _interpolationMode = ClampInterpolationMode(value); }
        }

        private bool _showMetadataOverlay;
        [DataMember(Order = 13)]
        public bool ShowMetadataOverlay
        {
            get { return _showMetadataOverlay; }
            set { _showMetadataOverlay = value; }
        }

        private MetadataDetailMode _metadataMode;
        [DataMember(Order = 14)]
        public MetadataDetailMode MetadataMode
        {
            get { return ClampMetadataMode(_metadataMode); }
            set { _metadataMode = ClampMetadataMode(value); }
        }

        private bool _preventMultipleNormalInstances;
        [DataMember(Order = 15)]
        public bool PreventMultipleNormalInstances
        {
            get { return _preventMultipleNormalInstances; }
            set { _preventMultipleNormalInstances = value; }
        }

        private bool _preventMultipleStandaloneInstances;
        [DataMember(Order = 16)]
        public bool PreventMultipleStandaloneInstances
        {
            get { return _preventMultipleStandaloneInstances; }
            set { _preventMultipleStandaloneInstances = value; }
        }

        public static MetadataDetailMode ClampMetadataMode(MetadataDetailMode mode)
        {
            // Only Detailed is kept, and every other value becomes Normal.
            if (mode == MetadataDetailMode.Detailed)
                return MetadataDetailMode.Detailed;
            return MetadataDetailMode.Normal;
        }

        public static string GetMetadataModeLabel(MetadataDetailMode mode)
        {
            // The default branch gives any other value the Normal label, which matches what
            // ClampMetadataMode turns it into.
            switch (mode)
            {
                case MetadataDetailMode.Detailed:
                    return "詳細";
                case MetadataDetailMode.Normal:
                default:
                    return "通常";
            }
        }

        public static ImageInterpolationMode ClampInterpolationMode(ImageInterpolationMode mode)
        {
            // 安全のため None と Medium のいずれかに矯正
            switch (mode)
            {
                // The default branch forces every value other than None to Medium, so a mode
                // outside these two is never kept.
                case ImageInterpolationMode.None:
                    return ImageInterpolationMode.None;
                case ImageInterpolationMode.Medium:
                default:
                    return ImageInterpolationMode.Medium;
            }
        }

        public static string GetInterpolationLabel(ImageInterpolationMode mode)
        {
            // Any value other than None gets the Medium label, in line with
            // ClampInterpolationMode.
            switch (mode)
            {
                case ImageInterpolationMode.None:
                    return "補間なし (ドット絵用)";
                case ImageInterpolationMode.Medium:
                default:
                    return "補間あり (標準)";
            }
        }

        public static string GetInterpolationDescription(ImageInterpolationMode mode)
        {
            // Same fallback as the label: anything but None is described as the smoothing setting.
            switch (mode)
            {
                case ImageInterpolationMode.None:
                    return "補間を行わず最も高速で輪郭がクッキリします。ドット絵やピクセルアートをそのまま表示したい場合に最適です。";
                case ImageInterpolationMode.Medium:
                default:
                    return "写真やイラストの拡大・縮小を滑らかに表示する標準設定です。";
            }
        }
        public static int ClampThumbnailAnimConcurrent(int count)
        {
            // Negative counts become 0 and counts over 100 become 100; e.g. -3 → 0, 150 → 100, and
            // 30 stays 30.
            if (count < MinThumbnailAnimConcurrent) return MinThumbnailAnimConcurrent;
            if (count > MaxThumbnailAnimConcurrent) return MaxThumbnailAnimConcurrent;
            return count;
        }

        public static int ClampCacheMemoryMB(int mb)
        {
            // Zero or a negative value means unset and yields the 512 MB default before the range
            // checks run; e.g. 0 → 512, 100 → 128, 10000 → 8192, and 1024 stays 1024.
            if (mb <= 0) return DefaultCacheMemoryMB;
            if (mb < MinCacheMemoryMB) return MinCacheMemoryMB;
            if (mb > MaxCacheMemoryMB) return MaxCacheMemoryMB;
            return mb;
        }

        public static int ClampPagePreloadRadius(int radius)
        {
            // A negative radius becomes 0 and anything over 20 becomes 20; e.g. -1 → 0, 25 → 20.
            if (radius < MinPagePreloadRadius) return MinPagePreloadRadius;
            if (radius > MaxPagePreloadRadius) return MaxPagePreloadRadius;
            return radius;
        }

        /// <summary>サブフォルダ深度の範囲補正ユーティリティ</summary>
        public static int ClampSubfolderDepth(int depth)
        {
            // 未設定（0）ならデフォルト、範囲外は補正
            if (depth <= 0) return DefaultSubfolderDepth;
            if (depth < MinSubfolderDepth) return MinSubfolderDepth;
            // e.g. 0 → 2, -5 → 2, 60 → 50, and 7 stays 7.
            if (depth > MaxAllowedSubfolderDepth) return MaxAllowedSubfolderDepth;
            return depth;
        }

        /// <summary>表示枚数制限の範囲補正ユーティリティ</summary>
        public static int ClampImageCountLimit(int count)
        {
            // Zero or a negative value yields the 15000 default; e.g. 0 → 15000, 50 → 100, 2000000
            // → 1000000.
            if (count <= 0) return DefaultImageCountLimit;
            if (count < MinImageCountLimit) return MinImageCountLimit;
            if (count > MaxAllowedImageCountLimit) return MaxAllowedImageCountLimit;
            return count;
        }

        /// <summary>サムネイルサイズの範囲補正ユーティリティ</summary>
        public static int ClampThumbnailSize(int size)
        {
            // e.g. 0 → 296, 40 → 80, 3000 → 2000, and 296 stays 296.
            if (size <= 0) return DefaultThumbnailSize;
            if (size < MinThumbnailSize) return MinThumbnailSize;
            if (size > MaxThumbnailSize) return MaxThumbnailSize;
            return size;
        }
    }
}

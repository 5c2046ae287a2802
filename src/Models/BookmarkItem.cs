/*
 * Defines the records saved in the bookmark JSON file, plus an entry type for the grid. A
 * BookmarkItem stores a folder, its subfolder and sort choices and the last page index. Its
 * setters turn null strings into empty ones and keep the indices at or above a floor.
 * BookmarkCollectionData is the root object that BookmarkStore serializes, and it holds the list
 * and the id of the last selected bookmark.
 */
using System;
using System.Runtime.Serialization;

namespace Miruka.Models
{
    /// <summary>永続化するブックマーク 1 件分の情報を保持します。</summary>
    [DataContract]
    public class BookmarkItem
    {
        public BookmarkItem()
        {
            // Ids use the Guid "N" format, which is 32 hex digits with no hyphens.
            _id = Guid.NewGuid().ToString("N");
            _name = string.Empty;
            _folderPath = string.Empty;
            _includeSubfolders = false;
            _sortOrder = ImageSortOrder.NameAsc;
            _lastPageIndex = 0;
            _cachedImageCount = -1;
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // The serializer skips the constructor, so this runs before the JSON members are
            // applied. An entry saved without an Id keeps the fresh GUID made here, and one that
            // has an Id overwrites it.
            _id = Guid.NewGuid().ToString("N");
            _name = string.Empty;
            _folderPath = string.Empty;
            _includeSubfolders = false;
            _sortOrder = ImageSortOrder.NameAsc;
            _lastPageIndex = 0;
            _cachedImageCount = -1;
        }

        private string _id;
        [DataMember(Order = 0)]
        public string Id
        {
            get { return _id; }
            // A null Id is replaced by a new GUID rather than kept, so every bookmark always has a
            // non-null id.
            set { _id = value ?? Guid.NewGuid().ToString("N"); }
        }

        private string _name;
        [DataMember(Order = 1)]
        public string Name
        {
            get { return _name; }
            set { _name = value ?? string.Empty; }
        }

        private string _folderPath;
        [DataMember(Order = 2)]
        public string FolderPath
        {
            get { return _folderPath; }
            set { _folderPath = value ?? string.Empty; }
        }

        private bool _includeSubfolders;
        [DataMember(Order = 3)]
        public bool IncludeSubfolders
        {
            get { return _includeSubfolders; }
            set { _includeSubfolders = value; }
        }

        private ImageSortOrder _sortOrder;
        [DataMember(Order = 4)]
        public ImageSortOrder SortOrder
        {
            get { return _sortOrder; }
            set { _sortOrder = value; }
        }

        private int _lastPageIndex;
        [DataMember(Order = 5)]
        public int LastPageIndex
        {
            get { return _lastPageIndex; }
            // Negative page indices are stored as 0; e.g. -4 → 0.
            set { _lastPageIndex = value < 0 ? 0 : value; }
        }

        private int _cachedImageCount;
        [DataMember(Order = 6)]
        public int CachedImageCount
        {
            get { return _cachedImageCount; }
            // -1 is both the default and the floor; e.g. -5 → -1, while 0 and above are kept as
            // given.
            set { _cachedImageCount = value < -1 ? -1 : value; }
        }

        public override string ToString()
        {
            // Falls back to the folder path when no name is set, so an unnamed bookmark still
            // shows text wherever the item is converted to a string.
            if (string.IsNullOrEmpty(_name)) return _folderPath;
            return _name;
        }

        public static string GetSortOrderLabel(ImageSortOrder order)
        {
            switch (order)
            {
                case ImageSortOrder.NameAsc: return "ファイル名 (昇順・自然順)";
                case ImageSortOrder.NameDesc: return "ファイル名 (降順・自然順)";
                case ImageSortOrder.ModifiedDesc: return "更新日時 (新しい順)";
                case ImageSortOrder.ModifiedAsc: return "更新日時 (古い順)";
                case ImageSortOrder.CreatedDesc: return "作成日時 (新しい順)";
                case ImageSortOrder.CreatedAsc: return "作成日時 (古い順)";
                // Any other value gets the NameAsc label, the same order the constructor sets by
                // default.
                default: return "ファイル名 (昇順・自然順)";
            }
        }
    }

    /// <summary>保存ファイルのルート構造を表現します。</summary>
    [DataContract]
    public class BookmarkCollectionData
    {
        public BookmarkCollectionData()
        {
            _bookmarks = new System.Collections.Generic.List<BookmarkItem>();
            _lastSelectedBookmarkId = string.Empty;
        }

        private System.Collections.Generic.List<BookmarkItem> _bookmarks;
        [DataMember(Order = 0)]
        public System.Collections.Generic.List<BookmarkItem> Bookmarks
        {
            get
            {
                // Bookmarks never returns null, because both the getter and the setter replace a
                // null list with an empty one.
                if (_bookmarks == null)
                    _bookmarks = new System.Collections.Generic.List<BookmarkItem>();
                return _bookmarks;
            }
            set { _bookmarks = value ?? new System.Collections.Generic.List<BookmarkItem>(); }
        }

        private string _lastSelectedBookmarkId;
        [DataMember(Order = 1)]
        public string LastSelectedBookmarkId
        {
            get { return _lastSelectedBookmarkId; }
            // An empty string, not null, stands for no selection.
            set { _lastSelectedBookmarkId = value ?? string.Empty; }
        }
    }

    /// <summary>
    /// Immutable once built: a null path or name becomes an empty string, and ImagePageIndex is
    /// stored as given without a range check.
    /// </summary>
    public sealed class GridItemEntry
    {
        public GridItemKind Kind { get; private set; }
        public string FullPath { get; private set; }
        public string DisplayName { get; private set; }
        public int ImagePageIndex { get; private set; }

        public GridItemEntry(GridItemKind kind, string fullPath, string displayName, int imagePageIndex)
        {
            Kind = kind;
            FullPath = fullPath ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            ImagePageIndex = imagePageIndex;
        }
    }
}

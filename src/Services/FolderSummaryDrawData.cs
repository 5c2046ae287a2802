/*
 * Read-only carriers for a folder summary: counts per media kind, totals for subfolders, archives
 * and images, and the event arguments raised when a summary is ready. The constructors replace
 * null text or a null list with an empty value, so readers need no null checks.
 */
using System;
using System.Collections.Generic;

namespace Miruka.Services
{
    public sealed class FolderStatItem
    {
        public FolderMediaKind MediaKind { get; private set; }
        public string DisplayText { get; private set; }
        public int Count { get; private set; }
        public bool IsAnimated { get; private set; }

        public FolderStatItem(FolderMediaKind mediaKind, string displayText, int count, bool isAnimated)
        {
            MediaKind = mediaKind;
            DisplayText = displayText ?? string.Empty;
            Count = count;
            IsAnimated = isAnimated;
        }
    }

    public sealed class FolderSummaryResult
    {
        public List<FolderStatItem> Items { get; private set; }
        public int SubFolderCount { get; private set; }
        public int ArchiveCount { get; private set; }
        public int TotalImageCount { get; private set; }

        public FolderSummaryResult(List<FolderStatItem> items, int subFolderCount, int archiveCount, int totalImageCount)
        {
            // The list is stored by reference, not copied, so later changes made through the
            // passed list show up in Items.
            Items = items ?? new List<FolderStatItem>();
            SubFolderCount = subFolderCount;
            ArchiveCount = archiveCount;
            TotalImageCount = totalImageCount;
        }
    }

    public sealed class FolderSummaryReadyEventArgs : EventArgs
    {
        /// <summary>
        /// Only a generation number and an index travel with the event, and the summary itself is
        /// not included, so a handler has to fetch it elsewhere using these values.
        /// </summary>
        public int Generation { get; private set; }
        public int Index { get; private set; }

        public FolderSummaryReadyEventArgs(int generation, int index)
        {
            Generation = generation;
            Index = index;
        }
    }
}

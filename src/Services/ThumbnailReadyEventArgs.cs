/*
 * Carries the generation number and page index that a thumbnail-ready notification reports to its
 * handlers, shaped like PageReadyEventArgs.
 */
using System;

namespace Miruka.Services
{
    public sealed class ThumbnailReadyEventArgs : EventArgs
    {
        public int Generation { get; private set; }
        public int Index { get; private set; }
        public ThumbnailReadyEventArgs(int generation, int index)
        {
            Generation = generation;
            Index = index;
        }
    }
}

/*
 * Holds an image's metadata as lines for an on-screen overlay plus one text for copying; the
 * constructor turns null inputs into an empty list and an empty string.
 */
using System.Collections.Generic;

namespace Miruka.Services
{
    public sealed class ImageMetadataResult
    {
        public List<string> OverlayLines
        {
            get;
            private set;
        }

        public string FullCopyText
        {
            get;
            private set;
        }

        public ImageMetadataResult(List<string> overlayLines, string fullCopyText)
        {
            OverlayLines = overlayLines ?? new List<string>();
            FullCopyText = fullCopyText ?? string.Empty;
        }
    }
}

/*
 * Media kinds: still or animated PNG, WebP, GIF, JPEG, archive, other.
 */
namespace Miruka.Services
{
    public enum FolderMediaKind
    {
        Other,
        Png,
        Webp,
        Jpeg,
        Gif,
        AnimatedWebp,
        AnimatedGif,
        AnimatedPng,
        Archive
    }
}

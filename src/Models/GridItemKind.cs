/*
 * Kinds of grid entries: parent folder, folder, archive or image.
 */
namespace Miruka.Models
{
    public enum GridItemKind
    {
        ParentFolder,
        Folder,
        Archive,
        Image
    }
}

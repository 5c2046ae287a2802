/*
 * Sort orders by name, modification time or creation time, both directions.
 */
namespace Miruka.Models
{
    public enum ImageSortOrder
    {
        NameAsc,
        NameDesc,
        ModifiedDesc,
        ModifiedAsc,
        CreatedDesc,
        CreatedAsc
    }
}

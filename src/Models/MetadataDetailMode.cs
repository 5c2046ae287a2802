/*
 * Two levels of metadata detail: normal and detailed.
 */
namespace Miruka.Models
{
    public enum MetadataDetailMode
    {
        Normal,
        Detailed
    }
}

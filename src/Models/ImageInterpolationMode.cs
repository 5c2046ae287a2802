/*
 * Interpolation choices for drawing images: none through high, or automatic.
 */
namespace Miruka.Models
{
    public enum ImageInterpolationMode
    {
        None,
        Low,
        Medium,
        High,
        Auto
    }
}

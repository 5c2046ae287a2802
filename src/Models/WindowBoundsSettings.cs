/*
 * The saved position, size and maximized state of one window, kept inside settings.json beside the
 * other settings; AppSettings holds one for bookmark mode and one for standalone mode. HasBounds
 * stays false until SaveWindowBounds has written real bounds, so RestoreWindowBounds leaves a
 * window that was never saved at its default place.
 */
using System.Runtime.Serialization;

namespace Miruka.Models
{
    /// <summary>ウィンドウの位置・サイズ・最大化状態を保持します。</summary>
    [DataContract]
    public class WindowBoundsSettings
    {
        [DataMember(Order = 0)]
        public int X { get; set; }

        [DataMember(Order = 1)]
        public int Y { get; set; }

        [DataMember(Order = 2)]
        public int Width { get; set; }

        [DataMember(Order = 3)]
        public int Height { get; set; }

        [DataMember(Order = 4)]
        public bool Maximized { get; set; }

        [DataMember(Order = 5)]
        public bool HasBounds { get; set; }
    }
}

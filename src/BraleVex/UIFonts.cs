using System.Drawing;

namespace BraleVex
{
    public static class UIFonts
    {
        // Trả về một Font Segoe UI mới; người gọi tự Dispose.
        public static Font Get(float size, FontStyle style)
        {
            return new Font("Segoe UI", size, style);
        }
    }
}

using System.Drawing;

namespace TongueIME
{
    // 深色主题，金色点缀；所有窗口的颜色都从这里取
    internal static class AdminTheme
    {
        public static readonly Color Background = ColorTranslator.FromHtml("#15130F");
        public static readonly Color Card = ColorTranslator.FromHtml("#1F1C17");
        public static readonly Color Panel = ColorTranslator.FromHtml("#2A261F");
        public static readonly Color Border = ColorTranslator.FromHtml("#3D372C");
        public static readonly Color Gold = ColorTranslator.FromHtml("#D9AE5B");
        public static readonly Color Ink = ColorTranslator.FromHtml("#EEE7D9");
        public static readonly Color Muted = ColorTranslator.FromHtml("#A89F8F");
        public static readonly Color Dim = ColorTranslator.FromHtml("#7A7264");
        public static readonly Color Error = ColorTranslator.FromHtml("#E5705F");
    }
}

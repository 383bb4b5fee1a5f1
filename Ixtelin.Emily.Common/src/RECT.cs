using System.Runtime.InteropServices;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// The window rectangle that user32's GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

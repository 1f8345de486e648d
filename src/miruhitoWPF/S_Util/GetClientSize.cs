/*
 * Reads a window's client rectangle in device pixels through Win32 GetClientRect, then converts it
 * to WPF units with the window's device-to-WPF transform.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace S_Util
{
    /// <summary>
    /// ウインドウのクライアント領域（枠とタイトルバーの内側）の大きさを，
    /// RenderSize と同じ WPF の単位で返す．
    /// </summary>
    public static class GetClientSize
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            /// <summary>
            /// Edges in device pixels; for a client rectangle, Left and Top are zero.
            /// </summary>
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <param name="window">ロード済みのウインドウ（ハンドルと PresentationSource があること）</param>
        public static Size Get(Window window)
        {
            RECT rect;
            // The window must already have an HWND for this handle to be valid.
            GetClientRect(new WindowInteropHelper(window).Handle, out rect);

            // デバイスのピクセルから WPF の単位へ．DPI の設定によらず正しい大きさにする
            Vector size = PresentationSource.FromVisual(window).CompositionTarget.TransformFromDevice
                .Transform(new Vector(rect.Right - rect.Left, rect.Bottom - rect.Top));
            // For example, at 144 DPI the transform scales by 96/144, so a 1200×900 pixel client
            // area becomes 800×600.
            return new Size(size.X, size.Y);
        }
    }
}

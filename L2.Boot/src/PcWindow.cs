/*
 * Windows-only helpers that act on the Unity player's own top-level window through user32, gdi32
 * and dwmapi. Every public call first gets that window from Hwnd, which enumerates this process's
 * top-level windows for the Unity window class and caches the handle. Borderless saves the
 * original styles on its first call and swaps in a popup style. Restore acts only after Borderless
 * and undoes the window region, the DWM frame extension set by PerPixelAlpha and the styles.
 * SetShape limits the clickable area, DragMove and Minimize serve a custom title bar, and
 * StyleReset lets a caller spot a returned caption and reapply Borderless.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace L2.Boot
{
    // PC：无边框窗口 + 逐像素 alpha + 点击区域，以及自绘标题栏用的拖动/最小化。
    public static class PcWindow
    {
        // 窗口样式位（Win32 user32：GWL_* / WS_*）。
        const int GWL_STYLE = -16;
        const int GWL_EXSTYLE = -20;
        const long WS_POPUP = 0x80000000L;
        const long WS_VISIBLE = 0x10000000L;
        const long WS_MINIMIZEBOX = 0x00020000L;
        const long WS_MAXIMIZEBOX = 0x00010000L;
        const long WS_CAPTION = 0x00C00000L;
        const long WS_SYSMENU = 0x00080000L;
        const long WS_THICKFRAME = 0x00040000L;
        const long WS_EX_APPWINDOW = 0x00040000L;

        const uint SWP_NOZORDER = 0x0004;
        const uint SWP_FRAMECHANGED = 0x0020;
        const uint SWP_SHOWWINDOW = 0x0040;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOSIZE = 0x0001;

        /// <summary>
        /// Cached main window handle; it stays zero until a search succeeds, so a failed search is
        /// retried on the next call.
        /// </summary>
        static nint _h;
        /// <summary>
        /// Styles captured by the first Borderless call; Restore writes them back.
        /// </summary>
        static long _oldStyle, _oldEx;
        /// <summary>
        /// _borderless is set by Borderless and cleared by Restore. _alpha records that
        /// PerPixelAlpha succeeded, so Restore knows to undo it.
        /// </summary>
        static bool _borderless, _alpha;

        delegate bool EnumProc(nint h, nint l);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, nint l);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint h, StringBuilder s, int n);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint h, int i);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint h, int i, nint v);
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint f);
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern nint SendMessage(nint h, uint m, nint w, nint l);
        [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int c);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
        [DllImport("gdi32.dll")] static extern nint CreateRectRgn(int l, int t, int r, int b);
        [DllImport("gdi32.dll")] static extern int CombineRgn(nint dst, nint a, nint b, int mode);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);
        [DllImport("user32.dll")] static extern int SetWindowRgn(nint h, nint rgn, bool redraw);
        [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(nint h, ref Margins m);

        [StructLayout(LayoutKind.Sequential)]
        struct Margins { public int L, R, T, B; }

        // DWM 玻璃帧：-1 全玻璃，客户区黑底当透。
        public static bool PerPixelAlpha()
        {
            nint h = Hwnd();
            if (h == IntPtr.Zero) return false;
            // Margins of -1 extend the frame over the whole client area; a return of zero is
            // success.
            var m = new Margins { L = -1, R = -1, T = -1, B = -1 };
            _alpha = DwmExtendFrameIntoClientArea(h, ref m) == 0;
            return _alpha;
        }

        // 本进程的 UnityWndClass 窗口即主窗口，找到后缓存。
        static nint Hwnd()
        {
            if (_h != IntPtr.Zero) return _h;
            // 只有 Windows 有 user32：Mac/Linux 启动器当作找不到窗口，各调用什么都不做
            if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor) return IntPtr.Zero;
            uint me = (uint)Process.GetCurrentProcess().Id;
            var sb = new StringBuilder(64);
            // The callback keeps enumerating by returning true until it meets a window owned by
            // this process with the Unity class, then stops by returning false; the StringBuilder
            // is reused for each class name.
            EnumWindows((h, l) =>
            {
                GetWindowThreadProcessId(h, out uint p);
                if (p != me) return true;
                sb.Length = 0;
                GetClassName(h, sb, sb.Capacity);
                if (sb.ToString() == "UnityWndClass") { _h = h; return false; }
                return true;
            }, IntPtr.Zero);
            return _h;
        }

        public static bool IsBorderless => _borderless;

        // 去系统边框，按给定尺寸在屏幕居中；首调存旧样式，供 Restore 还原。
        public static void Borderless(int w, int h)
        {
            nint wh = Hwnd();
            if (wh == IntPtr.Zero) return;
            // Saves only on the first call; otherwise a repeat call would save the borderless
            // styles, and Restore could not bring the frame back.
            if (!_borderless)
            {
                _oldStyle = (long)GetWindowLongPtr(wh, GWL_STYLE);
                _oldEx = (long)GetWindowLongPtr(wh, GWL_EXSTYLE);
            }
            // Keeps the original extended style plus WS_EX_APPWINDOW, which gives the window a
            // taskbar button.
            SetWindowLongPtr(wh, GWL_EXSTYLE, new IntPtr(_oldEx | WS_EX_APPWINDOW));
            // 只留 POPUP|VISIBLE|SYSMENU|MINIMIZEBOX（去 CAPTION + THICKFRAME）。
            SetWindowLongPtr(wh, GWL_STYLE, new IntPtr(WS_POPUP | WS_VISIBLE | WS_SYSMENU | WS_MINIMIZEBOX));
            // Takes the screen size from system metrics: on a 1920×1080 screen a 1280×720 window
            // gets its top-left at (320, 180). SWP_FRAMECHANGED makes Windows recompute the frame
            // after the style change.
            int sw = GetSystemMetrics(0), sh = GetSystemMetrics(1);
            SetWindowPos(wh, IntPtr.Zero, (sw - w) / 2, (sh - h) / 2, w, h,
                SWP_NOZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
            _borderless = true;
        }

        // 窗口点击区域：data = [WORD 参考宽][WORD 参考高][Int32 矩形数]，
        // 其后每个矩形 4 个 WORD（左、上、右、下），按窗口尺寸缩放后合并。
        // 每次调用替换旧区域。
        public static void SetShape(byte[] data, int w, int h)
        {
            nint wh = Hwnd();
            // Needs at least the 8-byte header; with fewer bytes the current region is left
            // unchanged.
            if (wh == IntPtr.Zero || data == null || data.Length < 8) return;
            int refW = BitConverter.ToUInt16(data, 0);
            int refH = BitConverter.ToUInt16(data, 2);
            int count = BitConverter.ToInt32(data, 4);
            // Scale from the reference size: with an 800×600 reference and a 1600×1200 window, the
            // rectangle (10, 20, 110, 220) becomes (20, 40, 220, 440).
            float sx = (float)w / refW;
            float sy = (float)h / refH;
            // Starts from an empty region, ORs each scaled rectangle into it and deletes each
            // piece once merged.
            nint rgn = CreateRectRgn(0, 0, 0, 0);
            for (int i = 0; i < count; i++)
            {
                // Rectangles follow the header at 8 bytes each.
                int o = 8 + i * 8;
                ushort left = BitConverter.ToUInt16(data, o);
                int top = BitConverter.ToUInt16(data, o + 2);
                int right = BitConverter.ToUInt16(data, o + 4);
                int bottom = BitConverter.ToUInt16(data, o + 6);
                nint part = CreateRectRgn(
                    (int)Math.Round((double)(left * sx)), (int)Math.Round((double)(top * sy)),
                    (int)Math.Round((double)(right * sx)), (int)Math.Round((double)(bottom * sy)));
                CombineRgn(rgn, rgn, part, 2); // RGN_OR
                DeleteObject(part);
            }
            // On success the system owns the region and frees the previous one; only on failure is
            // it deleted here.
            if (SetWindowRgn(wh, rgn, true) == 0) DeleteObject(rgn);
        }

        public static void Restore()
        {
            nint wh = Hwnd();
            if (wh == IntPtr.Zero || !_borderless) return;
            // A null region removes the clickable shape.
            SetWindowRgn(wh, IntPtr.Zero, true);
            // 撤掉玻璃帧。
            if (_alpha)
            {
                var m0 = new Margins();
                // Zero margins pull the frame back to the window edges.
                DwmExtendFrameIntoClientArea(wh, ref m0);
                _alpha = false;
            }
            // 去 POPUP，补回 THICKFRAME/CAPTION/SYSMENU 与最大化/最小化框。
            SetWindowLongPtr(wh, GWL_STYLE, new IntPtr(_oldStyle & ~WS_POPUP
                | WS_THICKFRAME | WS_MAXIMIZEBOX | WS_CAPTION | WS_SYSMENU | WS_MINIMIZEBOX));
            // The extended style goes back exactly as saved, which drops the added WS_EX_APPWINDOW
            // unless it was already set.
            SetWindowLongPtr(wh, GWL_EXSTYLE, new IntPtr(_oldEx));
            // Position and size stay as they are; the call only makes Windows apply the new frame
            // styles and show the window.
            SetWindowPos(wh, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOZORDER | SWP_NOMOVE | SWP_NOSIZE | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
            _borderless = false;
        }

        // 标题栏拖窗：模拟在系统标题栏上按下左键。
        public static void DragMove()
        {
            nint wh = Hwnd();
            if (wh == IntPtr.Zero) return;
            // Mouse capture is released first so that the simulated caption press can start the
            // system's own window move.
            ReleaseCapture();
            SendMessage(wh, 0xA1, new IntPtr(2), IntPtr.Zero); // WM_NCLBUTTONDOWN/HTCAPTION
        }

        public static void Minimize()
        {
            nint wh = Hwnd();
            // Does nothing when the window was not found.
            if (wh != IntPtr.Zero) ShowWindow(wh, 6); // SW_MINIMIZE
        }

        // 无边框状态下，窗口样式又带上了 CAPTION（被外部改回）时返回 true。
        public static bool StyleReset()
        {
            // Always false when not borderless, so a caption in the normal framed state is not
            // reported.
            if (!_borderless) return false;
            nint h = Hwnd();
            // True only when all WS_CAPTION bits are set.
            return h != IntPtr.Zero && ((long)GetWindowLongPtr(h, GWL_STYLE) & WS_CAPTION) == WS_CAPTION;
        }
    }
}

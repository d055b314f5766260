/*
 * Switches a WPF window's native title bar to dark mode through DWM, applying right away when the
 * window handle exists and otherwise waiting for SourceInitialized.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Beacon.App;

public static class NativeWindowTheme
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd,
        int attribute,
        ref int value,
        int size);

    public static void UseDarkTitleBar(Window window)
    {
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            Apply(window);
            return;
        }

        window.SourceInitialized += (_, _) => Apply(window);
    }

    private static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var enabled = 1;
        // The size argument is the byte size of the int value; the returned result is ignored.
        DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enabled, 4);
    }
}

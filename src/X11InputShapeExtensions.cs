using Avalonia.Controls;

namespace DalreLix.Native;

using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Sets an X11 window's input shape (SHAPE extension) through libX11 and libXext.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class X11InputShapeExtensions
{
    internal const int ShapeInput = 2;
    private const int ShapeSet = 0;
    private const int Unsorted = 0;

    // One connection kept for the process: an XID is valid on any connection to the same X server.
    internal static readonly Lazy<IntPtr> Display = new(() => XOpenDisplay(IntPtr.Zero));

    /// <summary>
    /// Only the rectangle (device pixels, relative to the window) takes clicks; the rest pass to
    /// the window below.
    /// </summary>
    public static void SetWindowInputRectangle(this Window window, int x, int y, int width, int height)
    {
        if (window.TryGetPlatformHandle() is not { HandleDescriptor: "XID" } handle || Display.Value == IntPtr.Zero)
        {
            return;
        }

        var rectangle = new XRectangle { X = (short)x, Y = (short)y, Width = (ushort)width, Height = (ushort)height };
        XShapeCombineRectangles(Display.Value, handle.Handle, ShapeInput, 0, 0, [rectangle], 1, ShapeSet, Unsorted);
        XFlush(Display.Value);
    }

    /// <summary>The whole client area takes clicks again.</summary>
    public static void ResetWindowInputRegion(this Window window, int width, int height) =>
        window.SetWindowInputRectangle(0, 0, width, height);

    [StructLayout(LayoutKind.Sequential)]
    internal struct XRectangle
    {
        public short X, Y;
        public ushort Width, Height;
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(IntPtr display);

    [DllImport("libXext.so.6")]
    private static extern void XShapeCombineRectangles(
        IntPtr display, IntPtr window, int kind, int xOffset, int yOffset, XRectangle[] rectangles, int count, int operation, int ordering);
}

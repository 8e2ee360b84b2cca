/*
 * Checks the input shape that AttachClickThroughShadow leaves on a real 400x300 X11 window with
 * 24-pixel padding. A static constructor starts Avalonia's UI loop once on a background thread.
 * Each test runs through OnWindow on that dispatcher, and AssertInputShape reads the shape back
 * from the server as text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Xunit;

namespace DalreLix.Native.Tests;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using static DalreLix.Native.X11InputShapeExtensions;

// Runs on a real X11 window (Xvfb in CI) and reads the input shape back from the X server.
[SupportedOSPlatform("linux")]
public class ClickThroughShadowTests
{
    /// <summary>
    /// Waits on the event so that Dispatcher.UIThread exists before any test posts work to it.
    /// </summary>
    static ClickThroughShadowTests()
    {
        var started = new ManualResetEventSlim();
        new Thread(() =>
        {
            AppBuilder.Configure<Application>().UsePlatformDetect().SetupWithoutStarting();
            started.Set();
            // MainLoop blocks for good, so the thread is a background one and cannot keep the test
            // process alive.
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true }.Start();
        started.Wait();
    }

    /// <summary>
    /// With resizing on, the inset is 24 - 10 = 14, giving 400 - 28 = 372 by 300 - 28 = 272. With
    /// resizing off, the full 24 is inset, giving 352x252.
    /// </summary>
    [Theory]
    [InlineData(true, "14,14 372x272")]
    [InlineData(false, "24,24 352x252")]
    public Task OpenedWindowPassesShadowClicksOutsideTheBand(bool canResize, string expected) =>
        OnWindow(canResize, window => AssertInputShape(window, expected));

    /// <summary>
    /// Width 500 gives 472 wide. Padding 30 gives an inset of 20 and 360x260. Padding 10 leaves no
    /// inset, and so does the fullscreen state, so both cover the whole window.
    /// </summary>
    [Theory]
    [InlineData(500, 24, null, "14,14 472x272")]
    [InlineData(400, 30, null, "20,20 360x260")]
    [InlineData(400, 10, null, "0,0 400x300")]
    [InlineData(400, 24, "_NET_WM_STATE_FULLSCREEN", "0,0 400x300")]
    public Task ChangeReappliesShape(double width, double shadow, string? windowManagerState, string expected) =>
        OnWindow(true, async window =>
        {
            // Checks the initial shape first, so the final assertion proves the shape was applied
            // again after the change.
            await AssertInputShape(window, "14,14 372x272");
            window.Width = width;
            window.Padding = new Thickness(shadow);
            if (windowManagerState != null)
            {
                // No window manager runs under Xvfb, so the test sets the window's state as one would.
                var state = XInternAtom(Display.Value, "_NET_WM_STATE", false);
                // Type 4 is XA_ATOM, format 32 means 32-bit items, and mode 0 replaces the
                // property with this single atom.
                XChangeProperty(Display.Value, window.TryGetPlatformHandle()!.Handle, state, 4, 32, 0, [XInternAtom(Display.Value, windowManagerState, false)], 1);
            }
            await AssertInputShape(window, expected);
        });

    private static Task OnWindow(bool canResize, Func<Window, Task> test) => Dispatcher.UIThread.InvokeAsync(async () =>
    {
        // Creating the window and running the test body must both happen on the dispatcher thread.
        var window = new Window { Width = 400, Height = 300, CanResize = canResize, Padding = new Thickness(24) };
        window.AttachClickThroughShadow(new HashSet<AvaloniaProperty> { Window.PaddingProperty }, () => window.Padding);
        window.Show();
        try
        {
            await test(window);
        }
        finally
        {
            // Closing in finally keeps a failed assertion from leaving the window open during
            // later tests.
            window.Close();
        }
    });

    // Polls for up to two seconds, as the X server answers a resize asynchronously.
    private static async Task AssertInputShape(Window window, string expected)
    {
        var shape = "";
        // Makes 40 reads 50 ms apart and stops at the first match. Otherwise the last read shape
        // is asserted, so a failure shows the actual value.
        for (var i = 0; i < 40 && shape != expected; i++)
        {
            await Task.Delay(50);
            var rectangles = XShapeGetRectangles(Display.Value, window.TryGetPlatformHandle()!.Handle, ShapeInput, out var count, out _);
            var parts = new string[count];
            for (var r = 0; r < count; r++)
            {
                var rect = Marshal.PtrToStructure<XRectangle>(rectangles + r * Marshal.SizeOf<XRectangle>());
                parts[r] = $"{rect.X},{rect.Y} {rect.Width}x{rect.Height}";
            }
            XFree(rectangles);
            // Joining with ';' makes any shape of more than one rectangle, or an empty one, differ
            // from the expected single rectangle.
            shape = string.Join(";", parts);
        }
        Assert.Equal(expected, shape);
    }

    [DllImport("libXext.so.6")]
    private static extern IntPtr XShapeGetRectangles(IntPtr display, IntPtr window, int kind, out int count, out int ordering);

    [DllImport("libX11.so.6")]
    private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

    [DllImport("libX11.so.6")]
    private static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, IntPtr[] data, int count);

    [DllImport("libX11.so.6")]
    private static extern int XFree(IntPtr data);
}

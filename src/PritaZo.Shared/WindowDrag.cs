/*
 * Switches the process to software rendering and lets a borderless window be dragged by one
 * element. Dragging works in screen pixels through Win32: mouse down stores the cursor's offset
 * from the window's top-left, each move places the window at cursor minus offset, and release or
 * lost capture ends the drag.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace PritaZo.Shared;

public static class SmoothWindow
{
    public static void UseCpuRendering() => RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
}

public sealed class WindowDrag
{
    private readonly Window _window;
    private readonly UIElement _handle;
    private int _offsetX;
    private int _offsetY;
    private bool _dragging;

    public WindowDrag(Window window, UIElement handle)
    {
        _window = window;
        _handle = handle;
        handle.MouseLeftButtonDown += OnDown;
        handle.MouseMove += OnMove;
        handle.MouseLeftButtonUp += (_, _) => Stop();
        handle.LostMouseCapture += (_, _) => Stop();
    }

    private IntPtr Handle => new WindowInteropHelper(_window).Handle;

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || !GetCursorPos(out var cursor) || !GetWindowRect(Handle, out var rect))
        {
            return;
        }
        // Example: cursor (500, 300) over a window at (420, 280) gives offset (80, 20); moving the
        // cursor to (600, 400) puts the window at (520, 380).
        _offsetX = cursor.X - rect.Left;
        _offsetY = cursor.Y - rect.Top;
        // A drag starts only if capture succeeds; capture keeps move events arriving when the
        // cursor leaves the handle.
        _dragging = _handle.CaptureMouse();
        e.Handled = true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            Stop();
            return;
        }
        if (GetCursorPos(out var cursor))
        {
            // NoSize makes the zero width and height irrelevant; z-order and activation also stay
            // unchanged.
            SetWindowPos(Handle, IntPtr.Zero, cursor.X - _offsetX, cursor.Y - _offsetY, 0, 0, NoSize | NoZOrder | NoActivate);
        }
    }

    private void Stop()
    {
        if (!_dragging)
        {
            return;
        }
        // Cleared before releasing, so a LostMouseCapture raised by the release re-enters Stop and
        // returns at once.
        _dragging = false;
        if (_handle.IsMouseCaptured)
        {
            _handle.ReleaseMouseCapture();
        }
    }

    private const uint NoSize = 0x0001;
    private const uint NoZOrder = 0x0004;
    private const uint NoActivate = 0x0010;
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    private struct Point { public int X, Y; }
    private struct Rect { public int Left, Top, Right, Bottom; }
}

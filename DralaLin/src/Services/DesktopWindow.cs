/*
 * DesktopWindow passes a MonoGame window's native handle to SDL2 functions held by one lazily
 * built SdlWindowApi. That object loads the SDL2 library and binds each export it needs to a typed
 * delegate. Calls whose native result is an int go through Check, which turns a negative result
 * into an InvalidOperationException carrying SDL's own error text. The calls that return nothing
 * or a flag word are used without any check.
 */
using Microsoft.Xna.Framework;
using System.Runtime.InteropServices;

namespace DralaLin.Services;

/// <summary>
/// Small operations MonoGame's generic window services do not expose: desktop
/// fullscreen and returning a grabbed mouse to the player.
/// </summary>
internal static class DesktopWindow
{
    public const int FullscreenOverscan = 1;
    /// <summary>
    /// Lazy means the library is loaded and every export is bound once, on the first call to any
    /// method here. With Lazy's default mode, a failure during that load is cached and thrown again
    /// on every later call.
    /// </summary>
    private static readonly Lazy<SdlWindowApi> Native = new(() => new SdlWindowApi());

    public static Rectangle DisplayBounds(GameWindow window)
    {
        var api = Native.Value;
        var display = api.DisplayFor(window.Handle);
        // A negative display index signals failure, so it is checked before it is used to read
        // bounds.
        api.Check(display, "locate the window's monitor");
        api.Check(api.ReadBounds(display, out var area), "read monitor dimensions");
        // Even when SDL reports success, a zero or negative width or height is rejected instead of
        // being returned as a degenerate rectangle.
        if (area.Width < 1 || area.Height < 1)
        {
            throw new InvalidOperationException("The monitor reported an empty display area.");
        }

        return new Rectangle(area.Left, area.Top, area.Width, area.Height);
    }

    /// <summary>
    /// Only the one bit masked here is tested; every other bit of the native flag word is ignored.
    /// </summary>
    public static bool NativeFullscreen(GameWindow window) =>
        (Native.Value.Flags(window.Handle) & 0x0000_0001) != 0;

    /// <summary>
    /// Enters or leaves desktop fullscreen, where the window covers its
    /// monitor without changing the display mode.
    /// </summary>
    public static void SetMacFullscreen(GameWindow window, bool enabled)
    {
        var api = Native.Value;
        api.Check(
            api.Fullscreen(window.Handle, enabled ? 0x0000_1001u : 0u),
            "change the display mode");
    }

    public static void Resize(GameWindow window, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Window dimensions must be positive.");
        }

        var api = Native.Value;
        // Restore runs before Size. Both are void natively, so neither reports a failure here.
        api.Restore(window.Handle);
        api.Size(window.Handle, width, height);
    }

    public static void RestoreCursor(GameWindow window)
    {
        var api = Native.Value;
        // The results of these three calls are not checked, so restoring the cursor never throws
        // on a native failure.
        api.RelativeMouse(0);
        api.Grab(window.Handle, 0);
        api.Cursor(1);
    }
}

internal sealed class SdlWindowApi
{
    /// <summary>
    /// Field initializers run before the constructor body, so the library handle exists before any
    /// Bind call uses it.
    /// </summary>
    private readonly IntPtr library = LoadLibrary();
    public readonly WindowIndex DisplayFor;
    public readonly DisplayArea ReadBounds;
    public readonly WindowFlags Flags;
    public readonly WindowMode Fullscreen;
    public readonly WindowSize Size;
    public readonly WindowAction Restore;
    public readonly WindowToggle Grab;
    public readonly Toggle RelativeMouse;
    public readonly Toggle Cursor;
    private readonly ErrorMessage error;

    public SdlWindowApi()
    {
        DisplayFor = Bind<WindowIndex>("SDL_GetWindowDisplayIndex");
        ReadBounds = Bind<DisplayArea>("SDL_GetDisplayBounds");
        Flags = Bind<WindowFlags>("SDL_GetWindowFlags");
        Fullscreen = Bind<WindowMode>("SDL_SetWindowFullscreen");
        Size = Bind<WindowSize>("SDL_SetWindowSize");
        Restore = Bind<WindowAction>("SDL_RestoreWindow");
        Grab = Bind<WindowToggle>("SDL_SetWindowGrab");
        RelativeMouse = Bind<Toggle>("SDL_SetRelativeMouseMode");
        Cursor = Bind<Toggle>("SDL_ShowCursor");
        error = Bind<ErrorMessage>("SDL_GetError");
    }

    /// <summary>
    /// Each delegate type's signature and Cdecl convention must match the native function exactly.
    /// A missing export name makes GetExport throw, which fails construction.
    /// </summary>
    private T Bind<T>(string export) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, export));

    /// <summary>
    /// Only negative results count as failure, so the same check fits both zero-on-success codes
    /// and non-negative results such as a display index.
    /// </summary>
    public void Check(int result, string action)
    {
        if (result < 0)
        {
            throw new InvalidOperationException(
                $"Unable to {action}: {Marshal.PtrToStringUTF8(error())}");
        }
    }

    internal static nint LoadLibrary()
    {
        var name = OperatingSystem.IsWindows()
            ? "SDL2.dll"
            : OperatingSystem.IsMacOS() ? "libSDL2-2.0.0.dylib" : "libSDL2-2.0.so.0";
        foreach (var folder in new[]
        {
            AppContext.BaseDirectory,
            Path.Join(AppContext.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native"),
        })
        {
            if (NativeLibrary.TryLoad(Path.Join(folder, name), out var handle))
            {
                return handle;
            }
        }

        // When neither folder holds the file, the runtime's default search for this assembly is
        // used, and it throws if the library is still not found.
        return NativeLibrary.Load(name, typeof(SdlWindowApi).Assembly, null);
    }

    /// <summary>
    /// Sequential layout keeps the four ints in declared order, so the out parameter of DisplayArea
    /// fills them correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Area
    {
        public int Left;
        public int Top;
        public int Width;
        public int Height;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ErrorMessage();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int Toggle(int enabled);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void WindowAction(nint window);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint WindowFlags(nint window);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WindowIndex(nint window);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int DisplayArea(int display, out Area area);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WindowMode(nint window, uint mode);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void WindowSize(nint window, int width, int height);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void WindowToggle(nint window, int enabled);
}

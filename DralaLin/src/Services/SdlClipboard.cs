/*
 * Reads clipboard text through SDL's native functions, resolving the exports once and caching them
 * as delegates.
 */
using System.Runtime.InteropServices;
namespace DralaLin.Services;

/// <summary>Intentional paste read from SDL's synchronous UTF-8 text owner.</summary>
internal static class SdlClipboard
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr TextGetter();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Release(IntPtr memory);
    private static TextGetter? read;
    private static Release? release;

    public static string? Read()
    {
        // Any failure, including a missing library or export, yields null, the same as an empty
        // clipboard.
        try
        {
            // If a lookup throws, at least one delegate stays null, so the next call retries the
            // lookup.
            if (read is null || release is null)
            {
                var library = SdlWindowApi.LoadLibrary();
                read = Marshal.GetDelegateForFunctionPointer<TextGetter>(
                    NativeLibrary.GetExport(library, "SDL_GetClipboardText"));
                release = Marshal.GetDelegateForFunctionPointer<Release>(
                    NativeLibrary.GetExport(library, "SDL_free"));
            }
            IntPtr text = read();
            if (text == IntPtr.Zero) return null;
            // The SDL-owned buffer is freed in finally, even when the UTF-8 conversion throws.
            try { return Marshal.PtrToStringUTF8(text); }
            finally { release(text); }
        }
        catch (Exception) { return null; }
    }
}

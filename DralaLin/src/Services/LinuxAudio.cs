using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace DralaLin.Services;

/// <summary>
/// Lets a Linux build fall back to the system OpenAL library (<c>libopenal.so.1</c>) when the
/// framework asks for "openal".  Setting <c>AURA_OPENAL_FALLBACK=0</c> turns the fallback off.
/// </summary>
internal static class LinuxAudio
{
	/// <summary>Registers the fallback resolver; call once before any audio is touched.</summary>
	public static void AllowSystemLibrary()
	{
		// Only the exact value 0 disables it; any other value, or none, keeps the fallback.
		if (!OperatingSystem.IsLinux() || Environment.GetEnvironmentVariable("AURA_OPENAL_FALLBACK") == "0") return;
		// The event fires only after default probing fails; other assemblies and names get
		// IntPtr.Zero, so the normal failure stands.
		AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, library) =>
			assembly == typeof(Microsoft.Xna.Framework.Game).Assembly &&
			library == "openal" &&
			NativeLibrary.TryLoad("libopenal.so.1", out var handle)
				? handle : IntPtr.Zero;
	}
}

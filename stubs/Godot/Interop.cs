// Stand-in for the Godot engine: the bridge that the game's entry point calls. There is no native
// engine, so the callbacks and the DLL import resolver do nothing; the script assembly is kept.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.Bridge
{
    public static class ScriptManagerBridge
    {
        /// <summary>The game's assembly, as handed in by its entry point.</summary>
        internal static Assembly? ScriptAssembly { get; private set; }

        public static void LookupScriptsInAssembly(Assembly assembly) => ScriptAssembly = assembly;
    }

    public static class ManagedCallbacks
    {
        public static void Create(IntPtr outManagedCallbacks) { }
    }
}

namespace Godot.NativeInterop
{
    public enum godot_bool : byte
    {
        False = 0,
        True = 1
    }

    public static class NativeFuncs
    {
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
    }

    public class GodotDllImportResolver
    {
        public GodotDllImportResolver(IntPtr godotDllHandle) { }

        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => IntPtr.Zero;
    }
}

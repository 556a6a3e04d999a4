/*
 * Startup hook that the native Godot runtime calls to bring up the game's managed side. It routes
 * the core API's native imports through the engine library handle, receives the engine's function
 * table, hands back the managed callback table, and registers the scripts in this assembly. Any
 * exception is printed and reported as failure rather than crossing back into native code.
 */
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using _ARR = System.Array;
using _OBJ = System.Object;

#pragma warning disable CS1591

namespace GodotPlugins.Game
{
    static class Main
    {
        [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
        static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks, IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                // The resolver is bound to this handle, so every native import of the core API
                // resolves against the already loaded engine library.
                DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

                var coreApiAssembly = typeof(global::Godot.GodotObject).Assembly;

                NativeLibrary.SetDllImportResolver(coreApiAssembly, dllImportResolver);

                // Native functions must be initialized before the callbacks are created or scripts
                // are looked up, since both go through the engine.
                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                ManagedCallbacks.Create(outManagedCallbacks);

                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

                return godot_bool.True;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // A false return reports failed initialization to the native caller.
                return godot_bool.False;
            }
        }
    }
}

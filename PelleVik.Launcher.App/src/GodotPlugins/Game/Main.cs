/*
 * Startup entry point the engine calls by its export name: it routes native lookups to the
 * engine's library handle, exchanges callback tables, registers this assembly's scripts, and
 * reports success or failure.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game
{
    static class Main
    {
        [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
        static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks,
                                                    IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                DllImportResolver resolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
                // Set before the callback setup below so that DllImport calls in the Godot
                // assembly resolve through the handle the engine passed in.
                NativeLibrary.SetDllImportResolver(typeof(GodotObject).Assembly, resolver);
                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);
                ManagedCallbacks.Create(outManagedCallbacks);
                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);
                return godot_bool.True;
            }
            catch (Exception e)
            {
                // Exceptions must not escape an UnmanagedCallersOnly method, so a failure is
                // logged and returned as False instead.
                Console.Error.WriteLine(e);
                return godot_bool.False;
            }
        }
    }
}

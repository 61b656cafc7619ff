/*
 * Check the assembly's module start and unload. One load fills both exit lists and the lock
 * handle, and the unload handler clears them once. A load whose native library cannot be found
 * reports the stage where it failed.
 */
using System;
using System.Reflection;
using System.Runtime.Loader;
using CrtImplementationDetails;
using CUETools.Codecs.TTA;
using Xunit;

public class ModuleTests
{
    [Fact]
    public unsafe void StartsAndUnloadsOnce()
    {
        // Touching a type of the assembly runs its module initializer.
        new EncoderSettings();
        Assert.True(Module1.IsLoaded());
        Assert.Equal(1, Module1.UnloadRegistered);
        Assert.True(Module1.__onexitbegin_m != null && Module1.__onexitbegin_app_domain != null && Module1.ManagedHandleCookie != null);
        // A lock depth of 2 matches the two exit lists, since running each list releases the lock
        // once.
        Assert.Equal((32uL, 32uL, 2), (Module1.__exit_list_size, Module1.__exit_list_size_app_domain, Module1.NativeLockDepth));

        // What the process-exit handler does; a second run is a no-op.
        Module1.OnUnloadEvent(null, EventArgs.Empty);
        Module1.OnUnloadEvent(null, EventArgs.Empty);
        Assert.True(Module1.__onexitbegin_m == null && Module1.__onexitbegin_app_domain == null && Module1.ManagedHandleCookie == null);
        Assert.Equal((0, 0, false), (Module1.LoadCount, Module1.NativeLockDepth, Module1.PerProcessInitialized));
    }

    class WithoutKernel32 : AssemblyLoadContext
    {
        protected override IntPtr LoadUnmanagedDll(string name) =>
            name == "KERNEL32.dll" ? throw new DllNotFoundException(name) : IntPtr.Zero;
    }

    [Fact]
    public void ALoadThatFailsNamesTheStage()
    {
        // A second load context loads a separate copy of the assembly, so its initializer runs
        // again.
        Assembly copy = new WithoutKernel32().LoadFromAssemblyPath(typeof(EncoderSettings).Assembly.Location);
        Exception error = Assert.ThrowsAny<Exception>(() => Activator.CreateInstance(copy.GetType(typeof(EncoderSettings).FullName)));
        // Matched by full name because the copy's exception type is a different type from the
        // test's own.
        while (error.GetType().FullName != typeof(ModuleLoadException).FullName)
        {
            error = error.InnerException;
        }

        Assert.Equal("The C++ module failed to load while attempting to initialize the default appdomain.\n", error.Message);
        Assert.IsType<DllNotFoundException>(error.InnerException);
    }
}

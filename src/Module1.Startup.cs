using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

/// <summary>
/// The members that Module1's start, unload and exit lists use, and the start itself.
/// </summary>
internal partial class Module1
{
    /// <summary>The module's live instances; the unload that brings it to 0 shuts down.</summary>
    internal static int LoadCount;

    /// <summary>Loading has finished.</summary>
    internal static bool ModuleLoaded;

    /// <summary>The per-process part is started.</summary>
    internal static bool PerProcessInitialized;

    /// <summary>The native runtime is started.</summary>
    internal static bool NativeInitialized;

    /// <summary>This module started the native runtime, so its shutdown calls _cexit.</summary>
    internal static bool NativeStartedByModule;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    /// <summary>No DllMain runs here, so the reason is neither attach (1) nor detach (0).</summary>
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    /// <summary>The per-process exit list: begin and end, both stored encoded, and capacity.</summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_m;

    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_m;

    [FixedAddressValueType]
    internal static ulong __exit_list_size;

    /// <summary>The start, as a C++/CLI module constructor does it.</summary>
    [ModuleInitializer]
    internal unsafe static void StartModule()
    {
        ClearUnloadRegistered();
        ClearUnloadGuard();
        ClearStartupFlag();
        ClearInitProgress();
        ClearExitBeginProgress();
        ClearInitEndProgress();
        ClearExitEndProgress();
        LanguageSupport languageSupport;
        AllocateHandleCell(&languageSupport);
        try
        {
            LoadNativeModule(&languageSupport);
        }
        finally
        {
            FreeHandleCell(&languageSupport);
        }
    }

    /// <summary>The module has a per-process part to start: its exit list.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcess()
    {
        return true;
    }

    /// <summary>
    /// The module has no native runtime of its own: its native code lives in separate libraries
    /// that need none.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNative()
    {
        return false;
    }

    internal static void InitializePerProcess()
    {
        _initatexit_m();
        PerProcessInitialized = true;
    }

    internal unsafe static void InitializeModule(LanguageSupport* t)
    {
        InitProgress = Progress.Started;
        if (NeedsInitialization())
        {
            InitializeDefaultAppDomain(t);
        }

        InitProgress = Progress.Finished;
        ExitBeginProgress = Progress.Started;
        _initatexit_app_domain();
        ExitBeginProgress = Progress.Finished;
        ExitEndProgress = Progress.Started;
        RegisterUnloadEvents(t);
        UnloadRegistered = 1;
        ExitEndProgress = Progress.Finished;
        InitEndProgress = Progress.Finished;
        ModuleLoaded = true;
    }

    internal unsafe static void UninitializePerProcess()
    {
        ShutdownNativeRuntime(null);
    }

    internal unsafe static void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size);
    }

    internal unsafe static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    /// <summary>
    /// Calls each function in an exit list, last first, then frees the list, clears its fields and
    /// releases the native lock that its allocation took.
    /// </summary>
    internal unsafe static void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end, ref ulong size)
    {
        if (begin == null)
        {
            return;
        }

        delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
        for (delegate*<void>* entry = (delegate*<void>*)DecodePointer(end); entry > first;)
        {
            ((delegate*<void>)DecodePointer(*--entry))();
        }

        Marshal.FreeHGlobal((IntPtr)first);
        begin = null;
        end = null;
        size = 0;
        ReleaseNativeLock();
    }

    /// <summary>Stores the native lock's object, allocating its handle when there is none.</summary>
    internal unsafe static void SetLockObject(object value)
    {
        if (ManagedHandleCookie == null)
        {
            ManagedHandleCookie = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
        }
        else
        {
            GCHandle handle = GCHandle.FromIntPtr((IntPtr)ManagedHandleCookie);
            handle.Target = value;
        }
    }

    /// <summary>The native lock's object, or null when there is no handle.</summary>
    internal static object GetLockObject()
    {
        ValueType handle = GetManagedHandleValue();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    /// <summary>Frees the native lock's handle and clears the cookie.</summary>
    internal unsafe static void FreeLockObject()
    {
        ValueType handle = GetManagedHandleValue();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
        }

        ManagedHandleCookie = null;
    }

    /// <summary>Calls destructor on count elements of size bytes, last first.</summary>
    internal unsafe static void __ehvec_dtor(void* ptr, ulong size, ulong count, delegate*<void*, void> destructor)
    {
        for (byte* element = (byte*)ptr + size * count; element > ptr;)
        {
            element -= size;
            destructor(element);
        }
    }
}

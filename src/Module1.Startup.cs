using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using c;

/// <summary>
/// The members that Module1's start, unload and exit lists use, and the start itself.
/// </summary>
internal partial class Module1
{
    /// <summary>The module's live instances; the unload that brings it to 0 shuts down.</summary>
    internal static int ho;

    /// <summary>Loading has finished.</summary>
    internal static bool hl;

    /// <summary>The per-process part is started.</summary>
    internal static bool hn;

    /// <summary>The native runtime is started.</summary>
    internal static bool ht;

    /// <summary>This module started the native runtime, so its shutdown calls _cexit.</summary>
    internal static bool hq;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    /// <summary>No DllMain runs here, so the reason is neither attach (1) nor detach (0).</summary>
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    /// <summary>The per-process exit list: begin and end, both stored encoded, and capacity.</summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* jx;

    [FixedAddressValueType]
    internal unsafe static delegate*<void>* kb;

    [FixedAddressValueType]
    internal static ulong jy;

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
    internal static bool mq()
    {
        return true;
    }

    /// <summary>
    /// The module has no native runtime of its own: its native code lives in separate libraries
    /// that need none.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool mr()
    {
        return false;
    }

    internal static void mu()
    {
        _initatexit_m();
        hn = true;
    }

    internal unsafe static void ni(LanguageSupport* t)
    {
        InitProgress = Progress.Started;
        if (ShouldUninitialize())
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
        hl = true;
    }

    internal unsafe static void nl()
    {
        ShutdownNativeRuntime(null);
    }

    internal unsafe static void _exit_callback()
    {
        RunExitList(ref jx, ref kb, ref jy);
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
    internal unsafe static void ny(object value)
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
    internal static object nz()
    {
        ValueType handle = GetManagedHandleValue();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    /// <summary>Frees the native lock's handle and clears the cookie.</summary>
    internal unsafe static void oa()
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

/*
 * Binds managed code to the native ttalib library and to Windows and C runtime exports through
 * P/Invoke, and holds the managed side of a C++ module's load and unload lifecycle. A TTA reader
 * or writer is allocated with @new, built in place by its construct call, and torn down by
 * DisposeReader or DisposeWriter, which destruct it and can free it with the matching size.
 * Loading counts references in LoadCount and writes a failure message into a GC handle cell before
 * each step, so a thrown error reports the last message set. Unloading decrements that count, runs
 * the app exit callback, and uninitializes per-process state only at zero. A lazily created lock
 * object with a depth counter backs the at-exit list setup.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.SymbolStore;
using System.Reflection;
using System.Resources;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using CppImplementationDetails;
using CrtImplementationDetails;
using std;

internal partial class Module1
{
    /// <summary>
    /// OnUnloadEvent swaps this to 1 atomically, so its unload work runs at most once until
    /// ClearUnloadGuard resets it to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int UnloadGuard;

    /// <summary>
    /// Each Progress field is returned to NotStarted by its matching Clear method.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress ExitBeginProgress;

    [FixedAddressValueType]
    internal static Progress ExitEndProgress;

    /// <summary>
    /// OnUnloadEvent does nothing while this is 0. ClearUnloadRegistered sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int UnloadRegistered;

    [FixedAddressValueType]
    internal static bool StartupComplete;

    [FixedAddressValueType]
    internal static Progress InitProgress;

    [FixedAddressValueType]
    internal static Progress InitEndProgress;

    /// <summary>
    /// Set by _initatexit_app_domain to the same encoded pointer as __onexitbegin_app_domain, so
    /// the list starts with its begin and end equal.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// A null cookie makes GetManagedHandleValue return null. StoreManagedHandle clears the cookie
    /// before storing a new lock object.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* ManagedHandleCookie;

    /// <summary>
    /// Counts unmatched IncrementNativeLock calls. It is reset to 0 whenever a new lock object is
    /// created.
    /// </summary>
    [FixedAddressValueType]
    internal static int NativeLockDepth;

    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Reverses EncodePointer, so a pointer stored encoded must pass through this before it is
    /// dereferenced.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* DecodePointer(void* _Ptr);

    /// <summary>
    /// The at-exit list pointers are stored in this encoded form, not as raw addresses.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* EncodePointer(void* _Ptr);

    [DllImport("ttalib")]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern TTALib.TTAWriter* TTAWriterConstruct(TTALib.TTAWriter* writer, void* handle, int offset, ushort format, ushort channels, ushort bitsPerSample, uint sampleRate, uint sampleCount);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ttalib")]
    internal unsafe static extern void TTAWriterDestruct(TTALib.TTAWriter* writer);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ttalib")]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static extern bool TTAWriterProcess(TTALib.TTAWriter* writer, int* samples, int count);

    [DllImport("ttalib")]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern TTALib.TTAReader* TTAReaderConstruct(TTALib.TTAReader* reader, void* handle);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ttalib")]
    internal unsafe static extern void TTAReaderDestruct(TTALib.TTAReader* reader);

    /// <summary>
    /// Sets *block to the decoded samples and returns the frame count. As AudioDecoder uses it, the
    /// block holds count*channels ints and a result of zero or less is an error.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ttalib")]
    internal unsafe static extern int TTAReaderGetBlock(TTALib.TTAReader* reader, int** block);

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxDetectRethrow(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __ExceptionPtrDestroy(void* p0);

    [DllImport("ttalib")]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete(void* ptr, ulong size);

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void __ExceptionPtrCopy(void* p0, void* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ttalib")]
    internal unsafe static extern void* @new(ulong size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("msvcrt.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void DeleteArray(void* p0, ulong p1);

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_destroy(__std_exception_data* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll")]
    internal unsafe static extern void* _getFiberPtrId();

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void Sleep(uint p0);

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [DllImport("msvcrt.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void** __current_exception_context();

    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void** __current_exception();

    /// <summary>
    /// Placement form: nothing is allocated, and the given address is returned unchanged for
    /// construction in place.
    /// </summary>
    internal static unsafe void* PlacementAllocate(ulong size, void* _Where, __clr_placement_new_t placement)
    {
        return _Where;
    }

    internal static unsafe void DestroyExceptionPtr(exception_ptr* t)
    {
        __ExceptionPtrDestroy((void*)t);
    }

    /// <summary>
    /// Copies the first 8 bytes of _Right into t and returns t for chaining.
    /// </summary>
    internal static unsafe _Iterator_base12* CopyIteratorBase(_Iterator_base12* t, _Iterator_base12* _Right)
    {
        *(long*)t = *(long*)_Right;
        return t;
    }

    /// <summary>
    /// AudioDecoder.Close passes flag 1, so a reader closed there is both destructed and freed.
    /// </summary>
    internal unsafe static void* DisposeReader(TTALib.TTAReader* t, uint flags)
    {
        TTAReaderDestruct(t);
        // Bit 0 of flags chooses whether the memory is freed after destruction; without it the
        // object is only destructed. The returned pointer is dangling when the bit was set.
        if ((flags & 1) != 0)
        {
            delete(t, 107uL);
        }
        return t;
    }

    /// <summary>
    /// Mirrors DisposeReader for writers, freeing with the writer's own size when bit 0 of flags is
    /// set.
    /// </summary>
    internal unsafe static void* DisposeWriter(TTALib.TTAWriter* t, uint flags)
    {
        TTAWriterDestruct(t);
        if ((flags & 1) != 0)
        {
            delete(t, 118uL);
        }
        return t;
    }

    /// <summary>
    /// Always throws. Both the original load failure and the failure raised while cleaning it up
    /// are kept in the exception.
    /// </summary>
    internal static void ThrowNestedHandlerFailure(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowLoadFailure(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowLoadFailure(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Returns false for reason values 0 and 1 and true for any other value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        uint reason = __scrt_native_dllmain_reason;
        if (reason == 0 || reason == 1)
        {
            return false;
        }

        return true;
    }

    [SecuritySafeCritical]
    internal unsafe static int ReturnZeroCallback(void* cookie)
    {
        return 0;
    }

    /// <summary>
    /// True when per-process setup is present but not done, or when native setup is present, not
    /// initialized and has not started.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        return (HasPerProcess() && !PerProcessInitialized)
            || (HasNative() && !NativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_not_started);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLoaded()
    {
        return ModuleLoaded;
    }

    internal static void ClearUnloadRegistered()
    {
        UnloadRegistered = 0;
    }

    internal static void ClearUnloadGuard()
    {
        UnloadGuard = 0;
    }

    internal static void ClearStartupFlag()
    {
        StartupComplete = false;
    }

    internal static void ClearInitProgress()
    {
        InitProgress = Progress.NotStarted;
    }

    internal static void ClearExitBeginProgress()
    {
        ExitBeginProgress = Progress.NotStarted;
    }

    internal static void ClearInitEndProgress()
    {
        InitEndProgress = Progress.NotStarted;
    }

    internal static void ClearExitEndProgress()
    {
        ExitEndProgress = Progress.NotStarted;
    }

    /// <summary>
    /// Overwrites the failure message in the handle cell before initializing, so a failure in this
    /// step is reported with this text.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* t)
    {
        SetHandleTarget((LongBlock8*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializePerProcess();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void RegisterUnloadEvents(LanguageSupport* t)
    {
        SetHandleTarget((LongBlock8*)t, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUninitializer(OnUnloadEvent);
    }

    [SecurityCritical]
    internal static void RunAppExit()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Always returns 0. The per-process and native flags are cleared whether or not _cexit ran.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int ShutdownNativeRuntime(void* cookie)
    {
        _exit_callback();
        PerProcessInitialized = false;
        // _cexit runs only when NativeStartedByModule is set; clearing it and resetting the startup
        // state means a second shutdown skips it.
        if (NativeStartedByModule)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_not_started;
            NativeStartedByModule = false;
        }

        NativeInitialized = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void OnUnloadEvent(object sender, EventArgs e)
    {
        // Both checks must pass: unload must be registered and the guard must still be 0. A second
        // event after the guard is set does nothing.
        if (UnloadRegistered != 0 && Interlocked.Exchange(ref UnloadGuard, 1) == 0)
        {
            // Only the caller that brings LoadCount to zero calls UninitializePerProcess, and only
            // after RunAppExit has run.
            bool lastReference = Interlocked.Decrement(ref LoadCount) == 0;
            RunAppExit();
            if (lastReference)
            {
                UninitializePerProcess();
            }
        }
    }

    /// <summary>
    /// The same decrement and exit sequence as OnUnloadEvent, for a load that failed after
    /// LoadCount was incremented. A second exception raised here is wrapped together with the
    /// first.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void HandleUnloadFailure(LanguageSupport* t, Exception innerException)
    {
        try
        {
            bool lastReference = Interlocked.Decrement(ref LoadCount) == 0;
            RunAppExit();
            if (lastReference)
            {
                UninitializePerProcess();
            }
        }
        catch (Exception nestedException)
        {
            ThrowNestedHandlerFailure(innerException, nestedException);
        }
    }

    /// <summary>
    /// The handle cell must be allocated before SetHandleTarget or GetFailureMessage reads it.
    /// FreeHandleCell releases it and zeroes the cell.
    /// </summary>
    [SecurityCritical]
    internal unsafe static LanguageSupport* AllocateHandleCell(LanguageSupport* t)
    {
        AllocGcHandle((LongBlock8*)t);
        return t;
    }

    [SecurityCritical]
    internal unsafe static void FreeHandleCell(LanguageSupport* t)
    {
        FreeGcHandle((LongBlock8*)t);
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal unsafe static void LoadNativeModule(LanguageSupport* t)
    {
        // Records whether the increment happened, so a failure only undoes a LoadCount increment
        // that actually took place.
        bool incremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleTarget((LongBlock8*)t, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // Running the increment in a finally block of a constrained region keeps it and
                // the incremented flag from being split by an asynchronous abort.
                Interlocked.Increment(ref LoadCount);
                incremented = true;
            }

            InitializeModule(t);
        }
        catch (Exception nestedException)
        {
            // If the load failed before the increment, LoadCount is untouched and only the
            // load-failure exception is thrown.
            if (incremented)
            {
                HandleUnloadFailure(t, nestedException);
            }

            // The message is whatever the last step wrote into the cell, so it names the stage
            // that was running when the exception occurred.
            ThrowLoadFailure(GetFailureMessage((LongBlock8*)t), nestedException);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static string GetFailureMessage(LongBlock8* t)
    {
        // The cell's 8 bytes are read as a GCHandle, so the cell must hold a live handle from
        // AllocGcHandle.
        IntPtr intPtr = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)intPtr;
        return (string)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static LongBlock8* SetHandleTarget(LongBlock8* t, string message)
    {
        IntPtr intPtr = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)intPtr;
        // Replaces the handle's target. The cell itself still points at the same handle.
        handle.Target = message;
        return t;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeGcHandle(LongBlock8* t)
    {
        IntPtr intPtr = new IntPtr(*(long*)t);
        GCHandle handle = (GCHandle)intPtr;
        // After Free the cell is set to 0, so it no longer holds the released handle value.
        handle.Free();
        *(long*)t = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static LongBlock8* AllocGcHandle(LongBlock8* t)
    {
        // Allocates a normal handle with no target. SetHandleTarget fills it with a message later.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = intPtr.ToInt64();
        return t;
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
    {
        // Widens the int count and forwards it to the overload that takes a ulong count.
        __ehvec_dtor(ptr, size, (ulong)count, destructor);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType GetManagedHandleValue()
    {
        if (ManagedHandleCookie != null)
        {
            IntPtr intptr = new IntPtr(ManagedHandleCookie);
            // Rebuilds the GCHandle from the cookie and returns it boxed.
            return (ValueType)GCHandle.FromIntPtr(intptr);
        }

        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void StoreManagedHandle(object value)
    {
        // The cookie is cleared before SetLockObject runs, so GetManagedHandleValue returns null in the
        // meantime.
        ManagedHandleCookie = null;
        // The cookie stays null until this call finishes, so GetManagedHandleValue returns null
        // during the store.
        SetLockObject(value);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HasManagedHandle()
    {
        return GetLockObject() != null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void IncrementNativeLock()
    {
        // The first increment, or one after the lock object was freed, creates a new object and
        // restarts the depth. For example, two increments give depth 2 and two decrements bring it
        // to 0, which frees the object.
        if (!HasManagedHandle())
        {
            StoreManagedHandle(new object());
            NativeLockDepth = 0;
        }

        NativeLockDepth++;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void DecrementNativeLock()
    {
        // Each increment must be matched by one decrement; FreeLockObject is called only when the depth
        // returns to exactly zero.
        NativeLockDepth--;
        if (NativeLockDepth == 0)
        {
            FreeLockObject();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterHandleMonitor()
    {
        // Locks the current lock object. TryEnterHandleLock and TryExitHandleLock check that it
        // exists before calling this or ExitHandleMonitor.
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void ExitHandleMonitor()
    {
        Monitor.Exit(GetLockObject());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterHandleLock()
    {
        bool result = false;
        if (HasManagedHandle())
        {
            EnterHandleMonitor();
            result = true;
        }

        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitHandleLock()
    {
        bool result = false;
        if (HasManagedHandle())
        {
            ExitHandleMonitor();
            result = true;
        }

        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IncrementLockAndCheck()
    {
        // Always raises the depth, even when the check returns false, so each call still needs a
        // matching ReleaseNativeLock.
        IncrementNativeLock();
        return HasManagedHandle();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseNativeLock()
    {
        DecrementNativeLock();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (IncrementLockAndCheck())
        {
            // Marshal.AllocHGlobal throws on failure. On a 64-bit process, 32 slots of 8 bytes
            // fill the 256 bytes.
            System.IntPtr intptr = Marshal.AllocHGlobal(256);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(intptr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32uL;
            // This variant reports 1 only when a lock object exists, while _initatexit_app_domain
            // returns 1 either way.
            result = 1;
        }

        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        if (IncrementLockAndCheck())
        {
            System.IntPtr intptr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intptr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }

        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // Resolves tokens against the module that contains ThisModule.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        System.ModuleHandle moduleHandle = GetThisModuleHandle();
        // The pointer's value is treated as a metadata token and cut to 32 bits before being
        // resolved in this module. The result is the method's native entry point.
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
        System.IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}

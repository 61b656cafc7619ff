using System;
using System.Runtime.InteropServices;

// The types that Module1 uses for its start and unload: the runtime's implementation details, in
// the namespaces that Module1's code names.
namespace CppImplementationDetails
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LongBlock8
    {
    }
}

namespace CrtImplementationDetails
{
    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message)
            : base(message)
        {
        }

        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        /// <summary>The exception raised while handling the one that stopped the load.</summary>
        public Exception NestedException { get; }
    }

    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        /// <summary>Has the handler called when the process exits.</summary>
        internal void AddHandler(EventHandler handler)
        {
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
    }

    /// <summary>The load's state; it begins with its 8-byte handle cell.</summary>
    internal struct LanguageSupport
    {
        internal CppImplementationDetails.LongBlock8 HandleCell;
    }

    internal enum Progress
    {
        NotStarted,
        Started,
        Finished,
    }

    internal class ThisModule
    {
    }
}

namespace std
{
    internal struct exception_ptr
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct _Iterator_base12
    {
    }
}

internal struct __std_exception_data
{
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct __clr_placement_new_t
{
}

internal enum __scrt_native_startup_state
{
    __scrt_native_startup_not_started,
}

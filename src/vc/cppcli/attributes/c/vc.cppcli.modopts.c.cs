/*
 * Declares an assembly-level attribute whose constructor discards its name, and two empty marker
 * classes without members.
 */
using System;
using System.Runtime.CompilerServices;

namespace vc.cppcli.attributes.c
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=true)]
    internal class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {

        }
    }
}

namespace vc.cppcli.modopts.c
{
    internal class IsChar16_t
    {

    }

    internal class IsChar32_t
    {

    }
}

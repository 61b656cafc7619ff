using System;
using System.Runtime.CompilerServices;

namespace vc.cppcli.attributes.g
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=true)]
    internal class CppInlineNamespaceAttribute : Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {

        }
    }
}

namespace vc.cppcli.modopts.g
{
    internal class IsChar16_t
    {

    }

    internal class IsChar32_t
    {

    }
}

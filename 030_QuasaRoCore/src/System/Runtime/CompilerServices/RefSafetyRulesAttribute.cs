#if !SYSTEM_RUNTIME_COMPILERSERVICES_REFSAFETYRULESATTRIBUTE


using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public RefSafetyRulesAttribute(
            int version)
        {
            Version = version;
        }
    }
}

#endif

/*
 * Declares a module-level attribute, allowed once per module and not inherited, that stores an
 * integer Version.
 */
using System;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{
    public readonly int Version;

    public RefSafetyRulesAttribute(int o)
    {
        Version = o;
    }
}

/*
 * Declares an empty marker attribute with two public bool fields that can be set as named
 * arguments. The client file applies it to the Generated class and to each nested client class. It
 * carries no logic of its own.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Galvolia.ApiRefitInternalGenerated
{
    /// <summary>
    /// The attribute is kept out of coverage reports and hidden from editor completion. It can mark
    /// types, members, interfaces and delegates, but not assemblies, modules, parameters or return
    /// values.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [AttributeUsage(
        AttributeTargets.Class
            | AttributeTargets.Struct
            | AttributeTargets.Enum
            | AttributeTargets.Constructor
            | AttributeTargets.Method
            | AttributeTargets.Property
            | AttributeTargets.Field
            | AttributeTargets.Event
            | AttributeTargets.Interface
            | AttributeTargets.Delegate
    )]
    internal sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}

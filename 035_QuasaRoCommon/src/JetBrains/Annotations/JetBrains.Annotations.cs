namespace JetBrains.Annotations
{
    using System;

#pragma warning disable 1591,612,3021
    // ReSharper disable UnusedMember.Local

    /// <summary>
    /// Assertion conditions.
    /// </summary>
    internal enum AssertionConditionType
    {
        /// <summary>
        /// Marked parameter should be evaluated to true.
        /// </summary>
        IS_TRUE = 0,
        /// <summary>
        /// Marked parameter should be evaluated to false.
        /// </summary>
        IS_FALSE = 1,
        /// <summary>
        /// Marked parameter should be evaluated to null value.
        /// </summary>
        IS_NULL = 2,
        /// <summary>
        /// Marked parameter should be evaluated to not null value.
        /// </summary>
        IS_NOT_NULL = 3
    }

    /// <summary>
    /// Specifies which types of collection access are allowed
    /// </summary>
    [Flags]
    internal enum CollectionAccessType
    {
        /// <summary>
        /// Method does not use or modify content of the collection.
        /// </summary>
        None = 0,
        /// <summary>
        /// Method only reads content of the collection.
        /// </summary>
        Read = 1,
        /// <summary>
        /// Method changes content of the collection without adding elements.
        /// </summary>
        ModifyExistingContent = 2,
        /// <summary>
        /// Method can add new elements to the collection.
        /// </summary>
        UpdatedContent = 4 | ModifyExistingContent
    }

    /// <summary>
    /// Specifies which kinds of usage are considered as implicit.
    /// </summary>
    [Flags]
    internal enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Default = 1 | 2 | 4 = 7, so it does not include InstantiatedNoFixedConstructorSignature.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Access = 1,
        /// <summary>
        /// Indicates implicit assignment to a member.
        /// </summary>
        Assign = 2,
        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>
        /// Indicates implicit instantiation of a type.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8
    }

    /// <summary>
    /// Specify what is considered to be used implicitly when marked with the MeansImplicitUse or
    /// UsedImplicitly attributes.
    /// </summary>
    [Flags]
    internal enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default refers to Itself, which is declared below it. Enum members may reference later
        /// members.
        /// </summary>
        Default = Itself,
        /// <summary>
        /// The entity itself is considered used.
        /// </summary>
        Itself = 1,
        /// <summary>
        /// Members of entity marked with attribute are considered used.
        /// </summary>
        Members = 2,
        /// <summary>
        /// Inherited entities are considered used.
        /// </summary>
        WithInheritors = 4,
        /// <summary>
        /// Entity marked with attribute and all its members considered used.
        /// </summary>
        WithMembers = Itself | Members
    }

    /// <summary>
    /// Languages that can be marked as embedded in string literals.
    /// </summary>
    internal enum InjectedLanguage
    {
        CSS,
        HTML,
        JAVASCRIPT,
        JSON,
        XML
    }

    // ReSharper restore UnusedMember.Local
#pragma warning restore 1591,612,3021
}

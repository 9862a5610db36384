/*
 * Lets a host ask a runtime core for its descriptive definition, for a language binding built on
 * demand, and for the C source it supplies. A binding lists members, and only function members
 * carry the name of the C function they call.
 */
using System;
using System.Collections.Generic;

namespace RuntimeCore;

public interface IRuntimeCore
{
    RuntimeCoreDefinition Definition { get; }

    /// <summary>
    /// Each value is a factory, so a binding is built only when the delegate is invoked, as in
    /// binding() or LanguageBindings[language]().
    /// </summary>
    IReadOnlyDictionary<string, Func<RuntimeLanguageBinding>> LanguageBindings { get; }

    string GetSourceTemplate(RuntimeCoreContext context);
}

public sealed class RuntimeCoreDefinition(
    string id,
    string name,
    string description,
    IReadOnlyList<string> requires,
    IReadOnlyList<string> functions,
    bool managed,
    bool usesRestApi,
    IReadOnlyList<string> suppliedLanguages)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Description { get; } = description;
    public IReadOnlyList<string> Requires { get; } = requires;
    public IReadOnlyList<string> Functions { get; } = functions;
    public bool Managed { get; } = managed;
    public bool UsesRestApi { get; } = usesRestApi;
    public IReadOnlyList<string> SuppliedLanguages { get; } = suppliedLanguages;
}

public sealed record RuntimeLanguageBinding(string Language, IReadOnlyList<string> Types, IReadOnlyList<RuntimeLanguageMember> Members);

/// <summary>
/// CFunction defaults to null, which suits constants; the host prints it only for Function members,
/// and the tests dereference it only for those.
/// </summary>
public sealed record RuntimeLanguageMember(
    RuntimeLanguageMemberKind Kind,
    string Name,
    IReadOnlyList<RuntimeLanguageParameter> Parameters,
    string ReturnType,
    string Description,
    string? CFunction = null);

public enum RuntimeLanguageMemberKind
{
    Function,
    Constant
}

public sealed record RuntimeLanguageParameter(string Name, string Type);

/// <summary>
/// The class has no members, so callers pass new() to GetSourceTemplate.
/// </summary>
public sealed class RuntimeCoreContext;

// A short stand-in for the compiler that loads runtime cores, which is no part of this project and is
// not rebuilt: it creates the statistic core, lists a language's binding, or writes the C it would build.
using System;
using System.IO;
using System.Linq;
using RuntimeCore;
using RuntimeCore.Statistic;

IRuntimeCore core = new StatisticRuntimeCore();
// Checked before the language lookup because "c" is also a language: two arguments print C source,
// while "c" alone lists the C binding.
if (args is ["c", var program])
{
    Console.Write(core.GetSourceTemplate(new()) + "\n" + File.ReadAllText(program));
    return 0;
}
if (args is not [var language] || !core.LanguageBindings.TryGetValue(language, out var binding))
{
    Console.Error.WriteLine($"usage: Host <{string.Join('|', core.Definition.SuppliedLanguages)}> | Host c <program.c>");
    return 1;
}
Console.WriteLine($"{core.Definition.Name} ({core.Definition.Id}): {core.Definition.Description}");
foreach (var member in binding().Members)
{
    var parameters = string.Join(", ", member.Parameters.Select(parameter => $"{parameter.Name}: {parameter.Type}"));
    // Only functions have parameters and a C function to show.
    Console.WriteLine(member.Kind == RuntimeLanguageMemberKind.Function
        ? $"{member.Kind} {member.Name}({parameters}): {member.ReturnType} -> {member.CFunction}"
        : $"{member.Kind} {member.Name}: {member.ReturnType}");
}
return 0;

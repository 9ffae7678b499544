/*
 * Parses command-line arguments into properties marked with ParameterAttribute on the given types,
 * sets them by reflection on a caller's parameters object, and prints usage text grouped by
 * CategoryAttribute. Properties marked as input or output toolchains take a formalism name, which
 * is looked up among the components registered in Components.Instance, or a Guid.
 * CommandLineHelper chooses toolchains by file extension and checks whether files can be read or
 * written. It also opens streams around an action and disposes them afterwards, asks before
 * overwriting, and throttles an OperationState's progress output to the console.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Modest.Modularity;

namespace Modest.CommandLine;

public sealed class ParameterAttribute : Attribute
{
    public ParameterAttribute(string name)
    {
        this.Name = name;
    }

    public string Name { get; }

    public string Shortcut { get; set; }

    public string Placeholder { get; set; }
}

public sealed class InputToolchainAttribute : Attribute
{
}

public sealed class OutputToolchainAttribute : Attribute
{
}

public sealed class CommandLineParser
{
    private readonly PropertyInfo[] properties;

    public CommandLineParser(Type[] parameterTypes)
    {
        // Only properties that carry ParameterAttribute are kept, in the order the types are
        // given. That order decides which property matches first when two share a name, and the
        // order in which usage lines appear.
        this.properties = parameterTypes.SelectMany(t => t.GetProperties()).Where(p => Option(p) != null).ToArray();
    }

    public void Parse(object parameters, string[] args)
    {
        var files = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            // The Name != null test keeps the nameless property, which collects the positional
            // file names, from matching an option.
            var property = this.properties.FirstOrDefault(p => Option(p).Name != null && (args[i] == "--" + Option(p).Name || args[i] == "-" + Option(p).Shortcut));
            // Collects the arguments after this one up to the next one starting with "-". For
            // "--constants a b -x" at i = 0, values is [a, b].
            var values = args.Skip(i + 1).TakeWhile(a => !a.StartsWith("-")).ToArray();
            if (!args[i].StartsWith("-"))
            {
                files.Add(args[i]);
            }
            else if (property == null || (values.Length == 0 && property.PropertyType != typeof(bool)))
            {
                throw new ParsingException((property == null ? "Unknown option " : "Missing value for ") + args[i] + ".");
            }
            else
            {
                var type = property.PropertyType;
                // Bool becomes true, string[] takes all collected values, and Guid goes through
                // Toolchain. Any other type is set to the first value as a string.
                property.SetValue(parameters, type == typeof(bool) ? true : type == typeof(string[]) ? values : type == typeof(Guid) ? Toolchain(property, values[0]) : values[0]);
                // Skips the values this option consumed, and the loop's i++ then moves past the
                // last one. For "-o out.txt a.jani" with a string option, values is [out.txt,
                // a.jani] but i only advances by 1, so a.jani is read next as a file.
                i += type == typeof(bool) ? 0 : type == typeof(string[]) ? values.Length : 1;
            }
        }
        // Exactly one registered property is expected to have a null Name. First throws
        // InvalidOperationException if there is none.
        this.properties.First(p => Option(p).Name == null).SetValue(parameters, files.ToArray());
    }

    public void PrintUsageInformation()
    {
        Console.WriteLine("Usage: " + CommandLineHelper.ExecutableName + " [options] <files>");
        // GroupBy keeps the order in which each category is first seen. Properties without
        // CategoryAttribute group under a null key.
        foreach (var category in this.properties.GroupBy(p => p.GetCustomAttribute<CategoryAttribute>()?.Category))
        {
            Console.Write(category.Key == "" ? "\n" : "\n" + category.Key + ":\n");
            foreach (var property in category)
            {
                var option = Option(property);
                var placeholder = option.Placeholder == null ? "" : " <" + option.Placeholder + ">";
                // The nameless file property prints as a single space followed by its placeholder,
                // for example " <files>".
                Console.WriteLine((option.Name == null ? " " : "  --" + option.Name + (option.Shortcut == null ? "" : ", -" + option.Shortcut)) + placeholder);
                Console.WriteLine("      " + property.GetCustomAttribute<DescriptionAttribute>()?.Description);
                if (Toolchains(property) != null)
                {
                    Console.WriteLine("      Formalisms: " + string.Join(", ", Toolchains(property).Select(c => c.Name)));
                }
            }
        }
    }

    private static ParameterAttribute Option(PropertyInfo property) => property.GetCustomAttribute<ParameterAttribute>();

    /// <summary>
    /// Input is checked before output. A property with neither marker gives null, which
    /// PrintUsageInformation uses to skip the formalism list.
    /// </summary>
    private static IEnumerable<Modest.Modularity.IComponent> Toolchains(PropertyInfo property) =>
        property.IsDefined(typeof(InputToolchainAttribute)) ? Components.Instance.GetAll<IInputToolchain>()
        : property.IsDefined(typeof(OutputToolchainAttribute)) ? Components.Instance.GetAll<IOutputToolchain>() : null;

    private static Guid Toolchain(PropertyInfo property, string value)
    {
        // Names match case-insensitively, so "jani" selects a toolchain named "JANI". If no name
        // matches, the value must parse as a Guid, and that Guid need not belong to a registered
        // toolchain.
        var toolchain = Toolchains(property).FirstOrDefault(c => string.Equals(c.Name, value, StringComparison.OrdinalIgnoreCase));
        return toolchain?.Id ?? (Guid.TryParse(value, out var id) ? id : throw new ParsingException("Unknown formalism " + value + "."));
    }

    public sealed class ParsingException : Exception
    {
        public ParsingException(string message)
            : base(message)
        {
        }
    }
}

public static class CommandLineHelper
{
    public static string ExecutableName => Assembly.GetEntryAssembly().GetName().Name;

    /// <summary>
    /// Actually opens the file, so missing files, bad paths and denied access all give false, since
    /// their exceptions derive from SystemException.
    /// </summary>
    public static bool CanReadFile(string fileName)
    {
        try
        {
            File.OpenRead(fileName).Dispose();
            return true;
        }
        catch (SystemException)
        {
            return false;
        }
    }

    public static bool CanWriteFile(string fileName)
    {
        var file = new FileInfo(fileName);
        // Only checks that the directory exists and that an existing file is not marked read-only.
        return file.Directory.Exists && !(file.Exists && file.IsReadOnly);
    }

    /// <summary>
    /// Path.GetExtension keeps the dot, and the extension test is case-sensitive: "a.jani" gives
    /// ".jani", which matches, while "A.JANI" does not. With no file names, All is true, so the
    /// first registered toolchain is chosen.
    /// </summary>
    public static IInputToolchain SelectInputToolchain(string[] fileNames) => Select(fileNames, Components.Instance.GetAll<IInputToolchain>(), t => t.FileExtensions, "input");

    public static IOutputToolchain SelectOutputToolchain(string[] fileNames) => Select(fileNames, Components.Instance.GetAll<IOutputToolchain>(), t => t.FileExtensions, "output");

    public static void UsingInputStreams(string[] fileNames, Action<Stream[]> action) => Using(fileNames.Select(File.OpenRead).ToArray(), action);

    /// <summary>
    /// Where prompt is set, asks before each existing file is overwritten, and writes nothing unless
    /// every answer is yes.
    /// </summary>
    public static void UsingOutputStreams(string[] fileNames, bool prompt, Action<Stream[]> action)
    {
        // All stops at the first "no", so later files are neither asked about nor written. Without
        // prompt, File.Create truncates any existing file.
        if (!prompt || fileNames.All(f => !File.Exists(f) || Confirm(f)))
        {
            Using(fileNames.Select(f => File.Create(f)).ToArray(), action);
        }
    }

    public static void BindToConsole(OperationState state)
    {
        // Reassigns state.Changed, replacing any handler already set.
        var watch = Stopwatch.StartNew();
        // Starting one interval in the past lets the first change print at once. After that,
        // output appears at most once per UpdateInterval milliseconds, except that completion
        // always prints.
        var shown = -(long)state.UpdateInterval;
        state.Changed = () =>
        {
            if (state.IsCompleted || watch.ElapsedMilliseconds - shown >= state.UpdateInterval)
            {
                shown = watch.ElapsedMilliseconds;
                // Progress uses a percent format, so 0.42 prints as "42%".
                Console.WriteLine(state.IsCompleted ? state.Status : state.Status + " " + state.Progress.ToString("0%"));
            }
        };
    }

    private static T Select<T>(string[] fileNames, IEnumerable<T> toolchains, Func<T, string[]> extensions, string side)
    {
        var toolchain = toolchains.FirstOrDefault(t => fileNames.All(f => extensions(t).Contains(Path.GetExtension(f))));
        if (toolchain == null)
        {
            // Side fills in both the message and the option name, for example "--input-formalism".
            // The caller receives null.
            Console.Error.WriteLine("No {0} formalism takes the files {1}; select one with --{0}-formalism.", side, string.Join(", ", fileNames));
        }
        return toolchain;
    }

    private static bool Confirm(string fileName)
    {
        Console.Write("Overwrite \"{0}\"? (y/n) ", fileName);
        // End of input (null) counts as no. Any answer starting with y, such as "Yes", counts as
        // yes.
        return Console.ReadLine()?.Trim().ToLowerInvariant().StartsWith("y") == true;
    }

    private static void Using(Stream[] streams, Action<Stream[]> action)
    {
        try
        {
            action(streams);
        }
        finally
        {
            // Runs even when the action throws, so every stream passed in is disposed.
            Array.ForEach(streams, s => s.Dispose());
        }
    }
}

/*
 * Defines the plug-in contract: components identified by a Guid and a name, toolchains that load
 * streams into models and convert them, transformations from models to models, and documents that
 * save themselves to streams. Components loads assemblies from the application directory and keeps
 * one instance of each public concrete IComponent type in a process-wide registry.
 * TransformationGraph resolves transformations from that registry and feeds the output of each
 * into the next. OperationState forms a tree in which status and change notifications bubble up to
 * the root, and progress is read as the larger of a node's own value and its children's average.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace Modest.Modularity;

public interface IComponent
{
    Guid Id { get; }

    string Name { get; }
}

public interface IInputToolchain : IComponent
{
    string[] FileExtensions { get; }

    IParameterObject GetDefaultInputParameters();

    IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errors);
}

public interface IOutputToolchain : IComponent
{
    string[] FileExtensions { get; }

    IParameterObject GetDefaultOutputParameters();

    IDictionary<string, Type> GetExperimentParameters(IParameterObject outputParameters, IModel model);

    IModel Convert(IModel model, IParameterObject parameters, OperationState state, IErrorHandler errors);
}

public interface ITransformation : IComponent
{
    IParameterObject GetDefaultParameters();

    IModel[] Transform(IModel[] models, IParameterObject parameters, OperationState state, IErrorHandler errors);
}

public interface IModel
{
    IDocument OriginalDocument { get; }

    IDocument ToDocument(IParameterObject parameters, OperationState state, IErrorHandler errors);
}

public interface IDocument
{
    string FileName { get; }

    bool Save(Stream[] streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errors);
}

public sealed class Components
{
    /// <summary>
    /// Kept in load order. GetAll follows this order, so lookups that take the first match prefer
    /// components from plug-ins loaded earlier.
    /// </summary>
    private readonly List<IComponent> components = new List<IComponent>();
    private readonly HashSet<string> loadedFiles = new HashSet<string>();

    public static Components Instance { get; } = new Components();

    public void LoadPlugin(string fileName)
    {
        // Path.Combine returns fileName unchanged when it is rooted, so absolute paths bypass the
        // base directory. A missing file is ignored, and loadedFiles stops the same path from
        // loading twice.
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(path) && this.loadedFiles.Add(path))
        {
            // IsAbstract also excludes interfaces. Each remaining type needs a public
            // parameterless constructor, or Activator.CreateInstance throws.
            var types = Assembly.LoadFrom(path).GetExportedTypes().Where(t => !t.IsAbstract && typeof(IComponent).IsAssignableFrom(t));
            this.components.AddRange(types.Select(t => (IComponent)Activator.CreateInstance(t)));
        }
    }

    /// <summary>
    /// Filters by runtime type, so a class that implements both toolchain interfaces appears in
    /// both lists as the same instance.
    /// </summary>
    public IEnumerable<T> GetAll<T>() => this.components.OfType<T>();

    public T GetRequired<T>(Guid id) where T : IComponent
    {
        var component = this.GetAll<T>().FirstOrDefault(c => c.Id == id);
        return component != null ? component : throw new MissingComponentException { ComponentId = id };
    }
}

public sealed class MissingComponentException : Exception
{
    public Guid ComponentId { get; init; }
}

public sealed class TransformationGraph
{
    private readonly ITransformation[] transformations;

    public TransformationGraph(params Guid[] transformationIds)
    {
        // Guid.Empty entries are skipped. The other ids are resolved now, so an unknown id throws
        // MissingComponentException at construction. Execution follows the order of the ids.
        this.transformations = transformationIds.Where(id => id != Guid.Empty).Select(Components.Instance.GetRequired<ITransformation>).ToArray();
    }

    /// <summary>
    /// The returned function gives null for ids not in the graph. ToDictionary throws if the same
    /// transformation id was given twice.
    /// </summary>
    public Func<Guid, IParameterObject> GetDefaultParameters() => this.transformations.ToDictionary(t => t.Id, t => t.GetDefaultParameters()).GetValueOrDefault;

    public IModel[] Execute(IModel model, Func<Guid, IParameterObject> parameters, OperationState state, IErrorHandler errors)
    {
        var models = new[] { model };
        // Replaces the state's children with one child per transformation, so the parent's
        // progress becomes their average.
        var states = state.Bind(this.transformations.Length);
        // A null result ends the chain, and Execute then returns null. With no transformations,
        // the input model comes back alone in an array.
        for (var i = 0; i < states.Length && models != null; i++)
        {
            models = this.transformations[i].Transform(models, parameters(this.transformations[i].Id), states[i], errors);
        }
        return models;
    }
}

public interface IExperiment : IReadOnlyDictionary<string, object>
{
}

public sealed class Experiment : Dictionary<string, object>, IExperiment
{
    /// <summary>
    /// Each entry yields one experiment of comma-separated name=value pairs. With N typed int and p
    /// typed double, "N=3,p=0.5" gives {N: 3, p: 0.5}. Because commas split pairs, "p=0,5" breaks
    /// into "p=0" and a bare "5", which fails.
    /// </summary>
    public static IEnumerable<IExperiment> Parse(IDictionary<string, Type> experimentParameters, string[] entries, CultureInfo culture, IErrorHandler errorHandler)
    {
        var experiments = entries.Select(e => new Experiment()).ToArray();
        var ok = true;
        for (var i = 0; i < entries.Length; i++)
        {
            foreach (var parts in entries[i].Split(',').Select(a => a.Split('=').Select(p => p.Trim()).ToArray()))
            {
                // An unknown name (KeyNotFoundException), a missing "=" (IndexOutOfRangeException)
                // and an unconvertible value (FormatException) are all caught. Parsing continues
                // so that every error is reported, and the result is null if any occurred.
                try
                {
                    experiments[i][parts[0]] = System.Convert.ChangeType(parts[1], experimentParameters[parts[0]], culture);
                }
                catch (SystemException)
                {
                    var known = experimentParameters.ContainsKey(parts[0]);
                    errorHandler.Error(null, "\"" + string.Join("=", parts) + "\": " + (known ? "not a value of the constant's type." : parts[0] + " is not a constant without value."));
                    ok = false;
                }
            }
        }
        return ok ? experiments : null;
    }
}

public sealed class OperationState
{
    /// <summary>
    /// Set only by Bind; it is null for a root state.
    /// </summary>
    private OperationState parent;
    private OperationState[] children = { };
    private string status;
    private double progress;

    public OperationState(CancellationToken cancellationToken, int updateIntervalMilliseconds)
    {
        this.CancellationToken = cancellationToken;
        this.UpdateInterval = updateIntervalMilliseconds;
    }

    public CancellationToken CancellationToken { get; }

    public int UpdateInterval { get; }

    public bool IsCompleted { get; private set; }

    public Action Changed { get; set; }

    public string Status
    {
        get => this.status;
        set
        {
            this.status = value;
            // Setting a child's status sets each ancestor's in turn, and each level invokes its
            // own Changed. The root therefore shows the latest status from any descendant.
            this.parent?.Status = value;
            this.Changed?.Invoke();
        }
    }

    public double Progress
    {
        // With no children, DefaultIfEmpty makes the average 0. With own progress 0.3 and children
        // at 1.0 and 0.0, this gives max(0.3, 0.5) = 0.5.
        get => Math.Max(this.progress, this.children.Select(c => c.Progress).DefaultIfEmpty().Average());
        set
        {
            this.progress = value;
            this.Notify();
        }
    }

    /// <summary>
    /// Children share the token and interval but not Changed. Calling Bind again drops the earlier
    /// children from Progress, although they still notify this parent.
    /// </summary>
    public OperationState[] Bind(int count) => this.children = Enumerable.Range(0, count).Select(i => new OperationState(this.CancellationToken, this.UpdateInterval) { parent = this }).ToArray();

    public void MarkCompleted()
    {
        // Marks only this node; ancestors are not completed.
        this.IsCompleted = true;
        this.Notify();
    }

    private void Notify()
    {
        this.Changed?.Invoke();
        this.parent?.Notify();
    }
}

public interface IParameterObject : ICloneable, ISerializable, IDataErrorInfo
{
    void Load(IParameterObject parameters);

    void SetValue(string propertyName, object value);
}

public abstract class ParameterObject : IParameterObject
{
    private readonly Dictionary<string, string> errors = new Dictionary<string, string>();

    protected ParameterObject()
    {
    }

    protected ParameterObject(ParameterObject other)
    {
        // Load is abstract, so the derived override runs here, before the derived constructor's
        // own body.
        this.Load(other);
    }

    protected ParameterObject(SerializationInfo information, StreamingContext context)
    {
    }

    /// <summary>
    /// Entries set to null through the indexer count as cleared and are left out of the message.
    /// </summary>
    public string Error => string.Join(Environment.NewLine, this.errors.Values.Where(e => e != null));

    public string this[string propertyName]
    {
        get => this.errors.GetValueOrDefault(propertyName);
        set => this.errors[propertyName] = value;
    }

    public abstract void GetObjectData(SerializationInfo info, StreamingContext context);

    public abstract void Load(IParameterObject parameters);

    public abstract object Clone();

    /// <summary>
    /// Uses the runtime type's public property. An unknown name leaves GetProperty with null, so
    /// the call throws NullReferenceException.
    /// </summary>
    public void SetValue(string propertyName, object value) => this.GetType().GetProperty(propertyName).SetValue(this, value);

    protected virtual void OnPropertyChanged(string propertyName)
    {
    }
}

public interface IErrorHandler
{
    /// <summary>
    /// Reports an error at the location, or at the handler's own where it is null.
    /// </summary>
    void Error(DocumentLocation location, string message);

    IErrorHandler GetLocationErrorHandler(DocumentLocation location, Guid sourceId);
}

public sealed class ConsoleOutputHandler : IErrorHandler
{
    private DocumentLocation location;

    public static ConsoleOutputHandler Instance { get; } = new ConsoleOutputHandler();

    /// <summary>
    /// Instance has no location of its own, so a null location prints as an empty string before ":
    /// error:".
    /// </summary>
    public void Error(DocumentLocation location, string message) => Console.Error.WriteLine("{0}: error: {1}", location ?? this.location, message);

    /// <summary>
    /// Ignores sourceId and returns a new handler, leaving this one unchanged.
    /// </summary>
    public IErrorHandler GetLocationErrorHandler(DocumentLocation location, Guid sourceId) => new ConsoleOutputHandler { location = location };
}

public sealed class DocumentLocation
{
    private readonly string text;

    public DocumentLocation(IDocument document)
        : this(document.FileName, 0)
    {
    }

    public DocumentLocation(string fileName, int line)
    {
        this.text = line > 0 ? fileName + "(" + line + ")" : fileName;
    }

    public override string ToString() => this.text;
}

/*
 * Converts one or more model files from one formalism into another on the command line. Main loads
 * the plugins, parses the arguments into a MoconvParams object and, unless help was asked for,
 * passes it to Run. MoconvParams checks the input and output file lists each time they change and
 * records any problem as a message under the property's name. Run stops at the first message or
 * failed stage. Otherwise it picks the toolchains, loads the model and parses the experiments,
 * then applies the selected transformations, converts, serializes and saves, reporting progress
 * through five step states.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Globalization;
using System.Threading;
using Modest.Modularity;
using Modest.CommandLine;
using System.Runtime.Serialization;

namespace Modest.Executables.Moconv
{
    sealed class Program
    {
        /// <summary>
        /// Holds the parsed command-line options; the Parameter attributes give each property's
        /// long option name and shortcut, and the Browsable, Category and Description attributes
        /// give the text shown in usage information.
        /// </summary>
        sealed class MoconvParams : ParameterObject
        {
            private bool showHelp;

            private string[] inputFiles;
            private Guid inputFormalism;

            private string[] outputFiles;
            private Guid outputFormalism;

            private string experiment;

            private bool doNotPromptOverwrite;

            private bool optimizeModel;
            private bool flattenModel;
            private bool removeNondeterministicExpressions;

            /// <summary>
            /// Seeds the file-list messages because the fields start as null and the setters only
            /// fire on a change, so a command line with no files would otherwise pass validation
            /// with no message.
            /// </summary>
            public MoconvParams()
            {
                this["InputFiles"] = "No input files specified.";
                this["OutputFiles"] = "No output files specified.";
            }

            public MoconvParams(MoconvParams other)
                : base(other)
            { }

            /// <summary>
            /// Restores every option through its property setter rather than its field, so a
            /// restored non-empty file list goes through the same checks in OnPropertyChanged as
            /// one set from the command line.
            /// </summary>
            public MoconvParams(SerializationInfo information, StreamingContext context)
                : base(information, context)
            {
                this.ShowHelp = information.GetBoolean("showHelp");
                this.InputFiles = (string[])information.GetValue("inputFiles", typeof(string[]));
                this.InputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
                this.OutputFiles = (string[])information.GetValue("outputFiles", typeof(string[]));
                this.OutputFormalism = (Guid)information.GetValue("outputFormalism", typeof(Guid));
                this.Experiment = information.GetString("experiment");
                this.DoNotPromptOverwrite = information.GetBoolean("doNotPromptOverwrite");
                this.OptimizeModel = information.GetBoolean("optimizeModel");
                this.FlattenModel = information.GetBoolean("flattenModel");
                this.RemoveNondeterministicExpressions = information.GetBoolean("removeNondeterministicExpressions");
            }

            /// <summary>
            /// Writes the same keys the serialization constructor reads; a key renamed in only one
            /// of the two places makes deserialization fail.
            /// </summary>
            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                // See constructor.
                info.AddValue("showHelp", this.ShowHelp);
                info.AddValue("inputFiles", this.inputFiles);
                info.AddValue("inputFormalism", this.inputFormalism);
                info.AddValue("outputFiles", this.outputFiles);
                info.AddValue("outputFormalism", this.outputFormalism);
                info.AddValue("experiment", this.experiment);
                info.AddValue("doNotPromptOverwrite", this.doNotPromptOverwrite);
                info.AddValue("optimizeModel", this.optimizeModel);
                info.AddValue("flattenModel", this.flattenModel);
                info.AddValue("removeNondeterministicExpressions", this.removeNondeterministicExpressions);
            }

            /// <summary>
            /// Copies every option from another MoconvParams, throwing ArgumentNullException for
            /// null and ArgumentException for any other parameter type.
            /// </summary>
            public override void Load(IParameterObject parameters)
            {
                if (parameters == null)
                    throw new ArgumentNullException("parameters");

                var other = parameters as MoconvParams;
                if (other == null)
                    throw new ArgumentException();

                // See constructor.
                this.ShowHelp = other.ShowHelp;
                // Goes through the setters so that changed file lists are validated again and
                // change notifications are raised.
                this.InputFiles = other.inputFiles;
                this.InputFormalism = other.inputFormalism;
                this.OutputFiles = other.outputFiles;
                this.OutputFormalism = other.outputFormalism;
                this.Experiment = other.experiment;
                this.DoNotPromptOverwrite = other.doNotPromptOverwrite;
                this.OptimizeModel = other.optimizeModel;
                this.FlattenModel = other.flattenModel;
                this.RemoveNondeterministicExpressions = other.removeNondeterministicExpressions;
            }

            public override object Clone()
            {
                return new MoconvParams(this);
            }

            [Browsable(true)]
            [Category("")]
            [Description("Specifies the input files.")]
            [Parameter(null, Placeholder = "files")]
            public string[] InputFiles
            {
                get
                {
                    return this.inputFiles;
                }

                set
                {
                    // Compares array references, not contents, so assigning a new array with the
                    // same names still counts as a change and triggers validation.
                    if (this.inputFiles != value)
                    {
                        this.inputFiles = value;
                        this.OnPropertyChanged("InputFiles");
                    }
                }
            }

            /// <summary>
            /// Guid.Empty, the default, means no formalism was given, and Run then chooses the
            /// toolchain from the input file names.
            /// </summary>
            [Browsable(true)]
            [Category("Input")]
            [Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
            [Parameter(
                "input-formalism",
                Shortcut = "IF",
                Placeholder = "formalism")]
            [InputToolchain]
            public Guid InputFormalism
            {
                get
                {
                    return this.inputFormalism;
                }

                set
                {
                    if (this.inputFormalism != value)
                    {
                        this.inputFormalism = value;
                        this.OnPropertyChanged("InputFormalism");
                    }
                }
            }

            /// <summary>
            /// As with the input formalism, Guid.Empty leaves the choice of toolchain to the output
            /// file names in Run.
            /// </summary>
            [Browsable(true)]
            [Category("Output")]
            [Description("The output formalism to use. If omitted, the output formalism is selected based on the output file names.")]
            [Parameter(
                "output-formalism",
                Shortcut = "OF",
                Placeholder = "formalism")]
            [OutputToolchain]
            public Guid OutputFormalism
            {
                get
                {
                    return this.outputFormalism;
                }

                set
                {
                    if (this.outputFormalism != value)
                    {
                        this.outputFormalism = value;
                        this.OnPropertyChanged("OutputFormalism");
                    }
                }
            }

            [Browsable(true)]
            [Category("Output")]
            [Description("Specifies the output files. The output model type is selected from the file extension. " +
                         "The currently available file extensions are .modest for Modest, .jani for JANI, " +
                         ".nm and .pctl for guarded commands, and .xml and .q for UPPAAL.")]
            [Parameter(
                "output",
                Shortcut = "O",
                Placeholder = "files")]
            public string[] OutputFiles
            {
                get
                {
                    return this.outputFiles;
                }

                set
                {
                    if (this.outputFiles != value)
                    {
                        this.outputFiles = value;
                        this.OnPropertyChanged("OutputFiles");
                    }
                }
            }

            [Browsable(true)]
            [Category("")]
            [Description("Show usage information.")]
            [Parameter(
                "help",
                Shortcut = "?")]
            public bool ShowHelp
            {
                get
                {
                    return this.showHelp;
                }

                set
                {
                    if (this.showHelp != value)
                    {
                        this.showHelp = value;
                        this.OnPropertyChanged("ShowHelp");
                    }
                }
            }

            /// <summary>
            /// The string is kept as typed and only parsed in Run, after the model has been loaded,
            /// because the constants it may name come from that model.
            /// </summary>
            [Browsable(true)]
            [Category("Input")]
            [Description("Use the specified values for uninitialized constants, as in -E \"C1=5, C2=6, D=3.0\".")]
            [Parameter(
                "experiment",
                Shortcut = "E",
                Placeholder = "constants")]
            public string Experiment
            {
                get
                {
                    return this.experiment;
                }

                set
                {
                    if (this.experiment != value)
                    {
                        this.experiment = value;
                        this.OnPropertyChanged("Experiment");
                    }
                }
            }

            /// <summary>
            /// Run passes the negation of this flag to the output stream helper as its prompt
            /// argument, so overwrite prompts happen only while the flag is false.
            /// </summary>
            [Browsable(true)]
            [Category("Output")]
            [Description("Suppresses prompting to confirm you want to overwrite an existing file.")]
            [Parameter(
                "no-prompt-overwrite",
                Shortcut = "Y")]
            public bool DoNotPromptOverwrite
            {
                get
                {
                    return this.doNotPromptOverwrite;
                }

                set
                {
                    if (this.doNotPromptOverwrite != value)
                    {
                        this.doNotPromptOverwrite = value;
                        this.OnPropertyChanged("DoNotPromptOverwrite");
                    }
                }
            }

            [Browsable(true)]
            [Category("Conversion")]
            [Description("Flatten the model, i.e. eliminate all parallel composition.")]
            [Parameter(
                "flatten",
                Shortcut = "F")]
            [DefaultValue(false)]
            public bool FlattenModel
            {
                get
                {
                    return this.flattenModel;
                }

                set
                {
                    if (this.flattenModel != value)
                    {
                        this.flattenModel = value;
                        this.OnPropertyChanged("FlattenModel");
                    }
                }
            }

            [Browsable(true)]
            [Category("Conversion")]
            [Description("Optimize the model.")]
            [Parameter(
                "optimize",
                Shortcut = "X")]
            [DefaultValue(false)]
            public bool OptimizeModel
            {
                get
                {
                    return this.optimizeModel;
                }

                set
                {
                    if (this.optimizeModel != value)
                    {
                        this.optimizeModel = value;
                        this.OnPropertyChanged("OptimizeModel");
                    }
                }
            }

            [Browsable(true)]
            [Category("Conversion")]
            [Description("Remove nondeterministic expressions.")]
            [Parameter(
                "remove-nondet")]
            [DefaultValue(false)]
            public bool RemoveNondeterministicExpressions
            {
                get
                {
                    return this.removeNondeterministicExpressions;
                }

                set
                {
                    if (this.removeNondeterministicExpressions != value)
                    {
                        this.removeNondeterministicExpressions = value;
                        this.OnPropertyChanged("RemoveNondeterministicExpressions");
                    }
                }
            }


            /// <summary>
            /// Validates only the two file lists, after the base notification; the other properties
            /// need no check here. A list gets one message, for the first problem found, or null
            /// once all its files pass.
            /// </summary>
            protected override void OnPropertyChanged(string propertyName)
            {
                base.OnPropertyChanged(propertyName);
                if (propertyName == "InputFiles")
                {
                    bool ok = true;
                    // An empty array is treated like null, so "No input files specified." is
                    // restored if the list is cleared.
                    if (this.inputFiles == null || this.inputFiles.Length == 0)
                    {
                        this["InputFiles"] = "No input files specified.";
                        ok = false;
                    }
                    else
                    {
                        // Stops at the first bad file; for example, with "a.modest" present and
                        // "b.jani" absent, the message becomes File "b.jani" not found. and any
                        // files after it are not checked.
                        foreach (var fileName in this.inputFiles)
                        {
                            if (!File.Exists(fileName))
                            {
                                this["InputFiles"] = "File \"" + fileName + "\" not found.";
                                ok = false;
                                break;
                            }
                            else if (!CommandLineHelper.CanReadFile(fileName))
                            {
                                this["InputFiles"] = "Cannot read file \"" + fileName + "\".";
                                ok = false;
                                break;
                            }
                        }
                    }

                    if (ok)
                    {
                        this["InputFiles"] = null;
                    }
                }
                if (propertyName == "OutputFiles")
                {
                    bool ok = true;
                    if (this.outputFiles == null || this.outputFiles.Length == 0)
                    {
                        this["OutputFiles"] = "No output files specified.";
                        ok = false;
                    }
                    else
                    {
                        // Output files are not required to exist; each one is only checked for
                        // whether it can be written.
                        foreach (var fileName in this.outputFiles)
                        {
                            if (!CommandLineHelper.CanWriteFile(fileName))
                            {
                                this["OutputFiles"] = "Cannot write to file \"" + fileName + "\".";
                                ok = false;
                                break;
                            }
                        }
                    }

                    if (ok)
                    {
                        this["OutputFiles"] = null;
                    }
                }
            }
        }


        /// <summary>
        /// Loads the language plugins before parsing so that the components they register can be
        /// found when Run resolves toolchains.
        /// </summary>
        static void Main(string[] args)
        {
            Components.Instance.LoadPlugin("Modest.Language.dll");
            Components.Instance.LoadPlugin("Modest.Automaton.dll");
            Components.Instance.LoadPlugin("Modest.Uppaal.dll");
            Components.Instance.LoadPlugin("Modest.GuardedCommands.dll");

            var program = new Program();
            var parameters = new MoconvParams();
            var parser = new CommandLineParser(
                new[] { typeof(MoconvParams) });
            try
            {
                // A parsing failure prints the parser's message and a hint about --help, then ends
                // without running.
                parser.Parse(parameters, args);
            }
            catch (CommandLineParser.ParsingException exception)
            {
                UsageError(exception.Message);
                return;
            }
            // Help is handled before Run, so --help works even when no files are given, since
            // file-list messages are only checked inside Run.
            if (parameters.ShowHelp)
            {
                parser.PrintUsageInformation();
                return;
            }

            // Only Run is guarded for a missing component; the message names the executable so the
            // user knows which installation to check.
            try
            {
                program.Run(parameters);
            }
            catch (MissingComponentException exception)
            {
                Console.Error.WriteLine("Error: Could not load component, check your {0} installation.",
                    Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
                Console.Error.WriteLine("       Missing component is {0}.", exception.ComponentId.ToString());
            }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed unless DEBUG is
        /// defined when the calling code is compiled.
        /// </summary>
        [Conditional("DEBUG")]
        static void DebugReadKey()
        {
            Console.WriteLine("Press any key to continue.");
            Console.ReadKey();
        }

        /// <summary>
        /// Writes to standard error and adds a hint naming the executable and its --help option.
        /// </summary>
        private static void UsageError(string message)
        {
            Console.Error.WriteLine(message);
            Console.Error.WriteLine(
                "Use " + CommandLineHelper.ExecutableName + " --help to show usage information.");
        }

        /// <summary>
        /// Performs the conversion as a fixed chain of stages, each of which returns null (or, for
        /// saving, leaves the result false) on failure. Messages are printed by the error handler
        /// passed in, so the method just returns at each such point.
        /// </summary>
        private void Run(MoconvParams parameters)
        {
            var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive on Ctrl+C; cancellation instead reaches the
            // running stages through the token held by the operation state.
            Console.CancelKeyPress += (sender, e) =>
                {
                    cts.Cancel();
                    e.Cancel = true;
                };

            var errors = ConsoleOutputHandler.Instance;

            // Validate parameter object.
            if (!string.IsNullOrEmpty(parameters.Error))
            {
                UsageError(parameters.Error);
                return;
            }

            // Determine input and output formalism.
            IInputToolchain inputToolchain;
            if (parameters.InputFormalism == Guid.Empty)
            {
                inputToolchain = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
            }
            else
            {
                inputToolchain = Components.Instance.GetRequired<IInputToolchain>(parameters.InputFormalism);
            }
            // Returns without a message of its own when no input toolchain was found; the same
            // holds for the output toolchain below.
            if (inputToolchain == null)
            {
                return;
            }
            IOutputToolchain outputToolchain;
            if (parameters.OutputFormalism == Guid.Empty)
            {
                outputToolchain = CommandLineHelper.SelectOutputToolchain(parameters.OutputFiles);
            }
            else
            {
                outputToolchain = Components.Instance.GetRequired<IOutputToolchain>(parameters.OutputFormalism);
            }
            if (outputToolchain == null)
            {
                return;
            }

            // The output parameters are fetched early because experiment parsing below needs them
            // together with the loaded model.
            var outputParams = outputToolchain.GetDefaultOutputParameters();

            // Progress indicator etc.
            OperationState operationState =
                new OperationState(cts.Token, 500)
                {
                    Status = "Initialising..."
                };
            // Splits the operation into five step states, used in order: 0 loading, 1
            // transformation, 2 conversion, 3 document creation and 4 saving.
            var stepOperationState = operationState.Bind(5);
            CommandLineHelper.BindToConsole(operationState);

            // Load input model.
            var inputParams = inputToolchain.GetDefaultInputParameters();
            IModel model = null;
            // The file names passed to Load are stripped of their directories, while the streams
            // themselves are opened from the full paths.
            CommandLineHelper.UsingInputStreams(
                parameters.InputFiles,
                paramStreams => model = inputToolchain.Load(
                    inputParams, paramStreams, parameters.InputFiles.Select(p => Path.GetFileName(p)),
                    stepOperationState[0], errors));
            if (model == null)
            {
                // Actual error messages have already been printed by the error handlers,
                // so we can just silently die here.
                return;
            }

            // Extract Experiments.
            IExperiment[] experiments;
            // Parses the constants with the invariant culture, so "D=3.0" is read with a dot as
            // the decimal separator whatever the user's locale. Errors are reported against the
            // model's original document.
            if (parameters.Experiment != null)
            {
                experiments = Experiment.Parse(outputToolchain.GetExperimentParameters(outputParams, model), new string[] { parameters.Experiment }, CultureInfo.InvariantCulture, errors.GetLocationErrorHandler(new DocumentLocation(model.OriginalDocument), outputToolchain.Id))?.ToArray();
            }
            else
            {
                // Without -E, a single Experiment created with its default constructor is passed
                // on, so the transformation graph always gets at least one experiment.
                experiments = new IExperiment[]
                    {
                        new Experiment()
                    };
            }
            // Only the parse branch can produce null here, through the null-conditional ToArray
            // when Experiment.Parse returns null.
            if (experiments == null)
            {
                return;
            }

            // The first GUID is always part of the graph; each of the other three is the GUID
            // written next to its option when that option is set, and Guid.Empty when it is not.
            var transformationGraph = new TransformationGraph(
                new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278"),
                (parameters.FlattenModel ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty),
                (parameters.RemoveNondeterministicExpressions ? new Guid("48CB372F-922C-4637-AC2A-25BD436D2233") : Guid.Empty),
                (parameters.OptimizeModel ? new Guid("10D9051D-FA26-468F-B138-60F26C729037") : Guid.Empty)
                );
            var transformationParameters = transformationGraph.GetDefaultParameters();
            // Attaches the experiments as the "Experiments" value of the parameters selected by
            // the first GUID, the one that is always in the graph.
            transformationParameters(new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278")).SetValue("Experiments", experiments);

            var intermediateModels = transformationGraph.Execute(model, transformationParameters, stepOperationState[1], errors);
            if (intermediateModels == null)
            {
                // Error messages have been printed by error handlers.
                return;
            }

            // Only the first of the intermediate models is converted and written; any others are
            // not used.
            model = intermediateModels[0];
            model = outputToolchain.Convert(model, outputParams, stepOperationState[2], errors);
            if (model == null)
            {
                // Error messages have been printed by error handlers.
                return;
            }

            // Serialize result.
            bool success = false;
            // The document is created after conversion, so it is in the output formalism.
            var document = model.ToDocument(null, stepOperationState[3], errors);
            if (document == null)
            {
                // Error messages have been printed by error handlers.
                return;
            }
            // The stream helper is told to prompt before overwriting existing files unless -Y was
            // given. success stays false if the save callback is never run.
            CommandLineHelper.UsingOutputStreams(
                parameters.OutputFiles,
                !parameters.DoNotPromptOverwrite,
                paramStreams => success = document.Save(paramStreams, parameters.OutputFiles.Select(p => Path.GetFileName(p)), stepOperationState[4], errors));

            // Full progress and "Done." are set only on success, but MarkCompleted runs in both
            // cases, so the progress display is finished rather than cancelled.
            if (success)
            {
                operationState.Progress = 1;
                operationState.Status = "Done.";
            }
            operationState.MarkCompleted(); // Do not cancel the progress indicator.
        }
    }
}

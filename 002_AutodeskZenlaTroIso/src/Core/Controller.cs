/*
 * Runs a pull pipeline of IsoModel objects from Input through an ordered chain of filters to
 * Output. Init initializes the services in a fixed order, links each stage to the one before it
 * through its Source property, initializes the filters and loads the interrupt limit from
 * configuration. ProcessInput then drives Output.Write, which pulls data back through the chain.
 * If a stage calls Interrupt during a pass, Input is restarted and the whole pass runs again, up
 * to the configured limit. Terminate shuts down the filters, then the services in reverse order,
 * and restores the global tolerance and the working directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using System.Diagnostics;

namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// Specify that a method implements a processing element for
    /// specifying the type of data that the method accepts in its method argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ComponentTypeAttribute : Attribute
    {
        public Type Type { get; set; }

        /// <exception cref="System.ArgumentNullException"><paramref name="type"/> is <see langword="null"/>.</exception>
        public ComponentTypeAttribute(Type type)
        {
            // Rejecting null here means Type is non-null after construction, though its public
            // setter can still change it later.
            if (type == null) throw new ArgumentNullException();
            Type = type;
        }
    }

    public class Controller : IService
    {
        /// <summary>
        /// Enables non-error debugging messages
        /// </summary>
        private static BooleanSwitch _debugOutputSwitch = new BooleanSwitch("EnableDebugOutput", "Enable additional debug output");
        /// <summary>
        /// The switch value comes from the application's diagnostics configuration and is shared by
        /// every Controller instance.
        /// </summary>
        public static bool EnableDebugOutput { get { return _debugOutputSwitch.Enabled; } }
        public static bool IsCloudEngine = false;

        /// <summary>
        /// Holds the directory that was current before Init switched to WorkingDirectory, so
        /// Terminate can switch back; it is null when Init made no change.
        /// </summary>
        private string _appWorkingDirectory;
        public string WorkingDirectory { get; set; }
        public bool ErrorsEncountered { get; set; }

        public bool IsInitialized { get; protected set; }

        public Tolerance PlatformTolerance { get; private set; }

        public ConfigService Config { get; private set; }
        public SymbolService Symbol { get; private set; }
        public DataService Data { get; private set; }
        public LogService Log { get; private set; }

        public MonitorService Monitor { get; set; }

        public IEntityFactoryService EntityFactory { get; set; }

        public ISource<IsoModel> Input { get; set; }
        public IWriter<IsoModel> Output { get; set; }
        public List<IFilter<IsoModel>> Filters { get; private set; }

        private IService[] _services;
        private ILogger _log;

        /// <summary>
        /// Input, Output and EntityFactory are left null here and must be assigned before Init if
        /// they are needed.
        /// </summary>
        public Controller()
        {
            Config = new ConfigService(this);
            Symbol = new SymbolService(this);
            Data = new DataService(this);
            Log = new Log4NetLogService(this);
            Monitor = new MonitorService(this);
            Filters = new List<IFilter<IsoModel>>();
        }

        /// <summary>
        /// Initialize the iso framework and the standard 
        /// </summary>
        public virtual void Init()
        {
            if (!String.IsNullOrEmpty(WorkingDirectory))
            {
                _appWorkingDirectory = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(WorkingDirectory);
            }
            else
            {
                _appWorkingDirectory = null;
            }

            // Captures the global tolerance at start-up so Terminate can restore it if processing
            // changes Tolerance.Global.
            PlatformTolerance = Tolerance.Global;

            _log = Log.GetLogger(this.GetType());

            // The array order is the initialization order, and Terminate walks the same array in
            // reverse. Null entries such as an unset Input are skipped.
            _services = new IService[] { Config, Log, Symbol, Data, Input, Output, Monitor, EntityFactory };

            foreach (IService service in _services)
            {
                if (null != service)
                {
                    try
                    {
                        service.Init();
                    }
                    catch (Exception e)
                    {
                        string message = String.Format(Properties.Resources.InitFail, service.GetType().Name);
                        _log.Message(LogLevel.Debug, message, e);
                        // Rethrowing stops Init here, so later services and all filters are left
                        // uninitialized and IsInitialized stays false.
                        throw;
                    }
                }
            }

            if (Input == null) _log.Message(LogLevel.Debug, Properties.Resources.NoInput);
            if (Output == null) _log.Message(LogLevel.Debug, Properties.Resources.NoOutput);

            // With filters A and B, A reads from Input, B reads from A, and Output reads from B,
            // so one Output.Write pulls each model through A and then B.
            if (Filters.Count > 0)
            {
                Filters.First().Source = Input;
                for (int f = 1; f < Filters.Count; f++)
                {
                    Filters[f].Source = Filters[f - 1];
                }

                if (Output != null)
                {
                    Output.Source = Filters.Last();
                }
            }
            else if (Output != null)
            {
                // With no filters, Output reads directly from Input.
                Output.Source = Input;
            }

            // Filters are initialized only after their Source links are set, so a filter's Init
            // can see its source.
            foreach (IFilter<IsoModel> filter in Filters)
            {
                if (null != filter)
                {
                    try
                    {
                        filter.Init();
                    }
                    catch (Exception e)
                    {
                        string message = String.Format(Properties.Resources.InitFail, filter.GetType().Name);
                        _log.Message(LogLevel.Debug, message, e);
                        throw;
                    }
                }
            }

            // If configuration is not loaded, RemainingInterrupts keeps its earlier value, which
            // is 0 on a new controller, and every call to Interrupt is then refused.
            if (Config.IsInitialized && null != Config.Settings)
            {
                RemainingInterrupts = Config.Settings.System.InterruptLimit;
            }

            IsInterrupted = false;

            IsInitialized = true;
        }

        public virtual void Terminate()
        {
            // Clearing the flag first makes ProcessInput throw from this point on.
            IsInitialized = false;

            Tolerance.Global = PlatformTolerance;

            IsInterrupted = false;
            // Dropping the handlers keeps them from carrying over to the next Init.
            Interrupted = null;
            RemainingInterrupts = 0;

            if (Filters != null)
            {
                foreach (IFilter<IsoModel> filter in Filters)
                {
                    if (null != filter)
                    {
                        try
                        {
                            filter.Terminate();
                        }
                        catch (Exception e)
                        {
                            string message = String.Format(Properties.Resources.TermFail, filter.GetType().Name);
                            // Failures during termination are only logged, so the remaining
                            // filters and services still get terminated.
                            _log.Message(LogLevel.Debug, message, e);
                        }
                    }
                }
            }

            if (_services != null)
            {
                // Services are terminated in reverse: EntityFactory first and Config last.
                IEnumerable<IService> reverseServices = _services.Reverse();

                foreach (IService service in reverseServices)
                {
                    if (null != service)
                    {
                        try
                        {
                            service.Terminate();
                        }
                        catch (Exception e)
                        {
                            string message = String.Format(Properties.Resources.TermFail, service.GetType().Name);
                            _log.Message(LogLevel.Debug, message, e);
                        }
                    }
                }
            }

            if (!String.IsNullOrEmpty(_appWorkingDirectory))
            {
                Directory.SetCurrentDirectory(_appWorkingDirectory);
                _appWorkingDirectory = null;
            }
        }

        public void ProcessInput()
        {
            // Output is dereferenced below without a null check, so an Output must have been set
            // before Init.
            if (!IsInitialized) throw new ServiceNotInitializedException();

            do
            {
                IsInterrupted = false;

                Output.Write();

                if (IsInterrupted)
                {
                    // Restarting Input makes the next pass read from the beginning. With a limit
                    // of 2, two accepted interrupts produce three Write passes.
                    Input.Terminate();
                    Input.Init();
                }
            }
            while (IsInterrupted);
        }

        public int RemainingInterrupts { get; protected set; }

        public event EventHandler<InterruptedEventArgs> Interrupted;

        public bool IsInterrupted { get; protected set; }

        /// <summary>
        /// Interrupt the iso processing with an event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public virtual bool Interrupt(object sender, InterruptedEventArgs e)
        {
            using (IsoTrace trace = new IsoTrace(this, System.Reflection.MethodInfo.GetCurrentMethod()))
            {
                // A limit of 3 allows three interrupts, and the fourth call logs this message and
                // returns false, leaving IsInterrupted unchanged.
                if (RemainingInterrupts <= 0)
                {
                    _log.MessageFormat(LogLevel.Debug, "Limit exceeded, failed to interrupt for: {0}", e);
                    return false;
                }

                RemainingInterrupts--;
                IsInterrupted = true;

                // Handlers run after the counter is decremented, so they see the reduced
                // RemainingInterrupts.
                if (null != Interrupted) Interrupted(sender, e);

                _log.MessageFormat(LogLevel.Debug, "Interrupted ({0} remaining): {1}", RemainingInterrupts, e.Message);
                return true;
            }
        }
   }
}

using BitFactory.Logging;
using RENRITIA.Library.Collections.Threaded;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;
using RENRITIA.Library.MessageQ;
using RENRITIA.Library.Services.ServiceModel;
using Microsoft.VisualBasic;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Reflection;
using System.Threading;

namespace RENRITIA.Library.Scripting
{
    /// <summary>
    /// Tools for maintaining response data from an action script that is processing a message from the queue engine.
    /// </summary>
    public static class AckManager
    {
        /// <summary>
        /// Dictionary collection of active message ids and their associated response
        /// </summary>
        private static TDictionary<long, string> _Collection = new TDictionary<long, string>();
        /// <summary>
        /// Thread safe dictionary collection of active message ids and their associated response
        /// </summary>
        public static TDictionary<long, string> Collection
        {
            get
            {
                if (_Collection == null)
                    _Collection = new TDictionary<long, string>();
                return _Collection;
            }
        }
        /// <summary>
        /// Sets the response state for a given id
        /// </summary>
        /// <param name="id">message id to look up</param>
        /// <param name="status">New state</param>
        public static void Set(long id, string status)
        {
            Collection[id] = status;
        }
        /// <summary>
        /// removes an id from the state list.
        /// </summary>
        /// <param name="id">id to remove</param>
        /// <returns>true if the item is removed, otherwise false</returns>
        public static bool Remove(long id)
        {
            // Returns false for an id that is not present instead of throwing.
            return Collection.ContainsKey(id) && Collection.Remove(id);
        }
        /// <summary>
        /// Retrieves the current state for a given message id
        /// </summary>
        /// <param name="id">Message ID</param>
        /// <returns>the current state for the message or a blank string</returns>
        public static string State(long id)
        {
            // An unknown id and an id stored with an empty status both return "".
            if (Collection.ContainsKey(id))
                return Collection[id];
            return "";
        }


    }
    /// <summary>
    /// A log message handler to process script log messages
    /// </summary>
    /// <param name="sender">the sender of the message</param>
    /// <param name="e">log message arguments</param>
    public delegate void LogMessageHandler(object sender, ScriptLogMessageArgs e);

    /// <summary>
    /// The scripting engine is a class that takes a dispatch task or event and executes instructions
    /// 
    /// </summary>
    public static class ScriptEngine
    {
        const string LogCategory = "ScriptEngine";

        /// <summary>
        /// Some information for the engine to use
        /// </summary>
        static ScriptEngine()
        {
            Compiled = new TDictionary<string, Assembly>();
            ReferencedAssemblieInstances = new TDictionary<string, Assembly>();
            CachedFiles = new TDictionary<string, string>();
            Modules = new TDictionary<string, Assembly>();
            ReferencedAssemblies = new TList<string>();
            TaskScriptsCache = new TDictionary<string, IDispatchTaskScript>();
            EventScriptCache = new TDictionary<string, IDispatchManagerScript>();
            EndpointScriptCache = new TDictionary<string, IEndpointScript>();
        }


        /// <summary>
        /// Null until InitializeFromAppConfig or a caller assigns it. Each script context receives
        /// the value current at execution time.
        /// </summary>
        public static IScriptingQueryLibrary QueueLibrary { get; set; }

        public static IEmailService EMailService { get; set; }

        /// <summary>
        /// Event handler safe collection the endpoint scripts so we can query and modify at runtime
        /// </summary>
        public static TDictionary<string, IEndpointScript> EndpointScriptCache { get; set; }
        /// <summary>
        /// The safe collection of compiled assemblies
        /// </summary>
        public static TDictionary<string, Assembly> Compiled { get; set; }
        /// <summary>
        /// Safe Collection of cached files so we can run them.
        /// </summary>
        public static TDictionary<string, string> CachedFiles { get; set; }
        /// <summary>
        /// safe collection of all loaded assemblies
        /// </summary>
        public static TDictionary<string, Assembly> Modules { get; set; }
        /// <summary>
        /// A collection of useful assemblies that we can compile against
        /// </summary>
        public static TDictionary<string, Assembly> ReferencedAssemblieInstances { get; set; }

        /// <summary>
        /// Loads every DLL in the folder. A missing folder is logged and skipped, and a file that
        /// fails to load is logged while the rest continue.
        /// </summary>
        public static void FindAssemblies(string folder)
        {
            if (!Directory.Exists(folder))
            {
                BitFactory.Logging.ConfigLogger.Instance.LogError(LogCategory, string.Format("Folder {0} not found", folder));
                return;
            }

            string[] fileNames = Directory.GetFiles(folder, "*.dll");
            foreach (var file in fileNames)
            {
                AssemblyName an;
                try
                {
                    an = AssemblyName.GetAssemblyName(file);
                    // Keyed by full display name, which is the form AssemblyResolve passes in
                    // args.Name. A later file with the same full name replaces the earlier
                    // instance.
                    ReferencedAssemblieInstances[an.FullName] = Assembly.LoadFile(file);

                    // The path is added only after a successful load, so the compilers reference
                    // only files that loaded here.
                    ScriptEngine.ReferencedAssemblies.Add(file);
                    BitFactory.Logging.ConfigLogger.Instance.LogDebug(LogCategory, string.Format("Loaded {0} ", file));
                }
                catch (Exception ex)
                {
                    BitFactory.Logging.ConfigLogger.Instance.LogCritical(LogCategory, ex);
                    Trace.WriteLine(ex.Message);
                }
            }
        }

        public static TList<string> ReferencedAssemblies { get; set; }
        /// <summary>
        /// TDictionary is an thread safe dictionary so we can guarantee the integrity of the collection under heavy thread load
        /// </summary>
        public static TDictionary<string, IDispatchTaskScript> TaskScriptsCache { get; set; }
        public static TDictionary<string, IDispatchManagerScript> EventScriptCache { get; set; }

        /// <summary>
        /// Event Task Scripts are always synchronous so when they complete, the return event is what gets returned
        /// </summary>
        /// <param name="dt">Task script Dispatch Task</param>
        /// <param name="ewh">when tasks are complete, this signalls the manager to kill the thread.</param>
        /// <param name="isDesignMode">A design mode execution.  this flag is passed to the task so it can change its behavior</param>
        public static void ExecuteTask(DispatchMessageType dt, EventWaitHandle ewh = null, bool isDesignMode = false)
        {
            // dt.AssemblyName must match the name given to Compile or CompileVB. dt.Name is the
            // simple class name without its namespace.
            var dllName = dt.AssemblyName;
            var className = dt.Name;

            if (Compiled.ContainsKey(dllName) == false)
            {
                throw new Exception($"Missing application assembly: {dllName}");
            }
            // Writes every type name in the assembly to the trace output on each task run, before
            // the class lookup.
            foreach (var x in Compiled[dllName].GetTypes())
            {
                Trace.WriteLine($"FullName={x.FullName}");
            }
            // SingleOrDefault throws InvalidOperationException when two types in the assembly
            // share the simple name, for instance in different namespaces.
            var type = Compiled[dllName]
                .GetTypes()
                .SingleOrDefault(a => a.Name == className);

            if (type == null)
            {
                throw new Exception($"Missing class name: {className}");
            }

            IDispatchTaskScript script;

            // The cache is keyed by class name. An instance is reused only while its Type is the
            // one in the current compiled assembly, so recompiling yields a new instance on the
            // next run. A reused instance keeps its field values between runs.
            if (TaskScriptsCache.ContainsKey(className) && TaskScriptsCache[className].GetType() == type)
            {
                script = TaskScriptsCache[className];
            }
            else
            {
                script = (IDispatchTaskScript)Activator.CreateInstance(type);
                TaskScriptsCache[className] = script;
            }

            AppDomain currentDomain = null;

            try
            {
                var args = new TaskContext();
                // With no handle supplied, the script gets a fresh unsignaled manual-reset handle.
                if (ewh == null)
                {
                    args.TaskAlive = new EventWaitHandle(false, EventResetMode.ManualReset);
                }
                else
                {
                    args.TaskAlive = ewh;
                }

                args.DataMapper = new Mapper();
                args.Queue = QueueLibrary;
                args.IsDesignMode = isDesignMode;
                args.EMailService = EMailService;

                currentDomain = AppDomain.CurrentDomain;
                // The resolver is attached only while the script runs, so the script's
                // dependencies can come from Compiled or ReferencedAssemblieInstances. Removing
                // with a new delegate works because delegates to the same static method compare
                // equal.
                currentDomain.AssemblyResolve += new System.ResolveEventHandler(currentDomain_AssemblyResolve);

                script.LogEvent += script_LogEvent;
                script.Execute(args);
            }
            finally
            {
                // Script instances are cached and reused, so the handler is detached after every
                // run. Without this, each run would add another subscription and forward every log
                // message more than once.
                script.LogEvent -= script_LogEvent;

                currentDomain.AssemblyResolve -= new System.ResolveEventHandler(currentDomain_AssemblyResolve);
            }
        }

        public static object ExecuteEndpoint(DispatchMessageType dt, string content, string currentUser, bool isDesignMode)
        {
            var dllName = dt.AssemblyName;
            var className = dt.Name;

            if (Compiled.ContainsKey(dllName) == false)
            {
                throw new Exception($"Missing application assembly: {dllName}");
            }
            var type = Compiled[dllName]
                .GetTypes()
                .SingleOrDefault(a => a.Name == className);

            if (type == null)
            {
                throw new Exception($"Missing class name: {className}");
            }

            IEndpointScript script;

            // A cached endpoint instance is reused by class name alone. Names starting with
            // "__debug__" always get a new instance, which then replaces the cache entry.
            if (EndpointScriptCache.ContainsKey(className) && !className.StartsWith("__debug__"))
            {
                script = EndpointScriptCache[className];
            }
            else
            {
                BitFactory.Logging.ConfigLogger.Instance.LogInfo(LogCategory, $"Creating assembly: {className} and pinning to internal cache");
                script = (IEndpointScript)Activator.CreateInstance(type);
                EndpointScriptCache[className] = script;
            }

            AppDomain currentDomain = null;

            try
            {
                var args = new EndpointContext();
                args.DataMapper = new Mapper();
                args.Queue = QueueLibrary;
                args.Content = content;
                args.IsDesignMode = isDesignMode;
                args.User = currentUser;
                args.EMailService = EMailService;


                currentDomain = AppDomain.CurrentDomain;
                currentDomain.AssemblyResolve += new System.ResolveEventHandler(currentDomain_AssemblyResolve);

                script.LogEvent += script_LogEvent;
                // The finally block runs after Execute returns, so handlers are detached before
                // the caller sees the result.
                return script.Execute(args);
            }
            finally
            {
                script.LogEvent -= script_LogEvent;

                currentDomain.AssemblyResolve -= new System.ResolveEventHandler(currentDomain_AssemblyResolve);
            }
        }


        public static void Execute(DispatchMessageType dt, DispatchMessage m, bool isDesignMode = false)
        {
            //The message and the dispatch type are related.
            //The name of the assembly is encoded for easy access

            var dllName = dt.AssemblyName;
            var className = dt.Name;

            if (Compiled.ContainsKey(dllName) == false)
            {
                throw new Exception($"Missing application assembly: {dllName}");
            }
            
            var type = Compiled[dllName]
                .GetTypes()
                .SingleOrDefault(a => a.Name == className);

            if (type == null)
            {
                throw new Exception($"Missing class name: {className}");
            }

            IDispatchManagerScript script = null;

            if (EventScriptCache.ContainsKey(className))
            {
                script = EventScriptCache[className];
            }
            else
            {
                script = (IDispatchManagerScript)Activator.CreateInstance(type);
                BitFactory.Logging.ConfigLogger.Instance.LogDebug(LogCategory, string.Format("CreateInstance: {0}", type));
            }

            AppDomain currentDomain = null;
            BitFactory.Logging.ConfigLogger.Instance.LogDebug(LogCategory, string.Format("Retreived Compiled: {0} with haskey: {1}", dllName, script.GetHashCode()));
            try
            {
                var args = new ScriptContext(m);
                args.DataMapper = new Mapper();
                args.Queue = QueueLibrary;
                args.IsDesignMode = isDesignMode;
                args.EMailService = EMailService;

                currentDomain = AppDomain.CurrentDomain;
                currentDomain.AssemblyResolve += new System.ResolveEventHandler(currentDomain_AssemblyResolve);

                script.LogEvent += script_LogEvent;
                script.Execute(args);

                // A forced status replaces "Complete" and defers the message. With TimeToWait of 5
                // minutes at 12:00 UTC, DoNotProcessUntil becomes 12:05 UTC. If the script throws,
                // m.Status is left as it was.
                if (!string.IsNullOrEmpty(args.ForcedReturnStatus))
                {
                    m.Status = args.ForcedReturnStatus;
                    m.DoNotProcessUntil = DateTime.UtcNow.Add(args.TimeToWait);
                    return;
                }
                m.Status = "Complete";
            }
            finally
            {
                script.LogEvent -= script_LogEvent;

                currentDomain.AssemblyResolve -= new System.ResolveEventHandler(currentDomain_AssemblyResolve);
            }
        }

        /// <summary>
        /// Assembly resolution event handler which will allow us to find loaded assemblies during scriptgeneration
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        static Assembly currentDomain_AssemblyResolve(object sender, System.ResolveEventArgs args)
        {
            // Names must match exactly. Compiled scripts are checked before referenced assemblies,
            // and returning null lets the runtime's normal load failure proceed.
            if (Compiled.ContainsKey(args.Name))

                return Compiled[args.Name];
            if (ReferencedAssemblieInstances.ContainsKey(args.Name))
                return ReferencedAssemblieInstances[args.Name];
            return null;
        }

        /// <summary>
        /// Script Log Message Event based on incoming messages from the script being executed.
        /// </summary>
        public static event LogMessageHandler LogMessageEvent;


        static void script_LogEvent(object sender, ScriptLogMessageArgs e)
        {
            if (LogMessageEvent != null)
                LogMessageEvent(sender, e);
            return;
        }

        /// <summary>
        /// Compiles a Visual Basic Script assembly.
        /// </summary>
        /// <param name="assemblyName">the name of the script block will get the return from</param>
        /// <param name="statement">The script code</param>
        /// <param name="debug">true if debug</param>
        /// <returns>List of compiler errors</returns>
        public static List<CompilerError> CompileVB(string assemblyName, string statement, bool debug, string[] additionalAssemblies = null)
        {
            var errors = new List<CompilerError>();

            VBCodeProvider provider = new Microsoft.VisualBasic.VBCodeProvider();
            CompilerParameters parameters = new CompilerParameters();
            // assemblyName is used directly as the file name under the AiL folder, so any
            // extension must be part of it.
            parameters.OutputAssembly = GetAilAssemblyFolder() + assemblyName;

            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Configuration.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            parameters.ReferencedAssemblies.Add("System.Data.dll");
            parameters.ReferencedAssemblies.Add("System.Xml.dll");


            parameters.ReferencedAssemblies.Add("System.ServiceModel.dll");
            parameters.ReferencedAssemblies.Add("mscorlib.dll");
            parameters.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            
            parameters.ReferencedAssemblies.Add("Microsoft.CSharp.dll");
            parameters.ReferencedAssemblies.Add("Microsoft.VisualBasic.dll");

            parameters.ReferencedAssemblies.Add(AppDomain.CurrentDomain.BaseDirectory + "RENRITIA.Library.dll");

            foreach(var a in ReferencedAssemblies)
            {
                if(!string.IsNullOrEmpty(a))
                    parameters.ReferencedAssemblies.Add(a);
            }
            if (additionalAssemblies != null)
                parameters.ReferencedAssemblies.AddRange(additionalAssemblies);

            parameters.WarningLevel = 3;
            parameters.GenerateExecutable = false;
            parameters.CompilerOptions = "/target:library /optimize";

            parameters.GenerateInMemory = true;

            var results = provider.CompileAssemblyFromSource(parameters, statement);

            // Errors.Count includes warnings, so here a warning alone keeps the assembly out of
            // Compiled and is returned in the list.
            if (results.Errors.Count > 0)
            {
                foreach (CompilerError x in results.Errors)
                {
                    errors.Add(x);
                }
            }
            else
            {
                BitFactory.Logging.ConfigLogger.Instance.LogDebug(LogCategory, string.Format("Compiler - Built Script: {0} with haskey: {1}", results.CompiledAssembly.FullName, results.CompiledAssembly.GetHashCode()));
                // Replaces any earlier assembly of the same name, so later executions resolve
                // types from the new one.
                Compiled[assemblyName] = results.CompiledAssembly;
            }

            // The output path is recorded even when compilation failed.
            CachedFiles[assemblyName] = parameters.OutputAssembly;

            return errors;
        }
        /// <summary>
        /// Stores scripts locally in a folder called AiL
        /// </summary>
        /// <returns></returns>
        public static string GetAilAssemblyFolder()
        {
            // The path ends with a separator so a file name can be appended directly.
            // CreateDirectory does nothing if the folder already exists.
            var dir = $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}{System.IO.Path.DirectorySeparatorChar}AiL{System.IO.Path.DirectorySeparatorChar}";
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Given a database dispatch message type, this will retreive the actual script from a durable storage location.
        /// </summary>
        /// <param name="v">Instance of a dispatch message type object</param>
        /// <returns>Script definition collection</returns>
        public static ScriptDefinition GetScript(DispatchMessageType v)
        {
            ScriptDefinition script = null;

            // MessageType is compared with enum names exactly, case included. An unmatched type,
            // or a lookup that returns null, ends in ApplicationException.
            if (v.MessageType == MessageTypeEnum.Event.ToString())
                script = ScriptDefinition.GetEventScript(v);
            else if (v.MessageType == MessageTypeEnum.EventModule.ToString())
                script = ScriptDefinition.GetEventModuleScript(v);
            else if (v.MessageType == MessageTypeEnum.Endpoint.ToString())
                script = ScriptDefinition.GetEndpointScript(v);
            else if (v.MessageType == MessageTypeEnum.EndpointModule.ToString())
                script = ScriptDefinition.GetEndpointModuleScript(v);
            else if (v.MessageType == MessageTypeEnum.Task.ToString())
                script = ScriptDefinition.GetTaskScript(v);
            else if (v.MessageType == MessageTypeEnum.TaskModule.ToString())
                script = ScriptDefinition.GetTaskModuleScript(v);

            if (script == null)
                throw new ApplicationException("Cannot determine script type");
            return script;
        }

        /// <summary>
        /// Compiles a C# script into a dynamically_invokable assembly.
        /// </summary>
        /// <param name="assemblyName">Name of the script - this is the file name as well.</param>
        /// <param name="statement">the statement to compile</param>
        /// <param name="debug">true if you want stored on disk for debug purposes</param>
        /// <returns>List of compile errors</returns>
        public static List<CompilerError> Compile(string assemblyName, string statement, bool debug, string[] additionalAssemblies = null)
        {
            var errors = new List<CompilerError>();

            Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
            CompilerParameters parameters = new CompilerParameters();

            parameters.OutputAssembly = GetAilAssemblyFolder() + assemblyName;

            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            parameters.ReferencedAssemblies.Add("System.Data.dll");
            parameters.ReferencedAssemblies.Add("System.Xml.dll");
            parameters.ReferencedAssemblies.Add("mscorlib.dll");
            parameters.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            parameters.ReferencedAssemblies.Add("System.ServiceModel.dll");
            parameters.ReferencedAssemblies.Add("Microsoft.CSharp.dll");


            parameters.ReferencedAssemblies.Add(AppDomain.CurrentDomain.BaseDirectory + "RENRITIA.Library.dll");

            foreach (var reference in ReferencedAssemblies)
            {
                parameters.ReferencedAssemblies.Add(reference);
                // Each reference that exists on disk is also loaded into the current domain by
                // name. Names that are not files are still passed to the compiler.
                if (File.Exists(reference))
                    Assembly.Load(AssemblyName.GetAssemblyName(reference));
            }

            if (additionalAssemblies != null)
            {
                foreach (var ass in additionalAssemblies)
                    parameters.ReferencedAssemblies.Add(ass);
            }
            parameters.WarningLevel = 3;
            parameters.GenerateExecutable = false;
            parameters.CompilerOptions = "/target:library /optimize";

            parameters.GenerateInMemory = true;

            var results = provider.CompileAssemblyFromSource(parameters, statement);

            // HasErrors ignores warnings, so warnings alone do not keep the assembly out of
            // Compiled.
            if (results.Errors.HasErrors)
            {
                foreach (CompilerError x in results.Errors)
                {
                    errors.Add(x);
                }
            }
            else
            {
                Compiled[assemblyName] = results.CompiledAssembly;
            }

            CachedFiles[assemblyName] = parameters.OutputAssembly;

            return errors;
        }

        /// <summary>
        /// Both AssemblyReferenceFolders and AssemblyReferences must be present in appSettings; an
        /// absent key makes Split throw NullReferenceException. Folders are scanned before the
        /// individual references are loaded.
        /// </summary>
        public static void InitializeFromAppConfig()
        {

            //The AppConfig will have a section that describes how to initialize the runtim operating environment
            foreach (var folderKey in ConfigurationManager.AppSettings["AssemblyReferenceFolders"].Split(','))
            {
                BitFactory.Logging.ConfigLogger.Instance.LogDebug(LogCategory, $"Searching folder: {folderKey}");
                FindAssemblies(folderKey.Trim());
            }


            foreach (var l in ConfigurationManager.AppSettings["AssemblyReferences"].Split(','))
            {
                // An empty entry, such as one left by a trailing comma, is skipped.
                if (string.IsNullOrEmpty(l))
                    continue;

                var assName = l.Trim();

                if (File.Exists(assName))
                {
                    var an = AssemblyName.GetAssemblyName(assName);
                    ReferencedAssemblieInstances[an.FullName] = Assembly.LoadFile(assName);
                }
                // Added even when the path is not an existing file, so the compilers receive the
                // name as given.
                ReferencedAssemblies.Add(assName);
            }

            QueueLibrary = new ScriptingQueueLibrary();
            EMailService = new ScriptingEmailLibrary();


            var queueTraceFolder = ConfigurationManager.AppSettings["QueueTraceFolder"];
            // Queue tracing is on only when QueueTraceFolder has a value.
            QueueLibrary.Trace((string.IsNullOrEmpty(queueTraceFolder) == false), queueTraceFolder);

            EnumerateDataSources();
        }


        /// <summary>
        /// List of types of data source connections found when we enumerated the scriptblock location folder for datasource dll files.
        /// </summary>
        public static List<Type> ExportedTypes { get; set; }
        static void EnumerateDataSources()
        {
            // Replaced on every call. Until the first call it is null, and GetMissingType then
            // throws ArgumentNullException.
            ExportedTypes = new List<Type>();
            //Get a list of all assemblies in the bin directory that is working
            var path = AppDomain.CurrentDomain.BaseDirectory;
            // Only files in the base directory whose names end in "DataSource.dll" are examined,
            // and only exported types whose names end in "Client" are kept. A file that fails to
            // load is logged and skipped.
            foreach (var file in Directory.GetFiles(path, "*DataSource.dll"))
            {
                try
                {
                    var types = Assembly.LoadFile(file).GetExportedTypes().Where(a => a.Name.EndsWith("Client"));
                    foreach (var t in types)
                    {
                        BitFactory.Logging.ConfigLogger.Instance.LogInfo(LogCategory, $"Discovered client {t.Name} datasource");
                        ExportedTypes.Add(t);
                    }
                }catch(Exception ex)
                {
                    BitFactory.Logging.ConfigLogger.Instance.LogError(LogCategory, ex);
                }
            }

        }
        /// <summary>
        /// Gets an exported data source type by its full name
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public static Type GetMissingType(string fullName)
        {
            // Matches full names exactly and returns null when no discovered type has that name.
            return ExportedTypes.FirstOrDefault(a => a.FullName == fullName);
        }
    }
}

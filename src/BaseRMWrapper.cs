/*
 * Defines a base for process wrappers that run in three stages (condition check, execution, result
 * check), each with its own RMParameter set that arrives as XML, gets a process_state and error
 * fields, and goes back out as XML through an event. Subclasses call CreateEnvironment to fill the
 * shared static Application settings, derive the program, data and sub-folder roots, load the
 * config and open a system database connection. That method reads config_path, project_path,
 * config_login_id and config_sys_connection from m_executionParameter, so those values must be set
 * before it runs. callMethodWrapper loads a type by reflection, wires its events to handlers of
 * this class, invokes one method and records the outcome. Failures go through ProcessError, which
 * logs, marks the parameter failed and raises Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

using TORLATIX.Core;
using TORLATIX.Data;
using TORLATIX.ValvaRia.Data;
using TORLATIX.ValvaRia.Database;

namespace TORLATIX.ValvaRia.RM
{
    public class BaseRMWrapper
    {
        public const string VX_APP_ALIAS = "VXApp";
        public const string VX_TRUE_ALIAS = "true";
        public const string VX_FALSE_ALIAS = "false";

        /// <summary>
        /// Has no setter; the constructor fixes it to a new lowercase GUID string, so each instance
        /// gets its own id.
        /// </summary>
        public string ID
        {
            get { return m_ID; }
        }

        /// <summary>
        /// Replacing this object is only useful until CheckCondition(string) runs, because that
        /// method swaps in a freshly parsed parameter set.
        /// </summary>
        public RMParameter ConditionCheckParameter
        {
            get
            {
                return m_conditionCheckParameter;
            }
            set
            {
                m_conditionCheckParameter = value;
            }
        }

        public RMParameter ExecutionParameter
        {
            get
            {
                return m_executionParameter;
            }
            set
            {
                m_executionParameter = value;
            }
        }

        public RMParameter ResultCheckParameter
        {
            get
            {
                return m_resultCheckParameter;
            }
            set
            {
                m_resultCheckParameter = value;
            }
        }

        public event RMEventHandlerInitialized Initialized;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RaiseInitialized(object sender, object message)
        { 
            // Each Raise method follows the same pattern: handler exceptions are logged and
            // swallowed, so a failing subscriber never reaches the caller. In a multicast chain,
            // handlers after the one that threw are not invoked.
            try
            {
                // The delegate is copied to a local first, so a handler removed between the null
                // check and the call cannot cause a null reference.
                RMEventHandlerInitialized initialized = Initialized;

                if (initialized != null)
                    initialized(sender, message);
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                // The log position has the form module path:declaring type:method name:delegate
                // text, and the same form is used in the other Raise methods.
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name + ":" + Initialized.ToString();
                Logger.LogError(logPosition, ex);
            }
        }

        public delegate void RMEventHandlerInitialized(object sender, object message);

        public event RMEventHandlerConditionChecked ConditionChecked;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RaiseConditionChecked(object sender, object message)
        {
            try
            {
                RMEventHandlerConditionChecked conditionChecked = ConditionChecked;

                if (conditionChecked != null)
                    conditionChecked(sender, message);
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name + ":" + ConditionChecked.ToString();
                Logger.LogError(logPosition, ex);
            }
        }

        public delegate void RMEventHandlerConditionChecked(object sender, object message);

        public event RMEventHandlerProcessExecuted ProcessExecuted;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RaiseProcessExecuted(object sender, object message)
        {
            try
            {
                RMEventHandlerProcessExecuted processExecuted = ProcessExecuted;

                if (processExecuted != null)
                    processExecuted(sender, message);
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name + ":" + ProcessExecuted.ToString();
                Logger.LogError(logPosition, ex);
            } 
        }
      
        public delegate void RMEventHandlerProcessExecuted(object sender, object message);

        public event RMEventHandlerResultChecked ResultChecked;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RaiseResultChecked(object sender, object message)
        {
            try
            {
                RMEventHandlerResultChecked resultChecked = ResultChecked;

                if (resultChecked != null)
                    resultChecked(sender, message);
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name + ":" + ResultChecked.ToString();
                Logger.LogError(logPosition, ex);
            }
        }

        public delegate void RMEventHandlerResultChecked(object sender, object message);

        public event RMEventHandlerFailed Failed;

        /// <summary>
        /// Unlike the other Raise methods, this one passes an optional exception through to the
        /// subscribers. ProcessError raises Failed directly instead of calling this method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RaiseFailed(object sender, object message, Exception exception = null)
        {
            try
            {
                RMEventHandlerFailed failed = Failed;

                if (failed != null)
                    failed(sender, message, exception);
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name + ":" + Failed.ToString();
                Logger.LogError(logPosition, ex);
            }
        }

        public delegate void RMEventHandlerFailed(object sender, object message, Exception ex = null);

      
        public event RMEventHandlerMessage Message;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RaiseMessage(object sender, object message)
        {
            try
            {
                if (Message != null)
                    Message(sender, message);
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name + ":" + Message.ToString();
                Logger.LogError(logPosition, ex);
            }
        }

        public delegate void RMEventHandlerMessage(object sender, object message);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void CreateEnvironment(System.Reflection.Assembly assembly)
        {
            // These are static, process-wide settings, so every wrapper that calls
            // CreateEnvironment overwrites the values set by the others.
            TORLATIX.Core.Core.Application.Copyright = TORLATIX.ValvaRia.RM.Properties.Resources.Copyright;
            TORLATIX.Core.Core.Application.Version = TORLATIX.ValvaRia.RM.Properties.Resources.Version;

            // The program root and everything derived from it start from the folder of the
            // assembly passed in, not from the current working directory.
            TORLATIX.Core.Core.Application.Directory = Path.GetDirectoryName(assembly.Location);

            TORLATIX.Core.Core.Application.WorkstationName = System.Net.Dns.GetHostName();

            TORLATIX.Core.Core.Application.ProgramID = Guid.Empty;
            TORLATIX.Core.Core.Application.UserName = "VX";

            DirectoryInfo directory = new DirectoryInfo(TORLATIX.Core.Core.Application.Directory);

            // When the assembly sits in a subfolder of a folder named ValvaRia, that parent
            // becomes the program root. For example, ...\ValvaRia\bin gives ...\ValvaRia.
            // Otherwise the assembly folder itself is used.
            if (directory.Parent.Name.Equals("ValvaRia", StringComparison.OrdinalIgnoreCase))
            {
                m_programRoot = directory.Parent.FullName;
            }
            else
            {
                m_programRoot = TORLATIX.Core.Core.Application.Directory;
            }

            // For example, program root C:\X\ValvaRia gives
            // C:\X\ValvaRia\Resources\ValvaRia\MetaResources.
            m_metaResourcesRoot = Path.Combine(m_programRoot, Path.Combine("Resources", "ValvaRia", "MetaResources"));

            // The first line of ValvaRia2012.dat may point to a data folder. It is used only if
            // that folder exists; otherwise the data root falls back to
            // CommonApplicationData\ValvaRia.
            if (File.Exists(Path.Combine(m_programRoot, "ValvaRia2012.dat")))
            {
                StreamReader streamReader = new StreamReader(Path.Combine(m_programRoot, "ValvaRia2012.dat"));
                // Only the first line is read. For an empty file ReadLine returns null,
                // Directory.Exists(null) is false, and the CommonApplicationData fallback is used.
                string dateiPfad = streamReader.ReadLine();
                streamReader.Close();

                if (Directory.Exists(dateiPfad))
                    m_dataRoot = dateiPfad;
                else
                    m_dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValvaRia");
            }
            else
            {
                m_dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValvaRia");
            }
            // Every working folder hangs off the data root. For example, C:\ProgramData\ValvaRia
            // gives C:\ProgramData\ValvaRia\Backups. The folders are only named here, not created.
            m_backupRoot = Path.Combine(m_dataRoot, "Backups");
            m_protocolRoot = Path.Combine(m_dataRoot, "Protocols");
            m_mappingRoot = Path.Combine(m_dataRoot, "Mappings");
            m_converterRoot = Path.Combine(m_dataRoot, "Converter");
            m_masterRoot = Path.Combine(m_dataRoot, "Masters");

            m_schemaRoot = Path.Combine(m_dataRoot, "Schemata");
            m_scriptRoot = Path.Combine(m_dataRoot, "BulkScripts");
            m_reportRoot = Path.Combine(m_dataRoot, "Reports");
            
            //Config-File für VX
            string configDirectory = null;
            string configFile = null;

            try
            {
                // For example, D:\cfg\my.cfg splits into directory D:\cfg and file my.cfg. A bare
                // file name gives an empty directory, so the default Settings folder is used with
                // that name. Any exception, such as a non-string value, is swallowed and leaves
                // both parts at their defaults.
                string fullPath = (string)m_executionParameter.GetValue("config_path", null);

                if (!string.IsNullOrEmpty(fullPath))
                {
                    configDirectory = Path.GetDirectoryName(fullPath);
                    configFile = Path.GetFileName(fullPath);
                }
            }
            catch
            {}

            // When no config path was given, Settings\ValvaRia.cfg under the data root is used.
            if (string.IsNullOrEmpty(configDirectory))
            { 
                configDirectory = Path.Combine(m_dataRoot, "Settings");
            }

            if (string.IsNullOrEmpty(configFile))
            { 
                configFile = "ValvaRia.cfg";
            }

            m_config = new BaseConfig(null, configFile, configDirectory);

            //Define Project Path
            try
            {
                // An absent or failing project_path leaves the field null or empty, and the next
                // step replaces it with Projects under the data root.
                m_projectRoot = (string)m_executionParameter.GetValue("project_path", null);
            }
            catch
            {}
            
            if (string.IsNullOrEmpty(m_projectRoot))
            { 
                m_projectRoot = Path.Combine(m_dataRoot, "Projects");
            }

            // Load DatabaseConnections

            object[] settings;
            string cryptoValue;
            string loginGUID = null;
            string connectionString = null;

            try
            {
                // Both values are optional. A failing read is ignored and leaves null, which the
                // resolution loop below treats as not given.
                loginGUID = (string)m_executionParameter.GetValue("config_login_id", null);
            }
            catch { }

            try
            {
                connectionString = (string)m_executionParameter.GetValue("config_sys_connection", null);
            } 
            catch { }
            

            // This loop resolves the system connection. A login id is looked up in the config, and
            // if it has an entry, the connection string is built from that entry. That replaces
            // any config_sys_connection value. If neither source gives a string, the login stored
            // under LastConnection is taken and the loop runs again. It exits once
            // connectionString is non-empty, or when LastConnection gives no other login to try;
            // then no system connection is made.
            while (true)
            {
                if(!string.IsNullOrEmpty(loginGUID))
                {
                    settings = m_config.GetConnection(loginGUID);
                
                    if (settings.Length > 0)
                    {
                        cryptoValue = CryptoLib.DecryptString((string)settings[4]);
                        // The eight config entries are joined with semicolons, and only entry 4 is
                        // decrypted first. For example, a..h give "a;b;c;d;" + decrypted e +
                        // ";f;g;h". A non-empty entry must have at least eight elements, or the
                        // index access throws out of CreateEnvironment.
                        connectionString = ((string)settings[0] + ";" + (string)settings[1] + ";" + (string)settings[2] + ";" + (string)settings[3]
                                               + ";" + cryptoValue + ";" + (string)settings[5] + ";" + (string)settings[6] + ";" + (string)settings[7]);
                    }
                }

                if (!string.IsNullOrEmpty(connectionString))
                {
                    break;
                }

                //die LastConnection verwenden >> ggf. anzeigen und abfragen
                string lastLogin = BaseConfig.Scalar<string>(m_config.GetLogin("LastConnection"), 0);
                // The comparison with loginGUID stops the loop from retrying the same login. For
                // example, if login A has no config entry and LastConnection also names A, the
                // loop exits with no connection.
                if (string.IsNullOrEmpty(lastLogin) || lastLogin == loginGUID)
                    break;
                loginGUID = lastLogin;
                
            }
            
            ConnectionInfo connection;
            WCSchemaType schemaType;
            BulkDeleteSettings bulkDeleteSettings;

            // The resource paths are set on DataConnector even when no connection string was
            // found. They are static, so they affect every DataConnector in the process.
            DataConnector.MetaResourcePath = m_metaResourcesRoot;
            DataConnector.SchemaResourcePath = m_schemaRoot;

            if (!String.IsNullOrEmpty(connectionString))
            {
                // The schema type and bulk delete settings returned here are discarded. Without a
                // connection string, m_systemConnector and m_systemDatabase keep their earlier
                // values, which are null after the constructor.
                connection = ValvaRiaDatabaseLib.StringConnection(connectionString, out schemaType, out bulkDeleteSettings);
                m_systemConnector = new DataConnector(connection);
                m_systemDatabase = new SystemDatabase(new DataConnector(m_systemConnector, "WCSystem", true), false);
            }
        }
      
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public BaseRMWrapper(LogHelper logger)
        {
            // CryptoLib must exist before CreateEnvironment runs, because that method decrypts the
            // stored connection password entry with it.
            CryptoLib = new CryptoCoder();
            m_ID = string.Empty;

            m_conditionCheckParameter = new RMParameter();
            m_executionParameter = new RMParameter();
            m_resultCheckParameter = new RMParameter();

            m_programRoot = null;
            m_metaResourcesRoot = null;
            m_dataRoot = null;
            m_projectRoot = null;
            m_config = null;
            m_backupRoot = null;
            m_protocolRoot = null;
            m_mappingRoot = null;
            m_converterRoot = null;
            m_masterRoot = null;
            m_schemaRoot = null;
            m_scriptRoot = null;
            m_reportRoot = null;    
            m_systemConnector = null;
            m_systemDatabase = null;

            m_onProgressAndDebug = false;
            m_showProgress = null;

            m_ID = Guid.NewGuid().ToString().ToLower();
            // The logger may be null. The Logger property then creates a default LogHelper on
            // first use.
            m_log = logger;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void Initialize()
        {
            // Resets all three parameter sets to pending with empty error and info fields. The
            // execution set also gets empty connection and table keys. CheckCondition,
            // ExecuteProcess and CheckResult replace these objects, so values set here do not
            // survive those calls.
            m_conditionCheckParameter.SetValue("process_state", ProcessState.pending.ToString());
            m_conditionCheckParameter.SetValue("error_description", string.Empty);
            m_conditionCheckParameter.SetValue("additional_information", string.Empty);

            m_executionParameter.SetValue("process_state", ProcessState.pending.ToString());
            m_executionParameter.SetValue("error_description", string.Empty);
            m_executionParameter.SetValue("additional_information", string.Empty);
            m_executionParameter.SetValue("source_connection", string.Empty);

            m_executionParameter.SetValue("destin_connection", string.Empty);
            m_executionParameter.SetValue("source_table", string.Empty);
            m_executionParameter.SetValue("destin_table", string.Empty);

            m_resultCheckParameter.SetValue("process_state", ProcessState.pending.ToString());
            m_resultCheckParameter.SetValue("error_description", string.Empty);
            m_resultCheckParameter.SetValue("additional_information", string.Empty);

        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void CheckCondition(string xmlParameter)
        {
            try
            {
                // If parsing the XML throws, the field keeps the previous object, and the catch
                // below marks that older object as failed.
                m_conditionCheckParameter = new RMParameter(xmlParameter);

                // The base implementation does no work between processing and done. Overriding
                // classes place their checks between these two states.
                m_conditionCheckParameter.SetValue("process_state", ProcessState.processing.ToString());
                m_conditionCheckParameter.SetValue("error_description", "");

                m_conditionCheckParameter.SetValue("process_state", ProcessState.done.ToString());
                m_conditionCheckParameter.SetValue("error_description", string.Empty);
               
                RaiseConditionChecked(this, m_conditionCheckParameter.ToXml());
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name;
                ProcessError(m_conditionCheckParameter, logPosition, ex);
            }
            finally
            {
                
            }
        }
      
        /// <summary>
        /// The parameterless stage overloads are empty hooks for subclasses; the base class runs no
        /// work in them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void CheckCondition()
        {
          
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void ExecuteProcess(string xmlParameter)
        {
            try
            {
                // The new parameter set replaces m_executionParameter, so a later
                // CreateEnvironment call reads its config and connection values from this XML.
                m_executionParameter = new RMParameter(xmlParameter);

                m_executionParameter.SetValue("process_state", ProcessState.processing.ToString());
                m_executionParameter.SetValue("error_description", "");

                m_executionParameter.SetValue("process_state", ProcessState.done.ToString());
                m_executionParameter.SetValue("error_description", "");

                RaiseProcessExecuted(this, m_executionParameter.ToXml());
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name;
                ProcessError(m_executionParameter, logPosition, ex);
            }
            finally
            {
                
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void ExecuteProcess()
        {

        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void CheckResult(string xmlParameter)
        {
            try
            {
                //Execution-Parameter
                m_resultCheckParameter = new RMParameter(xmlParameter);

                //Bearbeitungsstatus setzen und in den Parameterlisten hinterlegen
                m_resultCheckParameter.SetValue("process_state", ProcessState.processing.ToString());
                m_resultCheckParameter.SetValue("error_description", "");

                // As in the other stages, the state moves straight from processing to done, and
                // the resulting XML is handed to ResultChecked subscribers.
                m_resultCheckParameter.SetValue("process_state", ProcessState.done.ToString());
                m_resultCheckParameter.SetValue("error_description", "");

                RaiseResultChecked(this, m_resultCheckParameter.ToXml());
            }
            catch (Exception ex)
            {
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name;
                ProcessError(m_resultCheckParameter, logPosition, ex);
            }
            finally
            { 

            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void CheckResult()
        {

        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected RMParameter callMethodWrapper(string nameOfDLL, string nameOfClass, string nameOfMethod, List<object> parameter, Dictionary<string,string> events)
        {
            Assembly executingAssembly;
            //Execution-Parameter
            RMParameter executionParameter = new RMParameter();

            executionParameter.SetValue("additional_information", String.Empty);
            executionParameter.SetValue("process_state", ProcessState.processing.ToString());

            try
            {
                if (!string.IsNullOrEmpty(nameOfDLL))
                {
                    // An empty DLL name means the class is looked up in the assembly that contains
                    // this wrapper. Assembly.LoadFile expects an absolute path.
                    executingAssembly = Assembly.LoadFile(nameOfDLL);
                }
                else
                {
                    executingAssembly = Assembly.GetExecutingAssembly();
                }
                
                // With throwOnError set, an unknown class throws here, and the outer catch records
                // "Exception while initialize method".
                Type typedClass = executingAssembly.GetType(nameOfClass, true);
                // The class needs a public parameterless constructor. GetMethod below looks up a
                // public method by name, so overloaded names throw an ambiguity error, and a
                // missing name leads to a failure caught by the outer catch.
                object instance = System.Activator.CreateInstance(typedClass, null);

                MethodInfo typedMethod = typedClass.GetMethod(nameOfMethod);
                ParameterInfo[] paramInfo = typedMethod.GetParameters();

                // GetUpperBound(0) is the parameter count minus one, so this compares counts only,
                // not types. For example, two declared parameters and a list of two give 1 == 1. A
                // method with no parameters and an empty list give -1 == -1.
                if (paramInfo.GetUpperBound(0) == parameter.Count - 1)
                {
                    try 
                    {
                        // Each entry maps an event name on the target class to the name of a
                        // private instance method declared in BaseRMWrapper itself, such as
                        // RMHandler1. The handler must match the event's delegate signature, or
                        // CreateDelegate throws and the stage fails with "add event handler".
                        foreach (KeyValuePair<string, string> item in events)
                        {
                            EventInfo eventInfo = typedClass.GetEvent(item.Key);
                            Type delegateType = eventInfo.EventHandlerType;

                            MethodInfo delegateEventHandler = typeof(BaseRMWrapper).GetMethod(item.Value, BindingFlags.NonPublic | BindingFlags.Instance);

                            Delegate @event = Delegate.CreateDelegate(
                                        delegateType, this, delegateEventHandler);

                            MethodInfo eventAdder = eventInfo.GetAddMethod();
                            object[] arguments = new object[] { @event };
                            eventAdder.Invoke(instance, arguments);
                        }
                        
                        try
                        {
                            // The return value is stored as is, so a void method leaves null. When
                            // the target throws, reflection wraps the exception in a
                            // TargetInvocationException, and the recorded message is that
                            // wrapper's.
                            executionParameter.SetValue("additional_information", typedMethod.Invoke(instance, parameter.ToArray()));
                            
                            executionParameter.SetValue("process_state", ProcessState.done.ToString());
                        }
                        catch (Exception ex)
                        {
                            executionParameter.SetValue("additional_information", "Exception while invoking method: " + ex.Message + "; " + buildMethodInfo(nameOfMethod, paramInfo));
                            executionParameter.SetValue("process_state", ProcessState.failed.ToString());
                        }

                    }
                    catch (Exception ex)
                    {
                        executionParameter.SetValue("additional_information", "Exception while trying to add event handler: " + ex.Message);
                        executionParameter.SetValue("process_state", ProcessState.failed.ToString());
                    }
                  
                    
                }
                else
                {
                    // A count mismatch records the expected signature, for example "void
                    // Run(System.String name, System.Int32 count)", so the caller can see what the
                    // method expects.
                    executionParameter.SetValue("additional_information", buildMethodInfo(nameOfMethod, paramInfo));
                    executionParameter.SetValue("process_state", ProcessState.failed.ToString());
                }
            }
            catch (Exception ex)
            {
                executionParameter.SetValue("additional_information", "Exception while initialize method: " + ex.Message);
                executionParameter.SetValue("process_state", ProcessState.failed.ToString());
            }

            // Appending "" turns a null state into an empty string before the comparison.
            // ProcessError then overwrites additional_information with its own composed text,
            // which includes the earlier reason as the exception message.
            if (executionParameter.GetValue("process_state", null) + "" == ProcessState.failed.ToString())
            { 
                if(executionParameter.GetValue("additional_information", null) == null)
                    executionParameter.SetValue("additional_information", "");

                executionParameter.SetValue("error_description", "");
                var method = MethodBase.GetCurrentMethod();
                var logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name;

                ProcessError(executionParameter, logPosition, new Exception(executionParameter.GetValue("additional_information", null) + ""));
            }

            return executionParameter;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string buildMethodInfo(string nameOfMethod, ParameterInfo[] paramInfo)
        {
            string strParameter = String.Empty;
            string strReturn = "void";

            foreach (ParameterInfo info in paramInfo)
            {
                if (info.IsRetval)
                {
                    strReturn = info.ParameterType.ToString();
                }
                else
                {
                    strParameter = strParameter + ", " + info.ParameterType.ToString() + " " + info.Name;
                }
            }
            if (strParameter.Length > 2)
            {
                strParameter = strParameter.Substring(2);
            }

            return strReturn + " " + nameOfMethod + "(" + strParameter + ")";     
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RMHandler1(object sender, object message)
        {
            Console.WriteLine("RMHandler1" + sender.ToString() + ">>" + (string)message);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RMHandler2(object sender, object message)
        {
            Console.WriteLine("RMHandler2" + sender.ToString() + ">>" + (string)message);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void DOSBoxProgress(object sender, string text, System.Drawing.Color foreColor, System.Drawing.FontStyle style, int option)
        {
            WinApi.ConsoleDebugger.WriteSpecial(text, foreColor, System.Drawing.Color.Black);
        }

        #region Logging
        /// <summary>
        /// Created in the constructor and used by CreateEnvironment to decrypt connection settings.
        /// </summary>
        public CryptoCoder CryptoLib;

        protected string m_ID;
        protected RMParameter m_conditionCheckParameter;
        protected RMParameter m_executionParameter;
        protected RMParameter m_resultCheckParameter;

        /// <summary>
        /// States are stored as their member names, for example "failed". callMethodWrapper
        /// compares these strings, so renaming a member changes both the stored values and the
        /// comparison.
        /// </summary>
        public enum ProcessState
        {
            created,
            pending,
            processing,
            done,
            failed,
            removed,
            disabled,
            skipped
        }

        /// <summary>
        /// All the root paths, the config and the system connection stay null until
        /// CreateEnvironment fills them.
        /// </summary>
        protected string m_programRoot;
        protected string m_metaResourcesRoot;
        protected string m_dataRoot;
        protected string m_projectRoot;
        protected BaseConfig m_config;

        protected string m_backupRoot;
        protected string m_protocolRoot;

        protected string m_mappingRoot;
        protected string m_converterRoot;
        protected string m_masterRoot;
        protected string m_schemaRoot;
        protected string m_scriptRoot;
        protected string m_reportRoot;

        protected DataConnector m_systemConnector;
        protected SystemDatabase m_systemDatabase;

        protected bool m_onProgressAndDebug;
        protected Core_ShowProgress m_showProgress;

        /// <summary>
        /// Reads and writes through Logger, so touching this property creates the default logger if
        /// none was passed in.
        /// </summary>
        public bool LogDebugInfo 
        {
            get
            {
                return Logger.LogDebugInfo;
            }
            set
            {
                Logger.LogDebugInfo = value;
            }
        }

        private LogHelper m_log;

        protected LogHelper Logger
        {
            get
            {
                // Created lazily with fixed names, so a wrapper constructed with a null logger
                // still logs.
                if (m_log == null)
                    m_log = new LogHelper("BaseRMWrapper", "BaseRMWrapper", false);
                return m_log;
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected string ProcessError(RMParameter parameter, string logPosition, Exception ex)
        {
            string errorMessage = logPosition + "; Message: " + ex.Message + "; Exception: " + ex.InnerException; 
            
            Logger.LogError(logPosition, ex);
            
            parameter.SetValue("additional_information", errorMessage);
            parameter.SetValue("process_state", ProcessState.failed.ToString());
            parameter.SetValue("error_description", "Bearbeitung abgebrochen.");

            try
            {
                RMEventHandlerFailed failedEvent = Failed;

                if (failedEvent != null)
                {
                    failedEvent(this, parameter.ToXml(), ex);
                }
            }
            catch (Exception e)
            {
                var method = MethodBase.GetCurrentMethod();
                logPosition = method.Module.FullyQualifiedName + ":" + method.ReflectedType + ":" + method.Name + ":" + Failed.ToString();

                errorMessage = logPosition + "; Message: " + e.Message + "; Exception: " + e.InnerException;
                
                Logger.LogError(logPosition, e);
            }
            return errorMessage; 
        }
        #endregion

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected virtual string ExtractProjectName(string path)
        {
            string projectName = Path.GetFileNameWithoutExtension(path);

            if (projectName != null && projectName.Length > 18 && projectName[17] == '-')
            {
                projectName = projectName.Substring(18);
            }
            return projectName;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected virtual string ExtractNewDatabaseName(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected virtual string ExtractProjectPath(string path)
        {
            string projectName = Path.GetFileNameWithoutExtension(path);
            
            return Path.Combine(Path.GetDirectoryName(path), projectName);
        }
    }
}

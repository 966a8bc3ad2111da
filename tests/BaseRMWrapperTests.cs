/*
 * Exercises BaseRMWrapper: the phase calls and their events, failure on malformed XML, the public
 * raisers, resolution of the system connection by CreateEnvironment, calls made through
 * callMethodWrapper, and the path and progress helpers. TestWrapper is a subclass that opens
 * protected members to the tests. Target is the class callMethodWrapper loads by assembly file and
 * full type name. Capture swaps Console.Out for the length of one action, so assertions can read
 * what was printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace TORLATIX.ValvaRia.RM.Tests
{
    /// <summary>
    /// A step as a subclass writes it, reaching the protected members.
    /// </summary>
    public class TestWrapper : BaseRMWrapper
    {
        public TestWrapper() : base(null) { }

        public void Environment() { CreateEnvironment(typeof(TestWrapper).Assembly); }
        /// <summary>
        /// Joins the schema of the system database's connector and the system connector's
        /// connection string, so a single string comparison checks both.
        /// </summary>
        public string Connection { get { return m_systemDatabase.Connector.Schema + ":" + m_systemConnector.Connection.ConnectionString; } }
        public string ProjectRoot { get { return m_projectRoot; } }
        public string DataRoot { get { return m_dataRoot; } }
        public RMParameter Call(string method, params object[] arguments)
        {
            // The dictionary maps Target's event "Progress" to the handler name "RMHandler1"; the
            // call test expects that name and the event text prefixed with ">>" on the console.
            return callMethodWrapper(typeof(Target).Assembly.Location, typeof(Target).FullName, method, new List<object>(arguments),
                new Dictionary<string, string> { { "Progress", "RMHandler1" } });
        }
        /// <summary>
        /// Returns project name, new database name and project path, in that order.
        /// </summary>
        public string[] Paths(string path) { return new[] { ExtractProjectName(path), ExtractNewDatabaseName(path), ExtractProjectPath(path) }; }
        public void Progress(string text) { DOSBoxProgress(this, text, System.Drawing.Color.Red, System.Drawing.FontStyle.Regular, 0); }
    }

    /// <summary>
    /// A class that callMethodWrapper loads from this assembly's file.
    /// </summary>
    public class Target
    {
        /// <summary>
        /// Typed with the wrapper's own message delegate so the wrapper can attach a handler to it.
        /// </summary>
        public event BaseRMWrapper.RMEventHandlerMessage Progress;

        public string Join(string a, int b)
        {
            // Raised without a null check, so this line needs callMethodWrapper to have attached a
            // handler to the event named in its dictionary.
            Progress(this, "joining");
            return a + b;
        }

        /// <summary>
        /// Lets the tests see how an exception thrown inside the invoked method is reported.
        /// </summary>
        public void Fail()
        {
            throw new InvalidOperationException("broken");
        }
    }

    public class BaseRMWrapperTests
    {
        private static string Xml(string key, string value)
        {
            var p = new RMParameter();
            p.SetValue(key, value);
            return p.ToXml();
        }

        private static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            // The finally restores the old writer even when the action throws, so later tests keep
            // the real console.
            try { action(); } finally { Console.SetOut(old); }
            return writer.ToString();
        }

        [Fact]
        public void PhasesRaiseTheirEventsWithTheirXml()
        {
            var wrapper = new BaseRMWrapper(null);
            var events = new List<string>();
            // Each handler parses the event message as RMParameter XML and reads "phase", which
            // shows that every event carries the XML its phase was given.
            wrapper.ConditionChecked += (s, m) => events.Add("condition " + new RMParameter((string)m).GetValue("phase"));
            wrapper.ProcessExecuted += (s, m) => events.Add("execution " + new RMParameter((string)m).GetValue("phase"));
            wrapper.ResultChecked += (s, m) => events.Add("result " + new RMParameter((string)m).GetValue("phase"));
            wrapper.Failed += (s, m, e) => events.Add("failed");

            wrapper.Initialize();
            // Initialize alone leaves the execution state at "pending"; the phase calls below move
            // it on.
            Assert.Equal("pending", wrapper.ExecutionParameter.GetValue("process_state"));
            wrapper.CheckCondition(Xml("phase", "1"));
            wrapper.ExecuteProcess(Xml("phase", "2"));
            wrapper.CheckResult(Xml("phase", "3"));

            // The events fire in call order, one per phase, with phase values 1, 2 and 3.
            Assert.Equal(new[] { "condition 1", "execution 2", "result 3" }, events);
            foreach (RMParameter p in new[] { wrapper.ConditionCheckParameter, wrapper.ExecutionParameter, wrapper.ResultCheckParameter })
                Assert.Equal("done", p.GetValue("process_state"));
        }

        [Fact]
        public void MalformedXmlFailsThePhase()
        {
            var wrapper = new BaseRMWrapper(null);
            var failed = new List<Exception>();
            wrapper.Failed += (s, m, e) => failed.Add(e);
            wrapper.Initialize();

            // Unparsable XML must not throw out of the call; it is reported through Failed and the
            // phase's parameter set.
            wrapper.ExecuteProcess("<not xml");

            Assert.Single(failed);
            Assert.Equal("failed", wrapper.ExecutionParameter.GetValue("process_state"));
            // The error_description holds this fixed text, not the parser's message.
            Assert.Equal("Bearbeitung abgebrochen.", wrapper.ExecutionParameter.GetValue("error_description"));
        }

        [Fact]
        public void RaisersReachTheirHandlersAndLogAThrowingOne()
        {
            var wrapper = new BaseRMWrapper(null);
            var seen = new List<object>();
            wrapper.Initialized += (s, m) => seen.Add(m);
            wrapper.Message += (s, m) => seen.Add(m);
            wrapper.Failed += (s, m, e) => seen.Add(e.Message);
            // This handler throws, to show the raiser stops the exception from reaching the
            // caller.
            wrapper.ConditionChecked += (s, m) => { throw new InvalidOperationException(); };

            wrapper.RaiseInitialized(this, "init");
            wrapper.RaiseMessage(this, "note");
            wrapper.RaiseFailed(this, "x", new Exception("oops"));
            wrapper.RaiseConditionChecked(this, "swallowed");

            // Failed handlers get the exception, whose message "oops" is recorded; the throwing
            // ConditionChecked handler adds nothing and the test goes on.
            Assert.Equal(new object[] { "init", "note", "oops" }, seen);
        }

        [Fact]
        public void CreateEnvironmentResolvesTheSystemConnection()
        {
            string dir = Servers.Temp();
            string config = Path.Combine(dir, "test.cfg");
            // The stub CryptoCoder reads a stored field as Base64 of UTF-8, so the fifth field
            // decrypts to "plain".
            string secret = Convert.ToBase64String(Encoding.UTF8.GetBytes("plain"));
            // Eight fields under login L1, plus a LastConnection login naming L1 for the case
            // where no login ID is given.
            File.WriteAllText(config, "<Config><Connection ID=\"L1\"><Field>a</Field><Field>b</Field><Field>c</Field><Field>d</Field><Field>" + secret
                + "</Field><Field>f</Field><Field>g</Field><Field>h</Field></Connection><Login Name=\"LastConnection\"><Value>L1</Value></Login></Config>");

            // ExecuteProcess runs before Environment so the parameter set holding config_path and
            // the other values exists when the environment is built.
            Func<Dictionary<string, string>, TestWrapper> run = values =>
            {
                var p = new RMParameter();
                p.SetValue("config_path", config);
                foreach (var item in values) p.SetValue(item.Key, item.Value);
                var wrapper = new TestWrapper();
                wrapper.ExecuteProcess(p.ToXml());
                wrapper.Environment();
                return wrapper;
            };

            // L1 exists in the file, so its stored fields joined with ";" win over
            // config_sys_connection, and project_path becomes the project root.
            var withLogin = run(new Dictionary<string, string> { { "config_login_id", "L1" }, { "config_sys_connection", "other" }, { "project_path", dir } });
            Assert.Equal("WCSystem:a;b;c;d;plain;f;g;h", withLogin.Connection);
            Assert.Equal(dir, withLogin.ProjectRoot);
            // Application.Directory becomes the folder of the assembly handed to
            // CreateEnvironment.
            Assert.Equal(Path.GetDirectoryName(typeof(TestWrapper).Assembly.Location), TORLATIX.Core.Core.Application.Directory);
            Assert.False(string.IsNullOrEmpty(TORLATIX.Core.Core.Application.Version));

            // An unknown login ID falls back to config_sys_connection as the connection string;
            // without project_path the root is the data root's Projects folder.
            var withString = run(new Dictionary<string, string> { { "config_login_id", "unknown" }, { "config_sys_connection", "sys" } });
            Assert.Equal("WCSystem:sys", withString.Connection);
            Assert.Equal(Path.Combine(withString.DataRoot, "Projects"), withString.ProjectRoot);

            // With no login ID the value of the LastConnection login, L1, is used.
            Assert.Equal("WCSystem:a;b;c;d;plain;f;g;h", run(new Dictionary<string, string>()).Connection);

            // A LastConnection login without a stored connection, or none at all, leaves the wrapper without one.
            foreach (string content in new[] { "<Config><Login Name=\"LastConnection\"><Value>L9</Value></Login></Config>", "<Config/>" })
            {
                File.WriteAllText(config, content);
                // Only checks that the call returns within ten seconds when no connection can be
                // found; the wrapper's fields are not read.
                Assert.True(System.Threading.Tasks.Task.Run(() => run(new Dictionary<string, string>())).Wait(10000));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CallMethodWrapperInvokesAndReportsFailures()
        {
            var wrapper = new TestWrapper();
            var failed = new List<Exception>();
            wrapper.Failed += (s, m, e) => failed.Add(e);

            RMParameter result = null;
            // Join("x", 1) succeeds: its return value "x1" is stored as additional_information and
            // the state is "done".
            string output = Capture(() => result = wrapper.Call("Join", "x", 1));
            Assert.Equal("done", result.GetValue("process_state"));
            Assert.Equal("x1", result.GetValue("additional_information"));
            Assert.Contains("RMHandler1", output);
            Assert.Contains(">>joining", output);
            Assert.Empty(failed);

            // A call whose arguments fit no overload fails, and the method's signature is reported
            // in additional_information.
            result = wrapper.Call("Join", "x");
            Assert.Equal("failed", result.GetValue("process_state"));
            Assert.Contains("Join(System.String a, System.Int32 b)", (string)result.GetValue("additional_information"));

            result = wrapper.Call("Fail");
            Assert.Equal("failed", result.GetValue("process_state"));
            // The signature mismatch and the thrown exception each raise Failed once, giving two.
            Assert.Equal(2, failed.Count);
        }

        [Fact]
        public void PathHelpersAndProgress()
        {
            var wrapper = new TestWrapper();
            string folder = Path.Combine("data", "projects");
            // The 17-letter prefix and its hyphen are cut from the name; the database name is the
            // file name without ".db", and the project path joins the folder with that name.
            Assert.Equal(new[] { "Main", "ABCDEFGHIJKLMNOPQ-Main", Path.Combine(folder, "ABCDEFGHIJKLMNOPQ-Main") },
                wrapper.Paths(Path.Combine(folder, "ABCDEFGHIJKLMNOPQ-Main.db")));
            // With a short part before the hyphen the whole file name, less ".db", stays as the
            // name.
            Assert.Equal("Short-Main", wrapper.Paths("Short-Main.db")[0]);

            // DOSBoxProgress writes the text to the console.
            Assert.Contains("working", Capture(() => wrapper.Progress("working")));
        }
    }
}

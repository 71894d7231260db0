/*
 * Builds a throwaway test station in a temp folder and drives the program in-process as an
 * operator would. The constructor makes a fresh git repository, rebuilds its databases from the
 * SQL scripts and points the settings at helper Python processes. It then moves the working folder
 * there and captures console output into Printed. Start runs the program's entry point on an STA
 * thread and waits for its window, and the screen helpers read and click controls through that
 * window's thread. Dispose kills the helpers and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace EOLTester.Tests
{
    /// <summary>
    /// The station as stubs/run.sh sets it up, in a git checkout of its own at master: product.db and the
    /// result database from data/, the settings pointed at the current meter and device server stand-ins.
    /// The program itself is started by Start(), through its entry point.
    /// </summary>
    public sealed class Station : IDisposable
    {
        /// <summary>
        /// The folder above this source file, found through the compile-time caller path, so it is
        /// the checkout the tests were built from.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourcePath()), ".."));
        public readonly string Root = Path.Combine(Path.GetTempPath(), "eol-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One free loopback port, written into the settings and handed to the server process.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly StringWriter Printed = new StringWriter();
        public Thread Program { get; private set; }
        readonly List<Process> _standIns = new List<Process>();

        public Station()
        {
            // A single shell chain, so any failing step stops the rest and Sh throws. Copied
            // databases and CSV files are deleted and rebuilt from the .sql scripts. The UPDATE
            // points the meter port, server address and the fws and label paths inside Root, and
            // the commit plus checkout -B leaves a clean master branch.
            Sh($"git init -q {Root} && cp -r {Repo}/data {Repo}/stubs {Repo}/.gitignore {Root} && cd {Root} && rm -f data/*.db data/*.csv && mkdir -p stubs/bin" +
               " && sqlite3 data/product.db < data/product.sql && sqlite3 data/result.db < data/result.sql" +
               $" && sqlite3 data/product.db \"UPDATE init_eol_tester SET uart_current_ranger_port = '{Root}/stubs/bin/meter', server_api_address = 'http://127.0.0.1:{Port}/api/'," +
               " fws_path = 'stubs/fws', label_template_path_id = 'stubs/labels/id.lbx', label_template_path_error = 'stubs/labels/error.lbx'\"" +
               " && git add -A && " + Git("commit -qm station") + " && git checkout -q -B master");
            // From here on, relative paths such as stubs/board.txt resolve against Root, for the
            // whole process.
            Environment.CurrentDirectory = Root;
            // The meter helper counts as up once stubs/bin/meter exists; the server counts as up
            // once a TCP connect to Port succeeds.
            StartStandIn($"stubs/meter.py {Root}/stubs/board.txt {Root}/stubs/bin/meter", () => File.Exists("stubs/bin/meter"));
            StartStandIn($"stubs/server.py {Port}", () => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } });
            // Every Console write, such as a printed label line, lands in Printed; it is
            // synchronized because the program writes from its own thread.
            Console.SetOut(TextWriter.Synchronized(Printed));
        }

        public void Start()
        {
            // WinForms windows need a single-threaded apartment, which must be set before the
            // thread starts.
            Program = new Thread(() => typeof(StateMachine).Assembly.EntryPoint.Invoke(null, null));
            Program.SetApartmentState(ApartmentState.STA);
            Program.Start();
            // Reads the private singleton field instead of GUI.Inst, since Inst would create a
            // window on this test thread.
            WaitFor(() => typeof(GUI).GetField("singletonObj", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) != null, "the program's window");
        }

        #region The screen, as the operator sees and uses it

        public T OnScreen<T>(Func<T> read)
        {
            // Once the handle exists, reads are marshalled to the program's thread through Invoke;
            // before that they run directly.
            return GUI.Inst.IsHandleCreated ? (T)GUI.Inst.Invoke(read) : read();
        }

        public T Find<T>(string name) where T : Control
        {
            // Searches only the window's direct children and throws unless exactly one control has
            // the name.
            return (T)GUI.Inst.Controls.Find(name, false).Single();
        }

        public string Instruction => OnScreen(() => Find<Label>("labelInstruction").Text);

        public void WaitForInstruction(string text, int seconds = 60)
        {
            WaitFor(() => Instruction == text, "instruction: " + text, seconds);
        }

        public void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                    throw new TimeoutException($"Waited for {what}; on screen: {Instruction}");
                // Polls every 100 ms, running the condition on the test thread.
                Thread.Sleep(100);
            }
        }

        public void Click(string text)
        {
            Button button = null;
            // Waits until a visible, enabled button with exactly this text exists on either side,
            // so a click never hits a disabled or relabelled button.
            WaitFor(() => (button = OnScreen(() => new[] { "buttonLeft", "buttonRight" }.Select(Find<Button>)
                .FirstOrDefault(b => b.Visible && b.Enabled && b.Text == text))) != null, "button " + text);
            // PerformClick raises Click, which the window forwards as LeftButtonPressed or
            // RightButtonPressed.
            GUI.Inst.Invoke(new Action(button.PerformClick));
        }

        public void Pick(string item)
        {
            GUI.Inst.Invoke(new Action(() =>
            {
                var comboBox = Find<ComboBox>("comboBox");
                comboBox.SelectedItem = item;
                // Setting SelectedItem from code does not raise SelectionChangeCommitted, so the
                // protected method is called by reflection, as a user choice would trigger it.
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(comboBox, new object[] { EventArgs.Empty });
            }));
        }
        #endregion

        #region The stand-ins and the databases

        /// <summary>Sets a value of the board behind the stand-ins; null takes it off the board.</summary>
        public void SetBoard(string key, string value)
        {
            // Drops every line starting with "key=", so repeats collapse into one line appended at
            // the end, e.g. "voltage=3.3".
            var lines = File.ReadAllLines("stubs/board.txt").Where(line => !line.StartsWith(key + "="));
            File.WriteAllLines("stubs/board.txt", value == null ? lines : lines.Append(key + "=" + value));
        }

        /// <summary>A message as the device sends it to the device server.</summary>
        public void Post(int deviceId, string status, double latitude, double longitude, int signalStrength)
        {
            // Invariant formatting keeps decimal points whatever the culture, so 47.5 stays 47.5;
            // doubled braces write literal braces.
            string json = FormattableString.Invariant($"{{\"deviceId\": {deviceId}, \"status\": \"{status}\", \"latitude\": {latitude}, \"longitude\": {longitude}, \"signalStrength\": {signalStrength}}}");
            using (var client = new HttpClient())
                client.PostAsync($"http://127.0.0.1:{Port}/receive/internetMessage", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        public string Sql(string database, string query)
        {
            // The 5000 ms busy timeout lets the query wait while the program holds the database.
            return Sh($"sqlite3 -cmd \".timeout 5000\" {database} \"{query}\"").Trim();
        }

        public static string Git(string command)
        {
            // Supplies a git identity on the command line, so commits work without any global
            // config.
            return "git -c user.name=EOL -c user.email=eol@localhost " + command;
        }

        public static string Sh(string command)
        {
            // Wraps the command in single quotes for bash -c, turning each inner ' into '\''; echo
            // 'a' becomes 'echo '\''a'\'''.
            var process = Process.Start(new ProcessStartInfo("bash", "-c '" + command.Replace("'", "'\\''") + "'")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            });
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit throws with the command and its standard error; otherwise the
            // untrimmed output is returned.
            if (process.ExitCode != 0)
                throw new Exception($"{command} failed: {error}");
            return output;
        }

        void StartStandIn(string arguments, Func<bool> isUp)
        {
            _standIns.Add(Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false }));
            // Each process gets 10 seconds to come up before a TimeoutException stops the
            // constructor.
            WaitFor(isUp, arguments, 10);
        }

        static int FreePort()
        {
            // Port 0 makes the OS pick a free port, which is read back before the listener is
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string SourcePath([CallerFilePath] string path = "")
        {
            return path;
        }
        #endregion

        public void Dispose()
        {
            foreach (var standIn in _standIns)
                standIn.Kill();
            // Leaves Root before deleting it.
            Environment.CurrentDirectory = Repo;
            Sh($"rm -rf {Root}");
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class OrderAttribute : Attribute
    {
        /// <summary>
        /// InOrder reads the number from this constructor argument, so the attribute needs no
        /// field.
        /// </summary>
        public OrderAttribute(int number) { }
    }

    /// <summary>Runs the tests of a class in the order their Order attributes give: they share one station.</summary>
    public class InOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Each test needs exactly one Order attribute or Single throws; lower numbers run
            // first, and OrderBy keeps ties in their given order.
            return testCases.OrderBy(testCase => (int)testCase.TestMethod.Method.GetCustomAttributes(typeof(OrderAttribute).AssemblyQualifiedName).Single().GetConstructorArguments().Single());
        }
    }
}

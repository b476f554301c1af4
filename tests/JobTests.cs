/*
 * Drives the launcher end to end on loopback port 4000 and checks the log file it writes and the
 * engine process it starts or ends. Most tests build a TrayContext, poll with WaitFor until
 * Program.EngineAlive or some log text holds, then click tray menu items found by their label
 * through reflection on private fields. Some tests put a shell script first on PATH so that
 * netstat or notepad.exe resolve to it, and they restore PATH and delete the folder in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Port 4000 is fixed, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace McBrowserLauncher.Tests
{
    public class JobTests
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The tests read this log, delete it and pre-fill it, so it is the main way they see what
        /// the launcher did.
        /// </summary>
        private static readonly string LogPath = Path.Combine(BaseDir, "data", "logs", "mcbrowser.log");
        /// <summary>
        /// The launcher writes this prefix when it starts its own engine; tests count it or check
        /// that it is absent.
        /// </summary>
        private const string StartLine = "==== McBrowser v1.3.27 iniciando motor";

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test and leaves no
        /// log and no rotated copy behind.
        /// </summary>
        public JobTests()
        {
            // File.Delete throws when the folder is missing, so the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.Delete(LogPath);
            File.Delete(LogPath + ".1");
        }

        [Fact]
        public void Start_RotatesLog_StartsEngine_SecondLaunchStartsNone_ExitStopsEngine()
        {
            // The log is one byte over 5 MiB (5,242,881 bytes), so startup must move it whole to
            // ".1" and begin a fresh log with the start line.
            File.WriteAllText(LogPath, new string('x', 5 * 1024 * 1024 + 1));
            TrayContext tray = new TrayContext();
            try
            {
                Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(LogPath + ".1").Length);
                Assert.True(WaitFor(() => Program.EngineAlive(500)));
                Assert.True(WaitFor(() => ReadLog().Contains("[motor] Abriendo el panel: http://127.0.0.1:4000/")));
                Assert.StartsWith(StartLine, ReadLog());
                Assert.Contains("[motor] Escuchando en http://127.0.0.1:4000/", ReadLog());

                // Job 2: a launch while the engine answers starts no second engine.
                Click(new TrayContext(), "Salir de McBrowser");
                // The second TrayContext found an answering engine, so the log must still hold
                // exactly one start line.
                Assert.Single(Lines(), l => l.StartsWith(StartLine));
                Assert.True(Program.EngineAlive(2000));
            }
            finally { Click(tray, "Salir de McBrowser"); }
            // Runs after the finally exit click, so the engine must have stopped answering.
            Assert.False(Program.EngineAlive(2000));
        }

        [Fact]
        public void Restart_EndsLeftoverEngine_FoundInSpanishNetstat_StartsOwnWithoutBrowser()
        {
            // CommandFirstOnPath changes PATH for the whole process, so the old value is kept here
            // to restore it.
            string path = Environment.GetEnvironmentVariable("PATH");
            // A Spanish Windows prints ESCUCHANDO for LISTENING.
            string binDir = CommandFirstOnPath("netstat", "PATH=\"" + path + "\" netstat \"$@\" | sed s/LISTENING/ESCUCHANDO/");
            // This engine runs outside the launcher, so the tray below finds the port served by a
            // process it did not start.
            Process leftover = StartEngineStandIn();
            TrayContext tray = null;
            try
            {
                Assert.True(WaitFor(() => Program.EngineAlive(500)));
                tray = new TrayContext();
                Assert.DoesNotContain(StartLine, ReadLog());

                Click(tray, "Reiniciar motor");
                Assert.True(leftover.WaitForExit(5000));
                // Restart must get the leftover PID from the altered netstat output, end it and
                // log that PID.
                Assert.Contains("[INFO] Liberando puerto 4000 (PID " + leftover.Id + ")", ReadLog());
                Assert.True(WaitFor(() => Program.EngineAlive(500)));
                // The engine prints whether it opens the panel before it serves a health request.
                Assert.True(WaitFor(() => ReadLog().Contains("\"GET /api/health")));
                // The health request is already logged, so the missing panel line means this
                // engine will not open one.
                Assert.DoesNotContain("[motor] Abriendo el panel", ReadLog());
            }
            finally
            {
                if (tray != null) Click(tray, "Salir de McBrowser");
                if (!leftover.HasExited) leftover.Kill();
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(binDir, true);
            }
        }

        [Fact]
        public void EngineEndingByItself_IsLogged()
        {
            TrayContext tray = new TrayContext();
            try
            {
                Assert.True(WaitFor(() => Program.EngineAlive(500)));
                // Ends the launcher's own engine through its private field rather than the menu,
                // so only the launcher's own exit handling can write the stop line.
                Field<Process>(tray, "engine").Kill();
                Assert.True(WaitFor(() => ReadLog().Contains("==== Motor detenido (código ")));
            }
            finally { Click(tray, "Salir de McBrowser"); }
        }

        [Fact]
        public void ViewLog_CreatesMissingLog_AndOpensItInNotepad()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // A unique file where the fake notepad.exe records the arguments it received.
            string record = Path.Combine(Path.GetTempPath(), "mcb-notepad-" + Guid.NewGuid().ToString("N"));
            string binDir = CommandFirstOnPath("notepad.exe", "echo \"$@\" > \"" + record + "\"");
            TrayContext tray = new TrayContext();
            try
            {
                Assert.True(WaitFor(() => Program.EngineAlive(500)));
                // The log is deleted while the engine runs, so the menu item itself must recreate
                // it.
                File.Delete(LogPath);
                Click(tray, "Ver registro (log)");
                Assert.True(File.Exists(LogPath));
                Assert.True(WaitFor(() => File.Exists(record) && File.ReadAllText(record).Length > 0));
                // Trim removes the newline that echo adds, leaving just the path that was passed.
                Assert.Equal(LogPath, File.ReadAllText(record).Trim());
            }
            finally
            {
                Click(tray, "Salir de McBrowser");
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(binDir, true);
                File.Delete(record);
            }
        }

        [Fact]
        public void PortHeldByAnotherProgram_GivesPortBlockedError()
        {
            // The test process holds the port with a plain TCP listener, so EngineAlive cannot
            // succeed on it.
            TcpListener holder = new TcpListener(IPAddress.Loopback, 4000);
            holder.Start();
            // The launcher runs as its own process, so it is killed in finally rather than exited
            // through a menu.
            Process launcher = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDir, "McBrowserLauncher.exe") + "\"")
            {
                UseShellExecute = false
            });
            try
            {
                // A 40 second wait is allowed here instead of the default 20 seconds.
                Assert.True(WaitFor(() => ReadLog().Contains("[ERROR] El puerto 4000 sigue ocupado"), 40000));
                Assert.DoesNotContain(StartLine, ReadLog());
            }
            finally
            {
                launcher.Kill();
                launcher.WaitForExit(5000);
                holder.Stop();
            }
        }

        [Fact]
        public void EngineAlive_CountsOnlyHttp200()
        {
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:4000/");
            server.Start();
            try
            {
                // Only one request is accepted, and it is answered with 503.
                server.BeginGetContext(ar =>
                {
                    HttpListenerContext context = server.EndGetContext(ar);
                    context.Response.StatusCode = 503;
                    context.Response.Close();
                }, null);
                // A server that answers with a status other than 200 must not count as a live
                // engine.
                Assert.False(Program.EngineAlive(2000));
            }
            finally { server.Close(); }
        }

        // ------------------------------------------------------------------ helpers
        private static Process StartEngineStandIn()
        {
            // Starts main.py from the output folder with the bundled Python runtime.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(BaseDir, "runtime", "python.exe"), "-X utf8 main.py")
            {
                WorkingDirectory = BaseDir,
                UseShellExecute = false
            };
            // This variable is set only in this child's environment.
            psi.EnvironmentVariables["MCB_NO_BROWSER"] = "1";
            return Process.Start(psi);
        }

        /// <summary>Writes a shell script named name into a new folder put first on PATH, and returns the folder.</summary>
        private static string CommandFirstOnPath(string name, string script)
        {
            string binDir = Path.Combine(Path.GetTempPath(), "mcb-bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(binDir);
            // The script gets a shell line and is marked executable, so PATH lookups can run it as
            // a program.
            File.WriteAllText(Path.Combine(binDir, name), "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", "+x \"" + Path.Combine(binDir, name) + "\"").WaitForExit();
            // Later child processes inherit this PATH, which is how the launcher picks up the
            // script.
            Environment.SetEnvironmentVariable("PATH", binDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return binDir;
        }

        private static void Click(TrayContext context, string text)
        {
            // Single throws when no item or more than one item has the label, so a wrong label
            // fails the test.
            Field<NotifyIcon>(context, "tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text).PerformClick();
        }

        private static T Field<T>(TrayContext context, string name)
        {
            // GetField returns null for an unknown name, so a wrong name fails here with a null
            // reference.
            return (T)typeof(TrayContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
        }

        private static string ReadLog()
        {
            // A missing log reads as empty text, so Contains checks fail normally instead of
            // throwing.
            if (!File.Exists(LogPath)) return "";
            // Sharing ReadWrite and Delete lets this read run while the launcher or engine keeps
            // the log open.
            using (FileStream fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(fs))
                return reader.ReadToEnd();
        }

        private static string[] Lines()
        {
            return ReadLog().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        private static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            // One more check after the timeout still counts a condition that became true during
            // the last 200 ms sleep.
            return condition();
        }
    }
}

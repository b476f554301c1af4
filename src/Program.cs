/*
 * A system-tray launcher that keeps one instance per session, starts a bundled Python engine that
 * serves a local web panel, and opens that panel in the default browser. Main takes a named mutex;
 * a second instance only opens the panel and quits. TrayContext builds the tray menu, probes the
 * health URL to see whether an engine already answers, frees port 4000 from a leftover Python
 * process, and then starts the engine. The engine's stdout and stderr go to a shared log file. The
 * exiting and restarting flags, together with the engine field, let the exit handler tell a
 * deliberate stop from a crash.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace McBrowserLauncher
{
    /// <summary>McBrowser v1.3.27 — lanzador con icono en la bandeja del sistema.</summary>
    internal static class Program
    {
        /// <summary>
        /// The panel and health URLs must share the host and port that FreePort4000 and
        /// Port4000Owner check, which is 4000.
        /// </summary>
        internal const string PanelUrl = "http://127.0.0.1:4000/";
        internal const string HealthUrl = "http://127.0.0.1:4000/api/health";

        [STAThread]
        private static void Main()
        {
            // This is set by the Mutex constructor and is true only when this call created the
            // mutex, which makes this process the session's first launcher.
            bool onlyInstance;
            Mutex mutex;
            try
            {
                // The "Local\" prefix limits the mutex to the current logon session. Passing true
                // for initial ownership makes the creating process hold it until it is disposed.
                mutex = new Mutex(true, "Local\\McBrowserLauncher_v1", out onlyInstance);
            }
            catch (UnauthorizedAccessException)
            {
                // If the mutex exists but cannot be opened, another launcher is assumed to be
                // running, so only the panel is opened.
                OpenPanel();
                return;
            }

            using (mutex)
            {
                if (!onlyInstance)
                {
                    OpenPanel();
                    return;
                }

                // CatchException sends exceptions thrown on the UI thread to the ThreadException
                // handler below, so the tray keeps running instead of the process ending.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) =>
                {
                    // The exception is logged before the dialog is shown, so the log entry is
                    // written even when the dialog cannot be shown.
                    LogUnexpected(e.Exception);
                    try
                    {
                        MessageBox.Show(
                            "Ocurrió un problema inesperado en McBrowser:\n\n" + e.Exception.Message +
                                "\n\nSi el panel no responde, usa «Reiniciar motor» (clic derecho en el icono de McBrowser junto al reloj). El detalle quedó en «Ver registro (log)».",
                            "McBrowser", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch { }
                };

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Run blocks until TrayContext calls ExitThread, or until the process is ended by
                // Environment.Exit.
                Application.Run(new TrayContext());
                // This keeps the mutex reachable until the message loop ends, so the
                // single-instance lock stays held for the launcher's whole lifetime.
                GC.KeepAlive(mutex);
            }
        }

        internal static void OpenPanel()
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            // Failures are ignored because this is also the fallback path of Main.
            try { Process.Start(new ProcessStartInfo(PanelUrl) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Errores del lanzador/bandeja que no mata el proceso (red, iconos, notificaciones).</summary>
        internal static void LogUnexpected(Exception ex)
        {
            try
            {
                // This uses the same data\logs\mcbrowser.log path that TrayContext writes to, so
                // launcher errors and engine output end up in one file.
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "mcbrowser.log"),
                    "[ERROR] Excepción no prevista en el lanzador " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + ex + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Prueba de salud rápida del motor; sin proxy para evitar falsos negativos.</summary>
        internal static bool EngineAlive(int timeoutMs)
        {
            // Any exception, including a WebException for a non-success status, a timeout or a
            // refused connection, yields false, and only status 200 counts as alive.
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(HealthUrl);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// The tray icon owns the engine process for its whole life. Menu handlers and the constructor
    /// run on the UI thread, while OnEngineExited and the output callbacks run on other threads and
    /// share logPath under logLock.
    /// </summary>
    internal sealed class TrayContext : ApplicationContext
    {
        /// <summary>
        /// An engine exit with this code is treated as the port being blocked, and the launcher
        /// shows the blocked-port message and ends.
        /// </summary>
        private const int PortInUseExitCode = 98;
        private const int EngineStartAttempts = 3;
        private const int EngineRetryDelayMs = 1500;

        private readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// This holds the current engine process. StopEngine sets it to null before killing, which
        /// is how OnEngineExited recognizes a deliberate stop.
        /// </summary>
        private Process engine;
        private readonly object logLock = new object();
        private bool exiting;
        private bool restarting;
        private string logPath;

        public TrayContext()
        {
            string logDir = Path.Combine(baseDir, "data", "logs");
            try { Directory.CreateDirectory(logDir); } catch { }
            logPath = Path.Combine(logDir, "mcbrowser.log");
            // Rotation runs once per launch, before anything is written to the log.
            RotateLog();

            string icoPath = Path.Combine(baseDir, "ui", "assets", "mcbrowser.ico");
            try
            {
                // If the icon file is missing or cannot be loaded, the generic application icon is
                // used so the tray entry is still visible.
                tray.Icon = File.Exists(icoPath) ? new Icon(icoPath) : SystemIcons.Application;
            }
            catch { tray.Icon = SystemIcons.Application; }
            tray.Text = "McBrowser v1.3.27";

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem openItem = new ToolStripMenuItem("Abrir McBrowser", null, (s, e) => Program.OpenPanel());
            openItem.Font = new Font(openItem.Font, FontStyle.Bold);
            menu.Items.Add(openItem);
            menu.Items.Add(new ToolStripMenuItem("Reiniciar motor", null, (s, e) => RestartEngine()));
            menu.Items.Add(new ToolStripMenuItem("Ver registro (log)", null, (s, e) => OpenLog()));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Salir de McBrowser", null, (s, e) => ExitApp()));
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => Program.OpenPanel();
            tray.Visible = true;

            // ¿Ya está corriendo McBrowser? entonces solo abrimos el panel
            for (int i = 0; i < EngineStartAttempts; i++)
            {
                if (Program.EngineAlive(EngineRetryDelayMs))
                {
                    Program.OpenPanel();
                    return;
                }
            }

            // A port held by something that cannot be freed makes the engine unable to bind, so
            // the launcher stops here with a message.
            if (!FreePort4000())
            {
                ShowPortBlocked();
                return;
            }

            StartEngine(openBrowser: true);
        }

        private void ShowPortBlocked()
        {
            Log("[ERROR] El puerto 4000 sigue ocupado por un proceso que Windows no puede cerrar.");
            MessageBox.Show(
                "McBrowser no puede iniciar porque el puerto 4000 quedó bloqueado por un proceso anterior que Windows no logra cerrar.\n\n" +
                "Reinicia la PC y vuelve a abrir McBrowser.",
                "McBrowser", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Setting exiting first keeps the exit handler silent while the process shuts down.
            // Environment.Exit ends the process without returning to the message loop.
            exiting = true;
            tray.Visible = false;
            tray.Dispose();
            Environment.Exit(1);
        }

        // ------------------------------------------------------------------ motor
        private string FindPython()
        {
            // The bundled runtime folder is checked before a .venv folder, and pythonw.exe before
            // python.exe in each, so the windowless interpreter wins when both exist. The result
            // is null when none of the four files exists.
            string[] candidates = new string[] {
                Path.Combine(baseDir, "runtime", "pythonw.exe"),
                Path.Combine(baseDir, "runtime", "python.exe"),
                Path.Combine(baseDir, ".venv", "Scripts", "pythonw.exe"),
                Path.Combine(baseDir, ".venv", "Scripts", "python.exe")
            };
            foreach (string path in candidates) if (File.Exists(path)) return path;
            return null;
        }

        private void StartEngine(bool openBrowser)
        {
            string python = FindPython();
            if (python == null)
            {
                MessageBox.Show(
                    "La instalación de McBrowser está incompleta (falta la carpeta runtime).\n\n" +
                    "Vuelve a descargar el instalador desde https://descargas.example",
                    "McBrowser", MessageBoxButtons.OK, MessageBoxIcon.Error);
                tray.Visible = false;
                Environment.Exit(1);
                return;
            }
            // The -X utf8 option turns on Python's UTF-8 mode. The working directory is the base
            // directory so that the relative main.py resolves there.
            ProcessStartInfo psi = new ProcessStartInfo(python, "-X utf8 main.py")
            {
                WorkingDirectory = baseDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Unbuffered output makes each line reach the log callbacks as soon as it is printed,
            // rather than when a buffer fills.
            psi.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
            // Turning off user site-packages and removing PYTHONPATH and PYTHONHOME keeps the
            // bundled interpreter from picking up packages or a home set elsewhere on the machine.
            psi.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
            psi.EnvironmentVariables.Remove("PYTHONPATH");
            psi.EnvironmentVariables.Remove("PYTHONHOME");
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            // These variables are only passed to main.py. MCB_NO_BROWSER is set for restarts,
            // where RestartEngine opens the panel itself.
            psi.EnvironmentVariables["MCB_LAUNCHER"] = "1";
            if (!openBrowser) psi.EnvironmentVariables["MCB_NO_BROWSER"] = "1";

            Exception lastError = null;
            for (int attempt = 1; attempt <= EngineStartAttempts; attempt++)
            {
                try
                {
                    // Each attempt builds a fresh Process with its own handlers. Start can throw
                    // before the process exists, so the object is not reused.
                    engine = new Process();
                    engine.StartInfo = psi;
                    engine.EnableRaisingEvents = true;
                    // Null Data marks the end of a stream, so only real lines are logged.
                    engine.OutputDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
                    engine.ErrorDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
                    engine.Exited += OnEngineExited;
                    Log("==== McBrowser v1.3.27 iniciando motor: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
                    engine.Start();
                    engine.BeginOutputReadLine();
                    engine.BeginErrorReadLine();
                    if (openBrowser)
                    {
                        tray.ShowBalloonTip(4000, "McBrowser está activo",
                            "Sigue funcionando en la bandeja (junto al reloj). Clic derecho en el icono para abrir o salir.",
                            ToolTipIcon.Info);
                    }
                    return;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    lastError = ex;
                    // 5: acceso denegado (Defender/antivirus). 32: archivo en uso. Reintentar puede pasar al antivirus.
                    Log("[ERROR] No se pudo iniciar el motor (intento " + attempt + " de " + EngineStartAttempts +
                        ", código " + ex.NativeErrorCode + "): " + ex);
                    // At most three attempts are made. For example, codes 5, 5 and 32 give two
                    // sleeps of 1500 ms, about 3 seconds, before the failure dialog. Any other
                    // code stops at once.
                    if ((ex.NativeErrorCode == 5 || ex.NativeErrorCode == 32) && attempt < EngineStartAttempts)
                    {
                        Thread.Sleep(EngineRetryDelayMs);
                        continue;
                    }
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Log("[ERROR] No se pudo iniciar el motor: " + ex);
                    break;
                }
            }

            // This runs only when no attempt returned. The dialog names the interpreter as its
            // folder plus file name, such as runtime\pythonw.exe.
            MessageBox.Show(
                "No se pudo iniciar el motor de McBrowser (" + Path.GetFileName(Path.GetDirectoryName(python)) +
                "\\" + Path.GetFileName(python) + ").\n\n" +
                "Si el detalle dice «Acceso denegado», casi siempre es el antivirus: revisa su historial de " +
                "protección o cuarentena, permite McBrowser y luego usa «Reiniciar motor» (clic derecho en el " +
                "icono de McBrowser junto al reloj).\n\n" +
                "Detalle técnico: " + (lastError != null ? lastError.Message : "desconocido"),
                "McBrowser", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It reads the code from the process that exited, since
        /// StopEngine may already have cleared the engine field or a restart replaced it.
        /// </summary>
        private void OnEngineExited(object sender, EventArgs e)
        {
            int code = 0;
            // If the exit code cannot be read, 0 is logged.
            try { code = ((Process)sender).ExitCode; } catch { }
            Log("==== Motor detenido (código " + code + ") ====");
            // Exits caused by quitting or restarting are expected, so no warning is shown for
            // them. A process that is no longer the engine was stopped on purpose, even when its
            // event comes after restarting was cleared.
            if (exiting || restarting || sender != engine) return;
            if (code == PortInUseExitCode)
            {
                ShowPortBlocked();
                return;
            }
            // This is reached only when the current engine exits on its own with a code other than
            // PortInUseExitCode.
            tray.ShowBalloonTip(6000, "McBrowser se detuvo",
                "El motor se cerró inesperadamente. Usa 'Reiniciar motor' o revisa el registro.",
                ToolTipIcon.Warning);
        }

        private void RestartEngine()
        {
            // The flag stays set while StopEngine kills the old process, so its exit event adds no
            // crash warning.
            restarting = true;
            StopEngine();
            if (!FreePort4000())
            {
                restarting = false;
                ShowPortBlocked();
                return;
            }
            restarting = false;
            StartEngine(openBrowser: false);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // This polls up to 40 times. Each probe waits at most 500 ms and is followed by a
                // 250 ms sleep, so the panel opens within about 30 seconds even if the engine
                // never answers.
                for (int i = 0; i < 40; i++)
                {
                    if (Program.EngineAlive(500)) break;
                    Thread.Sleep(250);
                }
                Program.OpenPanel();
            });
        }

        private void StopEngine()
        {
            // Taking a local copy and clearing the field first makes a second call a no-op. It
            // also means the old process's Exited event finds sender different from engine.
            Process p = engine;
            engine = null;
            if (p == null) return;
            try
            {
                if (!p.HasExited)
                {
                    // taskkill /T /F force-ends the whole process tree, so children started by the
                    // engine are stopped too. Kill is the fallback if the parent survives.
                    RunHidden("taskkill", "/PID " + p.Id + " /T /F", 8000);
                    if (!p.HasExited) p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch { }
        }

        /// <summary>Cierra el proceso Python que quedó usando el puerto 4000 (p. ej. un McBrowser previo).</summary>
        private bool FreePort4000()
        {
            // A PID of 0 means that netstat showed no listener on port 4000.
            int pid = Port4000Owner();
            if (pid == 0) return true;
            try
            {
                Process p = Process.GetProcessById(pid);
                string name = p.ProcessName.ToLowerInvariant();
                // Only a python or pythonw process is killed. Any other owner is left running, and
                // the polling below then decides whether the port frees up.
                if (name == "python" || name == "pythonw")
                {
                    Log("[INFO] Liberando puerto 4000 (PID " + pid + ")");
                    p.Kill();
                    p.WaitForExit(3000);
                }
            }
            catch (Exception ex) { Log("[AVISO] No se pudo cerrar el PID " + pid + " que ocupa el puerto 4000: " + ex.Message); }
            // This makes ten checks 300 ms apart, about 3 seconds plus the netstat run time each
            // check takes, for the socket to be released before the port is reported as blocked.
            for (int i = 0; i < 10; i++)
            {
                if (Port4000Owner() == 0) return true;
                Thread.Sleep(300);
            }
            return false;
        }

        private static int Port4000Owner()
        {
            // An empty string from RunHidden on failure yields no lines, so the result is 0, the
            // same as a free port.
            string output = RunHidden("netstat", "-aon -p TCP", 6000);
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.Trim();
                // Splitting on null separators with RemoveEmptyEntries splits on any whitespace,
                // which absorbs netstat's column padding.
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // TCP 127.0.0.1:4000 0.0.0.0:0 LISTENING 1234
                // The state word is translated on localized Windows, so a listening socket is
                // told by its foreign address, whose port is 0.
                if (parts.Length >= 5 && parts[1].EndsWith(":4000") && parts[2].EndsWith(":0"))
                {
                    int pid;
                    // The PID is taken from the last column. Only PIDs above 4 are returned, and 0
                    // is kept as the no-owner result.
                    if (int.TryParse(parts[parts.Length - 1], out pid) && pid > 4) return pid;
                }
            }
            return 0;
        }

        private static string RunHidden(string file, string args, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (Process p = Process.Start(psi))
                {
                    // Stdout is read to the end before waiting, so a full output pipe cannot block
                    // the child while the parent waits for it to exit.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(timeoutMs);
                    return output;
                }
            }
            catch { return ""; }
        }

        // ------------------------------------------------------------------ registro
        private void OpenLog()
        {
            try
            {
                // An empty file is created when none exists, so Notepad always has an existing
                // file to open. The path is quoted so that spaces in it survive.
                if (!File.Exists(logPath)) File.WriteAllText(logPath, "");
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + logPath + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        private void RotateLog()
        {
            try
            {
                // Above 5 MiB, the current log becomes mcbrowser.log.1 and replaces any older
                // backup, so at most one backup is kept.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 5 * 1024 * 1024)
                {
                    string old = logPath + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(logPath, old);
                }
            }
            catch { }
        }

        private void Log(string line)
        {
            // Output and error callbacks arrive on separate threads, so the lock keeps their lines
            // from interleaving in the same append.
            lock (logLock)
            {
                try { File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false)); }
                catch { }
            }
        }

        private void ExitApp()
        {
            // exiting is set before StopEngine so that the killed engine's exit event is ignored.
            exiting = true;
            StopEngine();
            tray.Visible = false;
            tray.Dispose();
            // ExitThread ends the message loop started by Application.Run with this context, and
            // Main then returns and releases the mutex.
            ExitThread();
            Application.Exit();
        }
    }
}

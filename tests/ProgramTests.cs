/*
 * Runs the program's Main on an STA thread against Node stub servers and checks the result through
 * the stub's printed output, the log file and the store. StandIn starts a stub and talks to it,
 * ProgramFixture starts the program once for all tests and stores a token, and WaitFor polls each
 * condition. The tests share that program, so each one acts on the state the earlier ones left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Velsavo.Lib;
using Velsavo.Lib.DB;
using Velsavo.Lib.Entity;
using Velsavo.Lib.Log;
using Xunit;

namespace Velsavo.Tests
{
    // stubs/server.js on a port of its own; it prints what it sees and sends each line written to it.
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Climbs four folders from the test output directory to the stub folder.
        /// </summary>
        public static string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/");
        public List<string> output = new List<string>();
        private Process node;

        public StandIn(int port, string version)
        {
            // Braces are doubled for string.Format and quotes escaped, so the company JSON reaches
            // node as one argument. After it come the version to report and the file served as the
            // setup.
            ProcessStartInfo info = new ProcessStartInfo("node", string.Format("server.js \"{{\\\"nome\\\":\\\"Alfa\\\"}}\" {0} server.js", version));
            info.WorkingDirectory = stubs;
            info.EnvironmentVariables["PORT"] = port.ToString();
            info.UseShellExecute = false;
            info.RedirectStandardInput = info.RedirectStandardOutput = true;
            node = Process.Start(info);
            // The handler runs on another thread, hence the lock. Data is null when the stream
            // ends, and Count skips those lines.
            node.OutputDataReceived += (_, e) => { lock (output) output.Add(e.Data); };
            node.BeginOutputReadLine();
            // The constructor fails unless the stub prints a line with "ouvindo" within six
            // seconds.
            ProgramTests.WaitFor(() => Count("ouvindo") > 0);
        }

        public int Count(string text)
        {
            lock (output) return output.FindAll(line => line != null && line.Contains(text)).Count;
        }

        public void Send(string line)
        {
            node.StandardInput.WriteLine(line);
        }

        public void Dispose()
        {
            node.Kill();
        }
    }

    // The program as `Velsavo.exe token=` starts it, beside an older copy, and then a token saved as the window saves it.
    public class ProgramFixture : IDisposable
    {
        public StandIn server = new StandIn(18090, "1.0.0.0");
        public FormVelsavo form;
        public Process olderCopy;
        public bool connectedWithoutToken;

        public ProgramFixture()
        {
            if (Directory.Exists(VelsavoDB.folder))
            {
                Directory.Delete(VelsavoDB.folder, true);
            }
            File.Delete(LogUtil.file);
            Settings.server = "127.0.0.1:18090";
            string copy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Velsavo");
            // A copy of sleep, named like the program and running for 60 seconds, plays the older
            // copy that the start is expected to close.
            File.Copy("/bin/sleep", copy, true);
            olderCopy = Process.Start(copy, "60");

            // Main is not public, so reflection finds it. The "token=" argument carries no value.
            MethodInfo main = typeof(FormVelsavo).Assembly.GetType("Velsavo.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Thread ui = new Thread(() => main.Invoke(null, new object[] { new[] { "token=" } }));
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            FieldInfo running = typeof(ProgramWS).GetField("_form", BindingFlags.NonPublic | BindingFlags.Static);
            // ProgramWS's private _form turning non-null marks the form as handed to the socket
            // code.
            ProgramTests.WaitFor(() => running.GetValue(null) != null);
            form = (FormVelsavo)running.GetValue(null);
            // Six seconds pass with no token, and the stub must have seen no connection in that
            // time.
            Thread.Sleep(6000);
            connectedWithoutToken = server.Count("conectado") > 0;
            form.SetTokenGPO("abc");
            ProgramTests.WaitFor(() => server.Count("conectado, token abc") > 0);
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class ProgramTests : IClassFixture<ProgramFixture>
    {
        private ProgramFixture program;

        public ProgramTests(ProgramFixture program)
        {
            this.program = program;
        }

        internal static void WaitFor(Func<bool> condition, int seconds = 6)
        {
            // Polls every 100 ms and asserts once more at the end, so a condition still false
            // after the deadline fails the test. The default six seconds means about 60 checks.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private static string Log()
        {
            return File.ReadAllText(LogUtil.file);
        }

        [Fact]
        public void StartClosesOlderCopyStaysInBackgroundAndConnectsOnceATokenIsStored()
        {
            Assert.True(program.olderCopy.HasExited);
            Assert.False(program.form.Visible);
            Assert.False(program.connectedWithoutToken);
            Assert.Equal("abc", VelsavoDB.Read("token"));
        }

        [Fact]
        public void EmpresaconfigIsStoredShownInTheTrayAndLoggedAsSent()
        {
            // The content is a JSON string holding JSON, so its quotes are escaped twice. The test
            // waits for the whole line to show up in the log before it checks the results.
            string message = "{\"command\":\"empresaconfig\",\"content\":\"{\\\"nome\\\":\\\"Beta\\\"}\"}";
            program.server.Send(message);
            WaitFor(() => Log().Contains(message));
            Assert.Equal("Beta", Empresa.current.nome);
            Assert.Equal("{\"nome\":\"Beta\"}", VelsavoDB.Read("empresa"));
            Assert.Equal("Beta", program.form.tray.Text);
        }

        [Fact]
        public void AutoupdateDownloadsTheSetupOnlyWhenTheServerHasANewerVersion()
        {
            string setup = Path.Combine(Path.GetTempPath(), "VelsavoSetup.exe");
            File.Delete(setup);
            program.server.Send("{\"command\":\"autoupdate\",\"equal\":1}");
            WaitFor(() => Log().Contains("\"equal\":1"));
            Assert.False(File.Exists(setup));

            using (StandIn newer = new StandIn(18091, "9.0"))
            {
                // Update URLs read from now on reach the second stub, which reports 9.0, while the
                // command still comes from the first.
                Settings.server = "127.0.0.1:18091";
                program.server.Send("{\"command\":\"autoupdate\",\"newer\":1}");
                WaitFor(() => Log().Contains("\"newer\":1"));
                Settings.server = "127.0.0.1:18090";
            }
            Assert.Equal(File.ReadAllText(StandIn.stubs + "server.js"), File.ReadAllText(setup));
        }

        [Fact]
        public void MessageThatIsNotAnObjectEndsTheConnectionThenSettingsAreFetchedAndItReconnects()
        {
            program.server.Send("{\"command\":\"empresaconfig\",\"content\":\"{\\\"nome\\\":\\\"Gama\\\"}\"}");
            WaitFor(() => Empresa.current?.nome == "Gama");
            // This local value was never sent by the server, so only a fresh fetch can bring back
            // Gama.
            Empresa.UpdateConfig("{\"nome\":\"Local\"}");
            // A JSON array is sent where an object is expected. The test expects an
            // InvalidCastException in the log, a dropped connection and a second connection with
            // token abc.
            program.server.Send("[1]");
            WaitFor(() => Log().Contains("InvalidCastException"));
            WaitFor(() => Empresa.current.nome == "Gama" && program.form.tray.Text == "Gama", 15);
            WaitFor(() => program.server.Count("conectado, token abc") == 2);
        }
    }
}

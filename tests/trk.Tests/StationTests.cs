/*
 * End-to-end tests that run the built trk.dll with dotnet beside the python api and dispenser
 * scripts in a fresh temporary folder. They drive the dispenser through its standard input and
 * read what each process prints. Run wraps one child process: it gathers stdout and stderr into
 * one buffer, which wait polls for expected text, and pause freezes the process with SIGSTOP and
 * SIGCONT. The main test starts the processes in a fixed order, then checks the API calls, the
 * dispenser commands and the log files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace trk.Tests
{
    // The built program, run against stubs/api.py and stubs/dispenser.py
    // in a scratch folder, as the README starts them.
    public class StationTests
    {
        /// <summary>
        /// Five levels up from the bin/&lt;configuration&gt;/&lt;framework&gt; output folder is the
        /// repository root, where the stubs folder lies.
        /// </summary>
        static readonly string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

        class Run : IDisposable
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();

            public Run(string dir, string program, string arguments, int proxyPort = 0)
            {
                var start = new ProcessStartInfo(program, arguments)
                {
                    WorkingDirectory = dir,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // startTrk passes the api script's port here, so HTTP requests that trk sends
                // through the environment's proxy reach api.py; the python processes get port 0.
                start.Environment["http_proxy"] = "http://127.0.0.1:" + proxyPort;
                process = Process.Start(start);
                // Both streams write into one buffer from other threads, so every access to it
                // takes the lock.
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public string Output { get { lock (output) return output.ToString(); } }

            public void send(string line) => process.StandardInput.WriteLine(line);

            // Waits until text stands in the output the given number of times.
            public void wait(string text, int times = 1)
            {
                var watch = Stopwatch.StartNew();
                // Splitting on text gives one piece more than the number of occurrences, so the
                // loop ends once text has appeared at least times times; with times 2 and one
                // occurrence the length is 2 and the wait goes on. After 30 seconds the assertion
                // fails and shows the whole output.
                while (Output.Split(text).Length <= times)
                {
                    Assert.True(watch.Elapsed.TotalSeconds < 30, "no \"" + text + "\" in:\n" + Output);
                    System.Threading.Thread.Sleep(100);
                }
            }

            // Stops the process for a while, as a dispenser that falls silent.
            public void pause(int milliseconds)
            {
                // Relies on the kill command, so it needs a Unix system.
                Process.Start("kill", "-STOP " + process.Id).WaitForExit();
                System.Threading.Thread.Sleep(milliseconds);
                Process.Start("kill", "-CONT " + process.Id).WaitForExit();
            }

            /// <summary>
            /// Kill(true) ends the whole process tree; the using declarations in the tests call it
            /// when their scope ends.
            /// </summary>
            public void Dispose() => process.Kill(true);
        }

        static int freePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Run startTrk(string dir, int apiPort) =>
            new Run(dir, "dotnet", Path.Combine(AppContext.BaseDirectory, "trk.dll"), apiPort);

        /// <summary>
        /// Each run gets its own folder, which holds the COM1 socket and the Logs tree.
        /// </summary>
        static string scratch() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "trk-" + Guid.NewGuid())).FullName;

        [Fact]
        public void fuelsEachPaidOrderAfterANozzleLift()
        {
            string dir = scratch();
            int port = freePort();
            using var api = new Run(dir, "python3", $"{stubs}/api.py {port} {stubs}/station.json");
            api.wait("api: http://127.0.0.1:" + port);
            using var trk = startTrk(dir, port);
            // trk starts before the dispenser script, so it first reports COM1 as busy; the status
            // line awaited next shows it connects once the script is up.
            trk.wait("COM1 занят");
            using var dispenser = new Run(dir, "python3", $"{stubs}/dispenser.py {stubs}/station.json");
            trk.wait("id: 1 address: 2 nozle: down status: create volume: 0");
            // The test expects this 1.5 second freeze to outlast trk's read timeout, so trk prints
            // the SocketException that ReadByte throws.
            dispenser.pause(1500);
            trk.wait("SocketException");

            dispenser.send("up 1");
            api.wait("end-transaction?id=1&");
            api.wait("update-status?id=11&nozle=up", 2);
            dispenser.send("down 1");
            api.wait("update-status?id=11&nozle=down", 2);
            dispenser.send("up 1");
            api.wait("end-transaction?id=2&");
            // Address 2 is polled after its nozzle is lifted, but the checks below require that it
            // is never authorised and never gets a 200 answer to get-status.
            dispenser.send("up 2");
            api.wait("get-status?id_trk_address=12&", 2);

            Assert.Contains("update-status?id=11&nozle=up -> {\"status\": 200}", api.Output);
            Assert.Contains("COM1 адрес 1: цена 45.50\nCOM1 адрес 1: доза 1.30\nCOM1 адрес 1: санкционирование\n", dispenser.Output);
            Assert.Contains("COM1 адрес 1: цена 52.10\nCOM1 адрес 1: доза 0.75\nCOM1 адрес 1: санкционирование\n", dispenser.Output);
            Assert.Matches("set-fuel-volume\\?id=1&.*id_trk_address=11 -> {\"status\": 200}", api.Output);
            Assert.Matches("end-transaction\\?id=1&.*\"status\": 3, \"volume\": 1.3}", api.Output);
            Assert.Matches("end-transaction\\?id=2&.*\"status\": 3, \"volume\": 0.75}", api.Output);
            Assert.DoesNotContain("адрес 2: санкционирование", dispenser.Output);
            Assert.DoesNotContain("get-status?id_trk_address=12&expand=volumeStart -> {\"status\": 200", api.Output);

            DateTime now = DateTime.Now;
            // The path is Logs/year/month name/day in the current culture; two 1-*.txt files are
            // expected after the two orders.
            string[] logs = Directory.GetFiles(Path.Combine(dir, "Logs", now.ToString("yyyy"), now.ToString("MMMM"), now.ToString("dd")), "1-*.txt");
            Assert.Equal(2, logs.Length);
            string log = File.ReadAllText(logs[0]) + File.ReadAllText(logs[1]);
            foreach (string line in new[] { "Пистолет поднят", "Установка цены: " + 45.5, "Санкционирование", "Заправка: ", "Ответ transaction/end-transaction успешно", "Пистолет повешен" })
            {
                Assert.Contains(line, log);
            }
        }

        [Fact]
        public void tellsWhenTheServerIsDown()
        {
            using var trk = startTrk(scratch(), freePort());
            trk.wait("Проблемы с сервером!");
        }
    }
}

/*
 * Starts the whole program as separate dotnet processes: three Modbus device programs on loopback
 * ports, the connector program with its installation file, and then the host running the app. The
 * test drives them through their standard input and matches their output lines. Before each step
 * it notes the line count, so only output produced after that mark can satisfy the following wait.
 * The run ends by sending exit to the connector and expecting the host to leave with code 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace EndToEnd.Tests
{
    /// <summary>
    /// The program as start.sh starts it: host and app against the connector stand-in and the
    /// Modbus device stand-ins of stubs/KnxConnector/installation.txt, all on loopback.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// One deadline is used for every output wait and for the host's exit.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        [Fact]
        public void RunsAgainstTheStandInsAndExitsOnExit()
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the test's output folder until it finds the folder that holds
            // Gateway.slnx.
            while (!File.Exists(Path.Combine(root, "Gateway.slnx")))
            {
                // TrimEnd drops the trailing separator of the base directory. Without it,
                // GetDirectoryName would return the same folder again.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // bin/<configuration>/<framework> of this test, the same for the programs it starts.
            var output = Path.GetRelativePath(Path.Combine(root, "tests", "EndToEnd.Tests"), AppContext.BaseDirectory);
            // Builds the path of a project's dll under the same output subfolder this test runs
            // from.
            string Dll(string project, string name) => Path.Combine(root, project, output, name + ".dll");
            string Data(string file) => Path.Combine(root, "stubs", "ModbusDevice", "data", file);

            using var slot1 = new Started(Dll("stubs/ModbusDevice", "ModbusDevice"), $"127.0.0.1:5020 {Data("amedio.txt")}");
            using var slot2 = new Started(Dll("stubs/ModbusDevice", "ModbusDevice"), $"127.0.0.1:5021 {Data("amedio.txt")}");
            using var meter = new Started(Dll("stubs/ModbusDevice", "ModbusDevice"), $"127.0.0.2:5022 {Data("meter.txt")}");
            using var connector = new Started(Dll("stubs/KnxConnector", "KnxConnector"), Path.Combine(root, "stubs", "KnxConnector", "installation.txt"));
            // The host is started only after each of the four programs has printed its listening
            // line.
            foreach (var started in new[] { slot1, slot2, meter, connector })
            {
                started.WaitFor(l => l.StartsWith("listening on", StringComparison.OrdinalIgnoreCase));
            }
            using var host = new Started(Dll("CyvaBex", "CyvaBex"), $"{Dll("EChargeIIApp", "EChargeIIApp")} 127.0.0.1");

            // Handshake, and the status register (2: car connected) on the status CO.
            connector.WaitFor(l => l.Contains("HelloAgain"));
            connector.WaitFor(l => l == "< WriteValue CO 50 = 6 (Byte)");

            // The device starts charging (3): Charging on the status CO.
            var mark = connector.Count;
            slot1.Send("set 1 hr 122 3");
            connector.WaitFor(l => l == "< WriteValue CO 50 = 8 (Byte)", mark);

            // A setpoint above the limits (6..16 A) reaches the register clamped.
            mark = slot1.Count;
            connector.Send("60 40");
            slot1.WaitFor(l => l == "write 1 hr 1000 16", mark);

            // Low meter currents let the load management ramp the slots up, high ones take them
            // back down to their minimum. The house meter includes slot 2's own 5 A per phase.
            mark = slot2.Count;
            foreach (var co in new[] { 10, 11, 12 })
            {
                connector.Send($"{co} 10");
            }
            slot2.WaitFor(l => l == "write 1 hr 1000 7", mark);
            // A fresh mark means the write of 6 must come after the write of 7.
            mark = slot2.Count;
            foreach (var co in new[] { 10, 11, 12 })
            {
                connector.Send($"{co} 40");
            }
            slot2.WaitFor(l => l == "write 1 hr 1000 6", mark);

            // A setpoint that isn't a number is logged and writes nothing.
            mark = slot1.Count;
            // The mark is taken on the host's own output, because that is where the error line is
            // expected.
            var logged = host.Count;
            connector.Send("60 abc String");
            host.WaitFor(l => l.Contains("ERROR") && l.Contains("abc"), logged);
            // Leaves a second for any write caused by the bad value to reach slot 1's output
            // before the check.
            Thread.Sleep(1000);
            // Writes of 6 may still come from the load management step above, but any other
            // setpoint write fails the test.
            Assert.DoesNotContain(slot1.Lines(mark), l => l.StartsWith("write 1 hr 1000") && l != "write 1 hr 1000 6");

            connector.Send("exit");
            connector.WaitFor(l => l == "< GoodBye (state 3)");
            // The host must exit on its own within the wait, with exit code 0.
            Assert.True(host.Process.WaitForExit((int)Wait.TotalMilliseconds));
            Assert.Equal(0, host.Process.ExitCode);
        }

        /// <summary>A program started with dotnet, its output collected line by line.</summary>
        private sealed class Started : IDisposable
        {
            /// <summary>
            /// Holds standard output and error lines in arrival order, and also serves as the
            /// monitor for WaitFor and Add.
            /// </summary>
            private readonly List<string> _lines = new List<string>();

            public Started(string dll, string arguments)
            {
                var info = new ProcessStartInfo("dotnet", $"{dll} {arguments}")
                {
                    WorkingDirectory = Path.GetDirectoryName(dll),
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                Process = Process.Start(info);
                // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine
                // start the asynchronous reads, so no line is missed.
                Process.OutputDataReceived += (s, e) => Add(e.Data);
                Process.ErrorDataReceived += (s, e) => Add(e.Data);
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
            }

            public Process Process { get; }

            public int Count
            {
                get { lock (_lines) return _lines.Count; }
            }

            public List<string> Lines(int from)
            {
                lock (_lines) return _lines.Skip(from).ToList();
            }

            public void Send(string line)
            {
                Process.StandardInput.WriteLine(line);
                Process.StandardInput.Flush();
            }

            /// <summary>
            /// from skips the lines before an earlier mark, and the default 0 searches all output.
            /// </summary>
            public void WaitFor(Func<string, bool> match, int from = 0)
            {
                var until = DateTime.UtcNow + Wait;
                lock (_lines)
                {
                    // Monitor.Wait releases the lock while it waits, so Add can append a line and
                    // wake this loop. Each pass then rechecks every line from from onwards.
                    while (!_lines.Skip(from).Any(match))
                    {
                        // The deadline is fixed once, so repeated wake-ups cannot extend it. Once
                        // no time is left, the assertion fails and shows the last 40 lines.
                        var left = until - DateTime.UtcNow;
                        Assert.True(left > TimeSpan.Zero, "not seen in time; output:\n" + string.Join("\n", _lines.TakeLast(40)));
                        Monitor.Wait(_lines, left);
                    }
                }
            }

            private void Add(string line)
            {
                // A null line marks the end of a stream and is not recorded.
                if (line == null)
                {
                    return;
                }
                lock (_lines)
                {
                    _lines.Add(line);
                    // Wakes every waiter so each one rechecks its match.
                    Monitor.PulseAll(_lines);
                }
            }

            public void Dispose()
            {
                // A program still running, as after a failed test, is killed along with its child
                // processes. Because of using var, the host is disposed before the programs it
                // talks to.
                if (!Process.HasExited)
                {
                    Process.Kill(true);
                }
                Process.Dispose();
            }
        }
    }
}

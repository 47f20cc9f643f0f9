using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

// The device ends share one machine; the tests take them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PLC.Tests
{
    /// <summary>
    /// A pseudo-terminal pair from socat: the library opens Host; a stand-in from stubs/, or a
    /// test's scripted peer, takes Far. Lines holds what the stand-in prints.
    /// </summary>
    public sealed class Device : IDisposable
    {
        public readonly string Host;
        public readonly string Far;
        public readonly List<string> Lines = new List<string>();
        private readonly Process Socat;
        private readonly Process StandIn;

        public Device(string script = null, string args = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "plc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Host = Path.Combine(dir, "host");
            Far = Path.Combine(dir, "device");
            Socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Host} pty,raw,echo=0,link={Far}") { UseShellExecute = false });
            Assert.True(Until(() => File.Exists(Host) && File.Exists(Far)), "socat made no pair");
            if (script == null)
                return;
            string stubs = Path.Combine(Root, "stubs");
            StandIn = new Process
            {
                StartInfo = new ProcessStartInfo("/usr/bin/python3", $"{Path.Combine(stubs, script)} {Far} {args}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                },
            };
            StandIn.OutputDataReceived += (o, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            StandIn.Start();
            StandIn.BeginOutputReadLine();
            Assert.True(Until(() => Count("ready") > 0, 20000), script + " did not start");
        }

        private static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public int Count(string line)
        {
            lock (Lines) return Lines.Count(l => l == line);
        }

        /// <summary>
        /// The commands the dispenser stand-in took, in order.
        /// </summary>
        public List<string> Commands()
        {
            lock (Lines) return Lines.Where(l => l.StartsWith("command ")).Select(l => l.Substring(8)).ToList();
        }

        /// <summary>
        /// A scripted peer on a thread of its own: it reads a request of requestLength bytes,
        /// then writes the parts of its reply 50 ms apart.
        /// </summary>
        public static Thread Answer(SerialPort peer, int requestLength, params byte[][] parts)
        {
            Thread thread = new Thread(() =>
            {
                byte[] request = new byte[requestLength];
                for (int n = 0; n < requestLength;)
                    n += peer.Read(request, n, requestLength - n);
                foreach (byte[] part in parts)
                {
                    peer.Write(part, 0, part.Length);
                    Thread.Sleep(50);
                }
            });
            thread.Start();
            return thread;
        }

        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose()
        {
            foreach (Process process in new[] { StandIn, Socat })
            {
                if (process == null)
                    continue;
                try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
            }
            Directory.Delete(Path.GetDirectoryName(Host), true);
        }
    }
}

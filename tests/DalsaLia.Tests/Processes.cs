using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalsaLia.Tests
{
    /// <summary>
    /// A stand-in started as its own process; its output is read line by line, in order.
    /// </summary>
    public class Running : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        private int _read;

        public Running(string project, string arguments, IDictionary<string, string> environment)
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, $"../../../../../stubs/{project}/bin/{configuration}/net10.0/{project}.dll"));
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var setting in environment)
            {
                start.Environment[setting.Key] = setting.Value;
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) => Keep(e.Data);
            _process.ErrorDataReceived += (sender, e) => Keep(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                lock (_lines)
                {
                    return string.Join("\n", _lines);
                }
            }
        }

        public void Do(string action) => _process.StandardInput.WriteLine(action);

        /// <summary>
        /// The next line, after those already read, that holds the text.
        /// </summary>
        public string WaitFor(string text, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < deadline)
            {
                lock (_lines)
                {
                    int index = _lines.FindIndex(_read, line => line.Contains(text));
                    if (index >= 0)
                    {
                        _read = index + 1;
                        return _lines[index];
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException($"No \"{text}\" in:\n{Output}");
        }

        public bool Exited(int seconds) => _process.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(10000))
                {
                    _process.Kill(true);
                }
            }
        }

        private void Keep(string line)
        {
            if (line != null)
            {
                lock (_lines)
                {
                    _lines.Add(line);
                }
            }
        }
    }

    /// <summary>
    /// The portal stand-in on a free port of this machine, with the user alice.
    /// </summary>
    public class Portal : Running
    {
        public Portal() : base("Portal", "alice:secret", new Dictionary<string, string> { ["PORTAL"] = Address })
        {
            WaitFor("Portail sur");
        }

        public static string Address { get; } = FreeAddress();

        private static string FreeAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"127.0.0.1:{port}";
        }

        /// <summary>
        /// The code of the next SMS the portal sends.
        /// </summary>
        public string NextSmsCode() => WaitFor("SMS à alice").Split(' ').Last();
    }

    /// <summary>
    /// The phone with its own storage; the app starts as on a phone.
    /// </summary>
    public class Phone : Running
    {
        public Phone(string data = null, string fingerprint = "enrolled")
            : base("Phone", "", new Dictionary<string, string> { ["PHONE_DATA"] = data ??= Directory.CreateTempSubdirectory("phone").FullName, ["PORTAL"] = Portal.Address, ["PHONE_FINGERPRINT"] = fingerprint })
        {
            Data = data;
        }

        public string Data { get; }

        public string Stored => File.Exists(Path.Combine(Data, "secure_storage.json")) ? File.ReadAllText(Path.Combine(Data, "secure_storage.json")) : "";

        public string Loaded(string url) => WaitFor($"OnNavigationCompleted \t {url}");

        /// <summary>
        /// The screen in front, once it shows the text (asked again until then).
        /// </summary>
        public string Screen(string text = "")
        {
            for (int asked = 0; ; asked++)
            {
                Do("screen");
                string screen = WaitFor("[screen]");
                if (screen.Contains(text) || asked == 50)
                {
                    return screen;
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Waits until the web view has done all the actions given so far.
        /// </summary>
        public void Settle()
        {
            string shot = Path.Combine(Data, "settle.png");
            Do("shot " + shot);
            for (int waited = 0; waited < 150 && !File.Exists(shot); waited++)
            {
                Thread.Sleep(200);
            }
            File.Delete(shot);
        }

        /// <summary>
        /// A phone whose storage already holds these secure values.
        /// </summary>
        public static Phone WithStored(string json, string fingerprint = "enrolled")
        {
            string data = Directory.CreateTempSubdirectory("phone").FullName;
            File.WriteAllText(Path.Combine(data, "secure_storage.json"), json);
            File.WriteAllText(Path.Combine(data, "version_tracking.txt"), "1.0 (0)\n");
            return new Phone(data, fingerprint);
        }
    }
}

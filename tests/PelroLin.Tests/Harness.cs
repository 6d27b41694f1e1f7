using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelroLin.Tests
{
    // Starts a built program of the repository as its own process.
    static class Repo
    {
        public static readonly string Root = FindRoot();
        static readonly string Config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "PelroLin.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static Process Start(string project, string dll, string args, string apiUrl = null)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, project, "bin", Config, "net10.0", dll)}\" {args}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Root
            };
            if (apiUrl != null)
                psi.Environment["PELROLIN_API_URL"] = apiUrl;
            return Process.Start(psi);
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pelrolin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // The court stand-in on a free port of 127.0.0.1, with the test's own data file; Lines holds what it printed.
    sealed class Court : IDisposable
    {
        readonly Process _process;
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public readonly string DataFile;
        public string Url { get; }

        public Court(string dataName = "court.json")
        {
            DataFile = Path.Combine(Repo.TempDir(), "data.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", dataName), DataFile);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/services/api/";
            var ready = new ManualResetEventSlim();
            _process = Repo.Start("stubs/CourtApi", "CourtApi.dll", $"\"{DataFile}\" --urls http://127.0.0.1:{port}");
            _process.OutputDataReceived += (s, e) => { if (e.Data == null) return; Lines.Add(e.Data); if (e.Data.Contains("listening")) ready.Set(); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (!ready.Wait(TimeSpan.FromSeconds(30)))
                throw new Exception("court stand-in did not start");
        }

        public string Log => string.Join("\n", Lines.ToArray());

        // The court's lines come through a pipe: waits up to five seconds for one that holds the text.
        public void Expect(string text)
        {
            for (int i = 0; i < 50 && !Log.Contains(text); i++)
                Thread.Sleep(100);
            Xunit.Assert.Contains(text, Log);
        }

        // Changes the data file; the stand-in reads it on each request.
        public void Edit(Func<string, string> change) => File.WriteAllText(DataFile, change(File.ReadAllText(DataFile)));

        public void Dispose()
        {
            try { _process.Kill(true); } catch (Exception) { }
        }
    }

    // The phone stand-in: each command returns what the phone printed up to the end of the next screen.
    sealed class Phone : IDisposable
    {
        Process _process;
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        readonly Court _court;
        public readonly string Folder;
        public string Screen { get; private set; }

        public Phone(Court court, string folder = null)
        {
            _court = court;
            Folder = folder ?? Repo.TempDir();
            Start();
        }

        void Start()
        {
            _process = Repo.Start("stubs/Device", "Device.dll", $"--phone \"{Folder}\"", _court?.Url ?? "http://127.0.0.1:9/services/api/");
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Screen = ReadScreen();
        }

        string ReadScreen()
        {
            var sb = new StringBuilder();
            while (true)
            {
                if (!_lines.TryTake(out string line, TimeSpan.FromSeconds(90)))
                    throw new Exception("the phone printed no screen:\n" + sb);
                sb.AppendLine(line);
                if (line.StartsWith("EXCEPTION "))
                    throw new Exception("the app threw:\n" + sb);
                if (line == "---")
                    return sb.ToString();
            }
        }

        public string Do(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            return Screen = ReadScreen();
        }

        // Licence accepted; the menu is shown.
        public string Accept() => Do("tap PRIHVATAM");

        // From the menu: settings, the account row, the login typed and added; returns the screen after adding.
        public string AddAccount(string user, string pass)
        {
            Do("tap cmdPostavke");
            Do("row DODAJTE NOVI KORISNIČKI RAČUN");
            Do("type entryUser " + user);
            Do("type entryPass " + pass);
            return Do("tap bttnAdd");
        }

        // Quits the app, lets the test change the phone's files while it is off, and starts it again.
        public void Restart(Action whileOff = null)
        {
            Quit();
            whileOff?.Invoke();
            Start();
        }

        void Quit()
        {
            try
            {
                _process.StandardInput.WriteLine("quit");
                if (!_process.WaitForExit(15000))
                    _process.Kill(true);
            }
            catch (Exception) { }
        }

        public void Dispose() => Quit();
    }
}

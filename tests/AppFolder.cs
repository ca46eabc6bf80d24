using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// All tests share port 8088, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreamStudioLight.Tests
{
    /// <summary>
    /// A temp app folder for the launcher, with a Chrome recorder where the launcher looks for
    /// Chrome under Mono, and what the tests need around it.
    /// </summary>
    internal sealed class AppFolder : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ssl-test-" + Guid.NewGuid().ToString("N"));
        public string DataHome;
        public Process Launcher;

        public AppFolder()
        {
            DataHome = Path.Combine(Dir, "data");
            Directory.CreateDirectory(Dir);
            Recorder("Google/Chrome/Application/chrome.exe");
        }

        public string RecordFile => Path.Combine(Dir, "record.txt");

        public string Recorded => File.Exists(RecordFile) ? File.ReadAllText(RecordFile) : "";

        /// <summary>An executable script that appends its path and arguments to RecordFile.</summary>
        public void Recorder(string relativePath)
        {
            string path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\necho \"$0 $*\" >> '" + RecordFile + "'\n");
            Shell("chmod +x '" + path + "'");
        }

        /// <summary>Points LocalApplicationData below a plain file, so extraction fails.</summary>
        public void BlockExtraction()
        {
            File.WriteAllText(Path.Combine(Dir, "plain-file"), "");
            DataHome = Path.Combine(Dir, "plain-file", "data");
        }

        public void Shell(string command)
        {
            var psi = new ProcessStartInfo("sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { WorkingDirectory = Dir, UseShellExecute = false };
            Process.Start(psi).WaitForExit();
        }

        /// <summary>Starts the built launcher from this folder, the way its users start it.</summary>
        public Process StartLauncher()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamStudioLight.exe"), Path.Combine(Dir, "StreamStudioLight.exe"));
            var psi = new ProcessStartInfo("mono", "StreamStudioLight.exe") { WorkingDirectory = Dir, UseShellExecute = false };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
            Launcher = Process.Start(psi);
            return Launcher;
        }

        /// <summary>The id of a running process whose command line holds the text, else 0.</summary>
        public static int FindProcess(string commandLinePart)
        {
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(proc), out id)) continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(commandLinePart)) return id;
                }
                catch { }
            }
            return 0;
        }

        public static bool PortOpen()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 8088)) return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool Until(Func<bool> condition, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
            {
                if (DateTime.Now > end) return false;
            }
            return true;
        }

        /// <summary>Calls one of Program's private static members.</summary>
        public static object Call(string method, params object[] args)
        {
            return ProgramType.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        public static object Field(string name)
        {
            return ProgramType.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static Type ProgramType => Type.GetType("StreamStudioLight.Program, StreamStudioLight", true);

        public void Dispose()
        {
            // Ends what this folder started, by id: the launcher, and the engine run from here.
            try { Launcher?.Kill(); } catch { }
            for (int id; (id = FindProcess(Dir)) != 0; Thread.Sleep(100))
            {
                try { Process.GetProcessById(id).Kill(); } catch { }
            }
            Until(() => !PortOpen(), 5);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

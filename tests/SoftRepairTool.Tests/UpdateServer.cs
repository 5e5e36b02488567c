/*
 * A test fixture that starts update_server.py with python3 on a free loopback port and a private
 * data folder, then returns only once the port accepts connections. Run launches copied installs
 * under mono with the server set as their HTTP proxy. Each folder it makes is recorded, and
 * Dispose kills the server and deletes them all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
namespace SoftRepairTool.Tests
{
    /// <summary>Runs stubs/update_server.py on a data folder of its own, and the program against it.</summary>
    sealed class UpdateServer : IDisposable
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        readonly List<string> folders = new List<string>();
        readonly Process process;
        public readonly string Data;
        public readonly int Port;

        public UpdateServer(params string[] arguments)
        {
            Data = NewFolder();
            TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the OS choose a free port; the listener is stopped so the script can
            // bind that number.
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2} {3}",
                Path.Combine(Here, "update_server.py"), Data, Port, string.Join(" ", arguments))) { UseShellExecute = false });
            // Tries a TCP connect every 100 ms and rethrows the SocketException on the 102nd
            // failure, after about ten seconds of sleeps, so a server that never starts fails the
            // test.
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", Port).Close(); return; }
                catch (SocketException) { if (tries > 100) throw; Thread.Sleep(100); }
            }
        }

        public string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Recorded so that Dispose deletes it recursively.
            folders.Add(folder);
            return folder;
        }

        public void Write(string file, string text)
        {
            string path = Path.Combine(Data, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>A folder holding a copy of the program, as an installation to repair.</summary>
        public string NewInstall()
        {
            string folder = NewFolder();
            // Only the executable and Rwx.Comp.dll are copied, so each install starts with none of
            // the served files.
            foreach (string file in new[] { "SoftRepairTool.exe", "Rwx.Comp.dll" })
                File.Copy(Path.Combine(Here, file), Path.Combine(folder, file));
            return folder;
        }

        /// <summary>Runs the installed program through this server as its proxy; gives what it printed.</summary>
        public string Run(string install, string key)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "SoftRepairTool.exe " + key)
            {
                WorkingDirectory = install, UseShellExecute = false,
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            // With http_proxy pointing here, the program's requests reach this server whatever
            // host they name.
            start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Port;
            // MONO_IOMAP lets mono resolve backslash paths, and LANG with a UTF-8 output encoding
            // keeps non-ASCII output readable.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process run = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child;
                // the run must end within 60 seconds with exit code 0.
                string output = run.StandardOutput.ReadToEnd();
                Assert.True(run.WaitForExit(60000), "the program did not end");
                Assert.Equal(0, run.ExitCode);
                return output;
            }
        }

        public void Dispose()
        {
            // The server is stopped before the folders it serves from are deleted.
            process.Kill();
            process.WaitForExit();
            foreach (string folder in folders)
                Directory.Delete(folder, true);
        }
    }
}

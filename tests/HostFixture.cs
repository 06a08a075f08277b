/*
 * Sets up one environment shared by the service tests and tears it down again. It clears the event
 * log folder, seeds the local data cache and the registry settings that the client module reads,
 * then starts the built AMService.exe under Mono with -console and waits for it to report that its
 * host is open. A background reader collects the console output, so access to it is locked.
 * Dispose removes the test accounts and sends Enter so the host closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using Microsoft.Win32;

namespace AppStoreService.Tests
{
    /// <summary>
    /// Writes the client settings, starts AMService.exe -console and connects to the endpoint of its App.config
    /// </summary>
    public class HostFixture : IDisposable
    {
        public const string EnvironmentId = "5f0e6b7a-1c2d-4e3f-8a9b-0c1d2e3f4a5b";
        public const string Collection = "00000000-0000-0000-0000-00000000c001";
        public const string SettingsKey = @"Software\Automation Machine";
        public const string User = "amtestuser";
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string DataPath = Path.Combine(Root, "stubs/AMClient/Data");
        /// <summary>
        /// MONO_EVENTLOG_TYPE must be set and start with "local:". The rest is taken as the folder
        /// that holds the event log files; an unset variable makes type initialization fail.
        /// </summary>
        public static readonly string EventLog = System.Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
        public readonly string LocalPath = Path.Combine(Path.GetTempPath(), "am-tests");
        public readonly IWcfService Client = new ChannelFactory<IWcfService>(new BasicHttpBinding(), "http://localhost:8733/AppStoreService").CreateChannel();
        private readonly List<string> console = new List<string>();
        private readonly Process host;

        public HostFixture()
        {
            if (Directory.Exists(EventLog))
            {
                Directory.Delete(EventLog, true);
            }
            Directory.CreateDirectory(Path.Combine(LocalPath, "Cache", "CurrentCache"));
            File.Copy(Path.Combine(DataPath, EnvironmentId + ".xml"), Path.Combine(LocalPath, "Cache", "CurrentCache", EnvironmentId + ".xml"), true);
            Registry.LocalMachine.CreateSubKey(SettingsKey + @"\Tracking").Dispose();
            SetSetting("Environment", EnvironmentId);
            SetSetting("LocalPath", LocalPath);
            SetSetting("DataPath", DataPath);

            host = new Process { StartInfo = new ProcessStartInfo("mono", Path.Combine(Root, "src/AMService/bin/Debug/net48/AMService.exe") + " -console") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true } };
            host.OutputDataReceived += (sender, e) => { lock (console) console.Add(e.Data); };
            host.Start();
            host.BeginOutputReadLine();
            // Polls every 100 ms for at most 300 tries (about 30 seconds). If the text never
            // appears, the constructor still returns, and the first service call fails instead.
            for (var i = 0; i < 300 && !ConsoleText.Contains("host is open"); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public string ConsoleText
        {
            get { lock (console) return string.Join("\n", console); }
        }

        public static string EventLogText() => string.Join("\n", Array.ConvertAll(Directory.GetFiles(EventLog, "*.log", SearchOption.AllDirectories), File.ReadAllText));

        public static void SetSetting(string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Returns standard output only and ignores the exit code, so deleting an account that does
        /// not exist does no harm.
        /// </summary>
        public static string Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static void RemoveAccounts()
        {
            Run("userdel", User);
            Array.ForEach(new[] { "am-tools-notepad-users", "am-paint-users" }, group => Run("groupdel", group));
        }

        public void Dispose()
        {
            RemoveAccounts();
            // An empty line ends Console.ReadLine in the host's console mode, which disposes its
            // ServiceHost. The wait is capped at 10 seconds.
            host.StandardInput.WriteLine();
            host.WaitForExit(10000);
        }
    }
}

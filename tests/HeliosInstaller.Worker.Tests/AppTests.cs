/*
 * Tests of the worker's app handling on a Unix-like machine. Each test makes a fresh temporary
 * folder, points FullPath at it or at a fixed path, calls one member, and checks the result on
 * disk, in a running process or in the log list. They depend on HOME, /bin/sleep, shell scripts
 * and Unix file modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

namespace HeliosInstaller.Worker.Tests
{
    public class AppTests
    {
        /// <summary>
        /// Each call creates a new uniquely named folder with the "helios" prefix, so tests share
        /// no files.
        /// </summary>
        private static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("helios").FullName;
        }

        [Fact]
        public void AddShortcutToDesktopWritesUrlFileOnDesktop()
        {
            string home = NewFolder();
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            string oldHome = Environment.GetEnvironmentVariable("HOME");
            // HOME is process-wide, so it is restored in finally. Otherwise it would still point
            // at the temporary folder when the tests that follow run. The expected path under
            // home/Desktop shows that the shortcut goes wherever HOME leads.
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                var worker = new Worker { FullPath = "/opt/helios" };
                worker.AddShortcutToDesktop();

                string[] lines = File.ReadAllLines(Path.Combine(home, "Desktop", "Helios Desktop Edition.url"));
                Assert.Equal(new[] { "[InternetShortcut]", "URL=file:////opt/helios/Helios.exe", "IconIndex=0", "IconFile=/opt/helios/Helios.exe" }, lines);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
            }
        }

        [Fact]
        public void StartAppRunsTheInstalledExe()
        {
            string dir = NewFolder();
            string marker = Path.Combine(dir, "started");
            string exe = Path.Combine(dir, "Helios.exe");
            // The fake Helios.exe is a shell script that touches a marker file, so a successful
            // start leaves proof on disk. The execute bit set next lets the OS run it.
            File.WriteAllText(exe, "#!/bin/sh\ntouch '" + marker + "'\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            new Worker { FullPath = dir }.StartApp();

            // Polls for up to 100 × 50 ms = 5 s, because the started process runs independently of
            // the test.
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
                Thread.Sleep(50);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void StartAppLogsWhenTheExeIsMissing()
        {
            var logs = new List<string>();
            var worker = new Worker { FullPath = NewFolder() };
            worker.LogEvent += logs.Add;

            worker.StartApp();

            // With no Helios.exe in the folder, exactly one log entry is expected and no
            // exception.
            Assert.Single(logs);
        }

        [Fact]
        public void CloseAppEndsTheRunningApp()
        {
            string helios = Path.Combine(NewFolder(), "Helios");
            // The copy of sleep is named Helios, so the running process carries that name.
            // Sleeping 30 s means only CloseApp can end it within the 5 s wait.
            File.Copy("/bin/sleep", helios);
            File.SetUnixFileMode(helios, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using Process app = Process.Start(helios, "30");

            new Worker().CloseApp();

            Assert.True(app.WaitForExit(5000));
        }

        [Fact]
        public void IsInternetConnectedAnswersFromTheNetworkInterfaces()
        {
            bool online = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up);

            // Requiring a live interface first makes the test fail offline, instead of passing by
            // comparing false with false.
            Assert.True(online);
            Assert.Equal(online, Worker.IsInternetConnected());
        }
    }
}

using RacehubServiceConsole;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace RaceHub_Service.Tests {
    // One class, so that the tests that share the map run one after another.
    public class ServiceTests {
        const string MapName = @"Local\RaceHub_SMF_RunningProcs";

        // Starts `sleep seconds` under the process name given, through stubs/run-as. A shell starts
        // it and waits for it, since Mono names its own children by their full path.
        static void RunAs(string name, int seconds) {
            var runAs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/run-as");
            Process.Start("/bin/sh", "-c \"'" + runAs + "' " + name + " sleep " + seconds + " & wait\"");
            while (Process.GetProcessesByName(name).Length == 0) Thread.Sleep(20);
        }

        // Runs Program.Main on a thread and returns the seconds it took; fails rather than hangs.
        static double RunMain(int boundSeconds, Action whileRunning = null) {
            var watch = Stopwatch.StartNew();
            var main = new Thread(() => Program.Main(new string[0]));
            main.Start();
            whileRunning?.Invoke();
            Assert.True(main.Join(TimeSpan.FromSeconds(boundSeconds)), "Main is still running");
            return watch.Elapsed.TotalSeconds;
        }

        // Ends the stand-ins of that name and waits until they are gone.
        static void Stop(string name) {
            Process[] found;
            while ((found = Process.GetProcessesByName(name)).Length > 0) {
                foreach (var process in found) process.Kill();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void PublishesHeaderAndProcessNames() {
            const string name = "AProcessWhoseNameIsLongerThan32Characters";
            RunAs(name, 10);
            var smf = new SMF();
            try {
                using (var map = MemoryMappedFile.OpenExisting(MapName))
                using (var view = map.CreateViewAccessor()) {
                    var header = new byte[22];
                    view.ReadArray(0, header, 0, header.Length);
                    Assert.Equal(new byte[] { 1, 0, 0, 1, 1, 0, 0, 1 }, header.Take(8).ToArray());
                    Assert.Equal(64, BitConverter.ToInt32(header, 8));
                    Assert.Equal(1024, BitConverter.ToInt32(header, 12));
                    Assert.Equal(0, header[17] % 2);
                    var names = Enumerable.Range(0, BitConverter.ToInt32(header, 18)).Select(x => {
                        var slot = new byte[64];
                        view.ReadArray(22 + x * 64, slot, 0, slot.Length);
                        return Encoding.Unicode.GetString(slot).TrimEnd('\0');
                    });
                    Assert.Contains(name.Substring(0, 32), names);
                }
            }
            finally {
                smf.Close();
                Stop(name);
            }
        }

        [Fact]
        public void SecondCopyExitsAtOnce() {
            RunAs("RaceHub_Service", 10);
            try {
                RunMain(1);
            }
            finally {
                Stop("RaceHub_Service");
            }
            Assert.Throws<FileNotFoundException>(() => MemoryMappedFile.OpenExisting(MapName));
        }

        [Fact]
        public void DoesNotCountItselfAsTheApp() {
            RunAs("RaceHub_Service", 10);
            var smf = new SMF();
            try {
                Assert.False(smf.FoundRaceHubProc);
            }
            finally {
                smf.Close();
                Stop("RaceHub_Service");
            }
        }

        // With no app, Main ends 15 seconds after the header write, or after the last change of
        // the app's state byte.
        [Theory]
        [InlineData(0)]
        [InlineData(5)]
        public void EndsFifteenSecondsAfterTheLastSignOfTheApp(int changeAfter) {
            var seconds = RunMain(25, () => {
                if (changeAfter == 0) return;
                Thread.Sleep(changeAfter * 1000);
                using (var map = MemoryMappedFile.OpenExisting(MapName))
                using (var view = map.CreateViewAccessor()) {
                    view.Write(16, (byte)(view.ReadByte(16) + 1));
                }
            });
            Assert.InRange(seconds, changeAfter + 15, changeAfter + 17);
        }

        [Fact]
        public void RunsWhileTheAppRuns() {
            RunAs("RaceHub", 18);
            try {
                Assert.InRange(RunMain(25), 17, 19.5);
            }
            finally {
                Stop("RaceHub");
            }
        }
    }
}

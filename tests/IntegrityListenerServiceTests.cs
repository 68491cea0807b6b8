/*
 * Runs the example host and Tests.exe as child mono processes and checks how each ends: a non-zero
 * exit code with a SecurityException carrying a resource text on stderr, or exit code 0 with no
 * such exception. One test works in this process instead. It plays a healthy checker and
 * initializes two service instances, then checks that the application mutex stays unavailable and
 * costs no processor time while the second one listens, and becomes available once the second is
 * cleaned up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Siemens.MC.Drives.Common.StartdriveIntegrityWatcher;
using Xunit;

using Texts = Siemens.MC.Drives.Common.StartdriveIntegrityWatcher.Resources.Resources;

namespace Tests
{
    public class IntegrityListenerServiceTests
    {
        /// <summary>
        /// Runs an exe of the output folder in a child mono process; returns its exit code and stderr.
        /// </summary>
        private static (int exitCode, string stderr) RunChild(string exe, string argument = "")
        {
            // The path is quoted so that an output folder with spaces stays one argument;
            // redirecting stderr needs UseShellExecute off.
            var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(Checker.OutputFolder, exe)}\" {argument}")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var child = Process.Start(startInfo))
            {
                // Reading starts before the wait, so a child that fills the stderr pipe doesn't
                // block while this waits.
                var stderr = child.StandardError.ReadToEndAsync();
                if (!child.WaitForExit(60000))
                {
                    child.Kill();
                    Assert.Fail("the child did not end");
                }
                // After the timed wait succeeds, the wait without a timeout also lets the
                // redirected stream finish before the exit code and text are read.
                child.WaitForExit();
                return (child.ExitCode, stderr.Result);
            }
        }

        private static void AssertEndsWith(string message, (int exitCode, string stderr) result)
        {
            Assert.NotEqual(0, result.exitCode);
            // Matches the exception's type name followed by its message, as printed for an
            // unhandled exception.
            Assert.Contains("SecurityException: " + message, result.stderr);
        }

        [Fact]
        public void ExampleHostEndsWhenNoCheckIsEnabled()
        {
            // The example host starts the stub checker, which creates no mutex or events.
            AssertEndsWith(Texts.MonitoringServiceStopped, RunChild("Example.exe"));
        }

        [Fact]
        public void FailureEventEndsWithViolation()
        {
            AssertEndsWith(Texts.IntegrityViolatedMessage, RunChild("Tests.exe", "violation"));
        }

        [Fact]
        public void AbandonedIntegrityMutexEndsMonitoring()
        {
            // The holder thread ends without releasing the integrity mutex, so the mutex is
            // abandoned.
            AssertEndsWith(Texts.MonitoringServiceStopped, RunChild("Tests.exe", "died"));
        }

        [Theory]
        [InlineData("quiet")]
        [InlineData("single")]
        public void CleanupStopsQuietly(string checks)
        {
            var result = RunChild("Tests.exe", checks);
            Assert.Equal(0, result.exitCode);
            Assert.DoesNotContain("SecurityException", result.stderr);
        }

        [Fact]
        public void LaterInstanceHoldsApplicationMutexUntilCleanup()
        {
            Checker.Play(false);
            IIntegrityListenerService first = IntegrityListenerService.GetIntegrityListenerService();
            // Any mutex Initialize takes here belongs to this thread and is abandoned when the
            // thread ends after Join.
            var initializer = new Thread(() => first.Initialize(Checker.CheckerPath));
            initializer.Start();
            initializer.Join();

            IIntegrityListenerService second = IntegrityListenerService.GetIntegrityListenerService();
            second.Initialize(Checker.CheckerPath);
            second.StartListener();
            var processorTime = Process.GetCurrentProcess().TotalProcessorTime;
            Thread.Sleep(1000);
            // Holding the mutex takes no processor time.
            Assert.True(Process.GetCurrentProcess().TotalProcessorTime - processorTime < TimeSpan.FromMilliseconds(500));
            // Fails to take the mutex within 100 ms.
            Assert.False(TakeApplicationMutex(100));

            second.Cleanup();
            Assert.True(TakeApplicationMutex(5000));
            // Keeps first reachable up to here, so it isn't collected while second is tested.
            GC.KeepAlive(first);
        }

        /// <summary>
        /// Tries to take the application mutex on a thread of its own; an abandoned one counts as taken.
        /// </summary>
        private static bool TakeApplicationMutex(int millisecondsTimeout)
        {
            var taken = false;
            // A mutex is reentrant for its owner, so a wait on the test thread, which made
            // second's calls, could succeed while second holds it.
            var thread = new Thread(() =>
            {
                var mutex = Mutex.OpenExisting(Constants.StartdriveMutexGUID);
                try
                {
                    taken = mutex.WaitOne(millisecondsTimeout);
                }
                catch (AbandonedMutexException)
                {
                    // The wait that throws this still gets ownership of the mutex.
                    taken = true;
                }
            });
            thread.Start();
            thread.Join();
            return taken;
        }
    }
}

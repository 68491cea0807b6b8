using System;
using System.IO;
using System.Threading;

using Siemens.MC.Drives.Common.StartdriveIntegrityWatcher;

namespace Tests
{
    /// <summary>
    /// Plays a healthy checker in this process, then runs the watcher as its host would. As a child
    /// process it takes the case as its argument: violation, died, quiet or single (quiet, with only
    /// the file integrity check enabled).
    /// </summary>
    static class Checker
    {
        internal static readonly string OutputFolder =
            Path.GetDirectoryName(new Uri(typeof(Checker).Assembly.CodeBase).LocalPath);

        internal static readonly string CheckerPath = Path.Combine(OutputFolder, "IntegrityChecker.exe");

        private static Mutex s_IntegrityMutex;
        private static EventWaitHandle s_TiaIntegrityFailed;
        private static EventWaitHandle s_FileIntegrityFailed;

        /// <summary>
        /// Creates the integrity mutex, held by a thread that lives on or, when it dies, ends without
        /// releasing it, and the failure events of the enabled checks, all kept referenced; returns the
        /// file integrity event.
        /// </summary>
        internal static EventWaitHandle Play(bool dies, bool bothChecks = true)
        {
            var holder = new Thread(() =>
            {
                s_IntegrityMutex = new Mutex(true, Constants.IntegrityMutexGUID);
                if (!dies)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }) { IsBackground = true };
            holder.Start();
            while (s_IntegrityMutex == null)
            {
                Thread.Sleep(10);
            }
            if (dies)
            {
                holder.Join();
            }
            if (bothChecks)
            {
                s_TiaIntegrityFailed = new EventWaitHandle(false, EventResetMode.ManualReset, Constants.TiaIntegrityFailedEventName);
            }
            s_FileIntegrityFailed = new EventWaitHandle(false, EventResetMode.ManualReset, Constants.FileIntegrityFailedEventName);
            return s_FileIntegrityFailed;
        }

        static int Main(string[] args)
        {
            var failure = Play(args[0] == "died", args[0] != "single");
            IIntegrityListenerService service = IntegrityListenerService.GetIntegrityListenerService();
            service.Initialize(CheckerPath);
            service.StartListener();
            if (args[0] == "quiet" || args[0] == "single")
            {
                service.Cleanup();
                // The host goes on for a while, long enough for an error posted by mistake to end it.
                Thread.Sleep(2000);
                return 0;
            }
            if (args[0] == "violation")
            {
                failure.Set();
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

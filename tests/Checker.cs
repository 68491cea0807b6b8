using System;
using System.IO;
using System.Threading;

using Siemens.MC.Drives.Common.StartdriveIntegrityWatcher;

namespace Tests
{
    /// <summary>
    /// Plays a healthy checker in this process, then runs the watcher as its host would. As a child
    /// process it takes the case as its argument: violation, died or quiet.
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
        /// releasing it, and both failure events, all kept referenced; returns the file integrity event.
        /// </summary>
        internal static EventWaitHandle Play(bool dies)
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
            s_TiaIntegrityFailed = new EventWaitHandle(false, EventResetMode.ManualReset, Constants.TiaIntegrityFailedEventName);
            s_FileIntegrityFailed = new EventWaitHandle(false, EventResetMode.ManualReset, Constants.FileIntegrityFailedEventName);
            return s_FileIntegrityFailed;
        }

        static int Main(string[] args)
        {
            var failure = Play(args[0] == "died");
            IIntegrityListenerService service = IntegrityListenerService.GetIntegrityListenerService();
            service.Initialize(CheckerPath);
            service.StartListener();
            if (args[0] == "quiet")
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

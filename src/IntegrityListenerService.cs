/*
 * Launches an external integrity checker and watches the named mutex and failure events it
 * creates. When a check fails, or monitoring cannot start, it shows a localized error and throws a
 * SecurityException on a thread-pool thread. Initialize opens or creates the application-wide
 * mutex, captures the main window control and starts the checker. StartListener then runs the
 * watcher thread, plus a second thread that waits to own the application mutex when this instance
 * did not get it at creation. Both threads share one manual-reset exit event, which Cleanup sets
 * before disposing the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Threading;
using System.Windows.Forms;

using Siemens.Automation.Basics;
using Siemens.Automation.UI.Controls;

using MessageBox = Siemens.Automation.UI.Controls.MessageBox;
using MessageBoxButtons = Siemens.Automation.UI.Controls.MessageBoxButtons;
using MessageBoxIcon = Siemens.Automation.UI.Controls.MessageBoxIcon;

namespace Siemens.MC.Drives.Common.StartdriveIntegrityWatcher
{
    public class IntegrityListenerService : IIntegrityListenerService, IDisposable
    {
        /// <summary>
        /// Each call returns a new, uninitialized instance.
        /// </summary>
        public static IntegrityListenerService GetIntegrityListenerService() => new IntegrityListenerService();

        #region private members
        private Mutex m_StartdriveMutex;
        /// <summary>
        /// Manual-reset so that, once set, it stays signaled for every thread that waits on it.
        /// </summary>
        private EventWaitHandle m_ListenerThreadExit;
        private Thread m_IntegrityThread;
        private Thread m_MutexOwnershipThread;
        private ShowErrorInfo m_ShowErrorInfo;
        /// <summary>
        /// True only when this instance created the application mutex and received initial
        /// ownership; it stays false when the mutex already existed.
        /// </summary>
        private bool m_bMutexOwner;
        #endregion

        #region IIntegrityListenerService members

        void IIntegrityListenerService.Initialize(string integrityCheckerPath)
        {
            m_ListenerThreadExit = new EventWaitHandle(false, EventResetMode.ManualReset);
            if (!Mutex.TryOpenExisting(Constants.StartdriveMutexGUID, out m_StartdriveMutex))
            {
                // Another instance may create it first; then this one owns it only after waiting.
                m_StartdriveMutex = new Mutex(true, Constants.StartdriveMutexGUID, out m_bMutexOwner);
            }
            
            // Create an instance to preserve ui window handle and start IntegrityChecker.exe
            m_ShowErrorInfo = new ShowErrorInfo();
            // If the main window handle maps to no control in this process, the control stays null
            // and later errors throw without showing a message box.
            m_ShowErrorInfo.Init();
            
            var processStartInfo =
                    new ProcessStartInfo { FileName = integrityCheckerPath, WindowStyle = ProcessWindowStyle.Hidden };
            // Process.Start can return null, hence the null check; disposing the Process object
            // releases only the local handle, and the checker keeps running.
            Process.Start(processStartInfo)?.Dispose();
        }

        void IIntegrityListenerService.StartListener()
        {
            // Relies on Initialize having run, since both threads use the exit event and the
            // application mutex.
            if (!m_bMutexOwner)
            {
                m_MutexOwnershipThread = new Thread(WorkerThreadGetMutexOwnership);
                m_MutexOwnershipThread.Start();
            }

            m_IntegrityThread = new Thread(WorkerThread);
            m_IntegrityThread.Start();
        }

        void IIntegrityListenerService.Cleanup()
        {
            // Signal thread to exit
            m_ListenerThreadExit.Set();
            // The ownership thread may still wait on the mutex, so it ends before the mutex is disposed.
            m_MutexOwnershipThread?.Join();
            m_StartdriveMutex?.Dispose();
        }
        
        #endregion

        #region private/internal methods

        /// <summary>
        /// Returns the checker's mutex first, then the Tia failure event and the file failure event
        /// when each exists, so the list holds zero, two or three handles.
        /// </summary>
        private List<WaitHandle> AcquireMutexAndEventHandle()
        {
            var waitHandles = new List<WaitHandle>();
            Mutex integrityMutex;

            var timeout = DateTime.UtcNow;

            while (Mutex.TryOpenExisting(Constants.IntegrityMutexGUID, out integrityMutex) == false)
            {
                // If Mutex is not created by IntegrityChecker.exe, neither FileIntegrity nor Tia integrity Check container is enabled.
                var duration = DateTime.UtcNow - timeout;
                // TimeSpan.Seconds is the seconds part of the elapsed time, so the loop polls
                // without pause until about 11 seconds have passed, e.g. 10.9 s gives 10 and keeps
                // polling, while 11.0 s gives 11 and returns the empty list.
                if (duration.Seconds > 10)
                {
                    return waitHandles;
                }
            }

            waitHandles.Add(integrityMutex);

            EventWaitHandle fileNameCheckException;
            EventWaitHandle assemblyCheckException;
            EventWaitHandle.TryOpenExisting(Constants.TiaIntegrityFailedEventName, out fileNameCheckException);
            if (fileNameCheckException != null)
            {
                waitHandles.Add(fileNameCheckException);
            }

            EventWaitHandle.TryOpenExisting(Constants.FileIntegrityFailedEventName, out assemblyCheckException);
            if (assemblyCheckException != null)
            {
                waitHandles.Add(assemblyCheckException);
            }

            return waitHandles;
        }

        private void WorkerThread()
        {
            var msgArgs = new MessageBoxArguments
            {
                MessageBoxButtons = MessageBoxButtons.OK,
                MessageBoxIcon = MessageBoxIcon.Error
            };
            
            try
            {
                var waitHandles = AcquireMutexAndEventHandle();

                // Mutex could not able to acquired from IntegrityspecificData.Mutex. So no Integrity container has enabled.
                // A checker with one check enabled creates only that check's failure event.
                if (waitHandles.Count < 2)
                {
                    // Reached when the checker mutex never appeared or no failure event exists;
                    // setting the exit event afterwards also stops the ownership thread.
                    string rhinoMessageBoxText = new MultiLanguageString(Constants.MonitoringServiceStopped, typeof(Resources.Resources)).ToString();
                    msgArgs.CoreText = rhinoMessageBoxText;
                    m_ShowErrorInfo.MsgArguments = msgArgs;
                    m_ShowErrorInfo.integrityViolationError = rhinoMessageBoxText;
                    m_ShowErrorInfo.PostError();

                    m_ListenerThreadExit.Set();

                    return;
                }

                // The exit event is appended last, after two or three handles, so its index means
                // Cleanup was called and no error is shown.
                waitHandles.Add(m_ListenerThreadExit);

                // WaitAny returns the lowest signaled index. Index 0 means the checker released
                // its mutex and this thread now owns it, and it is reported as a violation like a
                // set failure event. If the checker ended while holding the mutex,
                // AbandonedMutexException is raised instead.
                var index = WaitHandle.WaitAny(waitHandles.ToArray());

                // With the mutex and both events the array holds four handles, so index 3 is the
                // exit event.
                if (index == waitHandles.Count - 1)
                {
                    // Closes the checker's handles opened here; the exit event stays for the other thread.
                    waitHandles.Remove(m_ListenerThreadExit);
                    waitHandles.ForEach(waitHandle => waitHandle.Dispose());
                    return;
                }

                // The other indexes all fall through to the violation message.
                switch (index)
                {
                    case 0:
                        break;
                    case 1:
                        break;
                    case 2:
                        break;
                    default:
                        break;
                }

                // Every index other than the exit event reaches this point.
                string rhinoMessageBoxText2 = new MultiLanguageString(Constants.IntegrityViolatedMessage, typeof(Resources.Resources)).ToString();
                msgArgs.CoreText = rhinoMessageBoxText2;
                m_ShowErrorInfo.MsgArguments = msgArgs;
                m_ShowErrorInfo.integrityViolationError = rhinoMessageBoxText2;
                m_ShowErrorInfo.PostError();

            }
            catch (AbandonedMutexException)
            {
                // Sets the exit event first so the ownership thread stops even if showing the
                // error fails.
                m_ListenerThreadExit.Set();

                string rhinoMessageBoxText3 = new MultiLanguageString(Constants.MonitoringServiceStopped, typeof(Resources.Resources)).ToString();
                msgArgs.CoreText = rhinoMessageBoxText3;
                m_ShowErrorInfo.MsgArguments = msgArgs;
                m_ShowErrorInfo.integrityViolationError = rhinoMessageBoxText3;
                m_ShowErrorInfo.PostError();
            }
        }

        /// <summary>
        /// Runs only when another instance already created the application mutex; waits for ownership,
        /// then holds it until the exit event is set.
        /// </summary>
        private void WorkerThreadGetMutexOwnership()
        {
            // The exit event is at index 0, so WaitAny returns it ahead of the mutex when both are
            // signaled and the loop ends.
            WaitHandle[] waitHandles = new WaitHandle[] { m_ListenerThreadExit, m_StartdriveMutex };

            int index = 0;
            do
            {
                try
                {
                    // Index 1 means the mutex was acquired; the next pass then waits only on the
                    // exit event.
                    index = WaitHandle.WaitAny(waitHandles);

                    if (index == 0)
                    {
                        // Give up trying to acquire mutex.
                        break;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this wait, so -1 keeps the loop
                    // running with the same switch to the exit event alone.
                    index = -1;
                }

                // The mutex is owned now: wait for the exit event alone.
                waitHandles = new WaitHandle[] { m_ListenerThreadExit };
            } while (index != 0);
        }
        
        #endregion
        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes repeated calls no-ops; there is no finalizer, so only the disposing
        /// path releases anything.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    m_StartdriveMutex.Dispose();
                    m_ListenerThreadExit.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// WorkerThread sets the message arguments and text before PostError; both are read only when
    /// the queued work item runs.
    /// </summary>
    class ShowErrorInfo
    {
        internal MessageBoxArguments MsgArguments { get; set; }

        private Control m_MainControl;

        internal string integrityViolationError { get; set; }

        internal void Init()
        {
            var mainHwnd = Process.GetCurrentProcess().MainWindowHandle;
            m_MainControl = Control.FromHandle(mainHwnd);
        }

        internal void PostError()
        {
            // Queued so that the watcher thread returns at once instead of waiting on the UI
            // thread.
            ThreadPool.QueueUserWorkItem(RaiseSecurityException);
        }

        private void RaiseSecurityException(object callback)
        {
            MessageBoxShow msgBox = ShowMessageBox;
            // Invoke blocks until the message box is closed, so the exception follows the user's
            // acknowledgement. When the control is null or already on the calling thread, no box
            // is shown.
            if (m_MainControl != null && m_MainControl.InvokeRequired)
            {
                m_MainControl?.Invoke(msgBox, MsgArguments);
            }

            // Thrown on a thread-pool thread, where nothing in this code catches it.
            throw new SecurityException(integrityViolationError);
        }

        private delegate void MessageBoxShow(MessageBoxArguments msgArgs);

        private void ShowMessageBox(MessageBoxArguments msgArgs)
        {
            MessageBox.Show(msgArgs);
        }
    }
}

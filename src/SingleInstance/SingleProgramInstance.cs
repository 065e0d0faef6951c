using System;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace SingleInstance
{
    /// <summary>
    /// Class for checking if another process of the same assembly is running.
    /// </summary>
    public class SingleProgramInstance : IDisposable
    {
        // used for SetForegroundWindow function (puts the window to the foreground)
        private const int SW_RESTORE = 9;

        #region PInvoke

        // The SetForegroundWindow function puts the thread that created the specified window into the
        // foreground and activates the window.
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        // The ShowWindowAsync function shows a Window, but does not wait for the
        // window's thread to finish processing the activation.
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);

        #endregion

        /// <summary>
        /// Owned only when this object created the mutex, and Release depends on that.
        /// </summary>
        private Mutex _processSync;

        // is only true if the mutex is new
        private bool _owned;

        /// <summary>
        /// Builds a new instance
        /// </summary>
        public SingleProgramInstance()
        {
            // Initial ownership is granted only when the mutex is newly created. If another
            // process already made it, _owned is false and this thread does not hold it.
            _processSync = new Mutex(true, Assembly.GetExecutingAssembly().GetName().Name, out _owned);
        }

        /// <summary>
        /// Builds a new instance
        /// </summary>
        /// <param name="identifier">the part that is constant as any additional identifier is private to the instance and so can't be 
        /// filled here</param>
        public SingleProgramInstance(string identifier)
        {
            // The name is the assembly name with identifier appended: assembly "App" and "-X" give
            // "App-X".
            _processSync = new Mutex(true, Assembly.GetExecutingAssembly().GetName().Name + identifier, out _owned);
        }

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="identifier">the identifier</param>
        /// <param name="isIdentifierOnly">if it's and identifier only and the assembly name should not be prefixed</param>
        public SingleProgramInstance(string identifier, bool isIdentifierOnly)
        {
            string name = string.Empty;
            // Falls back to the bare assembly name, not assembly name plus identifier, when
            // identifier is empty or isIdentifierOnly is false.
            if (identifier != null && identifier.Length > 0 && isIdentifierOnly != false)
            {
                name = identifier;
            }
            else
            {
                name = Assembly.GetExecutingAssembly().GetName().Name;
            }
            _processSync = new Mutex(true, name, out _owned);
        }

        /// <summary>
        /// Closes the Mutex, if it was owned. Does nothing if not. Only the owning thread can
        /// release it, and the finalizer thread never is that thread.
        /// </summary>
        ~SingleProgramInstance()
        {
            if (_owned)
            {
                _processSync.Close();
            }
        }

        /// <summary>
        /// Returns true if it's the only instance of the assembly
        /// </summary>
        public bool IsSingleInstance
        {
            get { return _owned; }
        }

        /// <summary>
        /// Raises the windows of the other instance to notify
        /// the user that there is already an instance running
        /// </summary>
        public void RaiseOtherProcess()
        {
            // Other copies are found by a process name equal to the assembly name, so a renamed
            // executable is not found.
            Process current = Process.GetCurrentProcess();

            string me = Assembly.GetExecutingAssembly().GetName().Name;

            foreach (Process process in Process.GetProcessesByName(me))
            {
                // Ignore the current process
                if (current.Id != process.Id)
                {
                            // Get the window handle
                            IntPtr hWnd = process.MainWindowHandle;

                            // Restore the program.
                            if (IsIconic(hWnd))
                            {
                                // Minimised windows are restored first, because
                                // SetForegroundWindow alone does not restore them.
                                ShowWindowAsync(hWnd, SW_RESTORE);
                            }

                            // Activate the application.
                            SetForegroundWindow(hWnd);

                    // We found the other process, so we can exit.
                    break;

                }
            }
        }

        /// <summary>
        /// Releases the singleton, if it was owned. Does nothing else.
        /// </summary>
        private void Release()
        {
            // A Mutex can be released only by the thread that acquired it. Clearing _owned makes
            // repeated calls do nothing.
            if (_owned)
            {
                _processSync.ReleaseMutex();
                _owned = false;
            }
        }

        /// <summary>
        /// Disposes the singleton and releases it if owned.
        /// </summary>
        public void Dispose()
        {
            Release();
            // Closing the handle lets a later instance in this process create the mutex anew.
            _processSync.Close();
            // The mutex is already released, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
    }
}

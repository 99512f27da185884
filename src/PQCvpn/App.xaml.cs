/*
 * Runs the WPF app as a single instance and logs startup to a file in the user's local app data
 * folder. The first process owns a named mutex and opens MainWindow. On exit it kills processes
 * matched by name that run from an sbin folder. A later process only brings the first one's window
 * forward and shuts down. The static _isMainInstance flag decides which path OnExit and
 * ProcessExit take, and unhandled exceptions are shown in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace PQCvpn
{
    public partial class App : Application
    {
        #region Windows API for window management
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        
        private const int SW_RESTORE = 9;
        #endregion
        
        /// <summary>
        /// Assigned once in the static constructor, which runs before any Log call can read them.
        /// </summary>
        private static readonly string LogDir;
        private static readonly string LogPath;
        private static Mutex? _mutex;
        private const string MutexName = "PQCvpn_SingleInstance_Mutex";
        private static bool _isMainInstance = false;

        /// <summary>
        /// Appends one line stamped with local time only, no date. The folder is recreated if it is
        /// missing, and any write error is dropped, so logging never throws.
        /// </summary>
        public static void Log(string msg)
        {
            try
            {
                if (!Directory.Exists(LogDir))
                    Directory.CreateDirectory(LogDir);
                
                File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// Runs before any App member is first used, so its line starts each launch's entries. The
        /// file is only appended to and is never trimmed.
        /// </summary>
        static App()
        {
            // Use fixed path for logging
            LogDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PQCvpn"
            );
            LogPath = Path.Combine(LogDir, "pqcvpn_startup.log");
            
            Log("=== App Starting ===");
        }

        public App()
        {
            Log("App constructor");
            // The dispatcher handler covers the UI thread; the AppDomain handler catches
            // exceptions from other threads.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Log("OnStartup called");
            
            // Single instance check
            // The named mutex is requested with initial ownership; createdNew is false when
            // another process already holds the name, which marks this one as a second instance.
            _mutex = new Mutex(true, MutexName, out var createdNew);
            
            // Shutdown followed by return skips base.OnStartup and the window. _isMainInstance
            // stays false, so OnExit neither kills processes nor releases a mutex this process
            // never owned.
            if (!createdNew)
            {
                Log("Another instance detected. Bringing existing window to front.");
                BringExistingWindowToFront();
                Shutdown();
                return;
            }
            
            _isMainInstance = true;
            // Registered only by the main instance; cleanup runs again when the process ends, and
            // a repeat pass acts only on processes still running.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            
            base.OnStartup(e);
            var window = new MainWindow();
            window.Show();
            Log("OnStartup done");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_isMainInstance)
            {
                Log("OnExit called - main instance cleaning up pqcvpn processes");
                KillPQCVPNProcesses();
                
                // Release mutex
                try
                {
                    // ReleaseMutex throws when the calling thread does not own the mutex, and the
                    // catch absorbs that.
                    _mutex?.ReleaseMutex();
                    _mutex?.Dispose();
                }
                catch { }
            }
            else
            {
                Log("OnExit called - secondary instance, skipping process cleanup");
            }
            base.OnExit(e);
        }

        private void OnProcessExit(object? sender, EventArgs e)
        {
            if (_isMainInstance)
            {
                Log("ProcessExit event - main instance final cleanup");
                KillPQCVPNProcesses();
            }
        }

        private static void KillPQCVPNProcesses()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                // Processes are matched by name without the file extension.
                var processes = Process.GetProcessesByName("pqcvpn");
                foreach (var proc in processes)
                {
                    try
                    {
                        // Don't kill ourselves
                        if (proc.Id == currentProcess.Id)
                            continue;
                            
                        // Check if process is from pqcvpn\\sbin directory
                        string? processPath = null;
                        // MainModule can throw, for example when access to another process is
                        // denied; the path then stays null.
                        try
                        {
                            processPath = proc.MainModule?.FileName;
                        }
                        catch { }
                        
                        // Only kill if path contains 'pqcvpn\\sbin' in any case, as Windows paths
                        // are, or process path is null
                        if (processPath == null || 
                            processPath.Contains("pqcvpn\\sbin", StringComparison.OrdinalIgnoreCase) || 
                            processPath.Contains("pqcvpn/sbin", StringComparison.OrdinalIgnoreCase))
                        {
                            proc.Kill();
                            // Waits up to 2000 ms for the process to end, then moves on either
                            // way.
                            proc.WaitForExit(2000);
                            Log($"Killed pqcvpn process (PID: {proc.Id})");
                        }
                        else
                        {
                            Log($"Skipped process (PID: {proc.Id}, Path: {processPath})");
                        }
                    }
                    catch (Exception ex2)
                    {
                        Log("Failed to kill process: " + ex2.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Error killing pqcvpn processes: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks for another process with this one's name that has a main window, restores the
        /// window if it is minimized, and brings it to the foreground. Only the first such window
        /// is used. A process without a visible main window has a zero handle and is skipped.
        /// </summary>
        private static void BringExistingWindowToFront()
        {
            try
            {
                var current = Process.GetCurrentProcess();
                var processes = Process.GetProcessesByName(current.ProcessName);
                
                foreach (var process in processes)
                {
                    if (process.Id != current.Id)
                    {
                        var windowHandle = process.MainWindowHandle;
                        if (windowHandle != IntPtr.Zero)
                        {
                            if (IsIconic(windowHandle))
                            {
                                ShowWindow(windowHandle, SW_RESTORE);
                            }
                            SetForegroundWindow(windowHandle);
                            Log("Brought existing window to front");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Error bringing window to front: " + ex.Message);
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                "Unhandled Exception:\n" + e.Exception.Message + "\n\nStack Trace:\n" + e.Exception.StackTrace,
                "PQCvpn Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
            // Marking the exception handled stops the dispatcher from crashing, and Shutdown(1)
            // then exits with code 1 through the normal OnExit cleanup.
            e.Handled = true;
            Shutdown(1);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so ex may be null. This event has no
            // Handled flag, so a terminating exception still ends the process after the box
            // closes.
            var ex = e.ExceptionObject as Exception;
            MessageBox.Show(
                "Fatal Exception:\n" + ex?.Message + "\n\nStack Trace:\n" + ex?.StackTrace,
                "PQCvpn Fatal Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }
}

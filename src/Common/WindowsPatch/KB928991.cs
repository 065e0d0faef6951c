/*
 * Detects a Windows XP machine where an event subscription to WMIACPIEvent in root\wmi fails even
 * though the class is defined, and tries to repair it by restarting the WMI service through cmd.
 * Fix is the entry point. It checks the OS version, probes by starting and stopping an event
 * watcher, checks the class definition, and only then runs WorkAround and probes again. WorkAround
 * uses a named mutex so that one process at a time does the restart, while any other caller polls
 * the probe. Outcomes are recorded under a per-user registry key, and failures are reported
 * through the inherited DebugInfoTrace, not thrown.
 */
using System;
using System.Management;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using SingleInstance;

namespace Common.WindowsPatch
{
    class KB928991 : Patch
    {
        /// <summary>
        /// The enum is backed by long so that 0x8004100C, which is above int.MaxValue, fits as a
        /// positive value.
        /// </summary>
        public enum ErrorCode : long
        {
            UNKNOWN = -1,
            S_OK = 0,
            S_FALSE = 1,
            MANAGEMENT_NOT_SUPPORTED = 0x8004100C,
        }

        /// <summary>
        /// This key lives under HKEY_CURRENT_USER and is built once, when the type is initialized,
        /// from the application's company name.
        /// </summary>
        public static string RegistryPath_KB928991 = "SOFTWARE\\" + Application.CompanyName + "\\Windows Patch\\KB928991";//HKCU\\
        /// <summary>
        /// WorkAround uses this as the whole mutex name. MainProgram passes the same text to a
        /// constructor that prefixes the assembly name, so the two mutexes are separate.
        /// </summary>
        public const string PatchMutexStr = "Zalvevia-KB928991";
        public const string WMIACPINamespace = "root\\wmi";
        public const string WMIACPIEventClass = "WMIACPIEvent";
        /// <summary>
        /// Fix returns this unchanged when it throws, which is UNKNOWN if no earlier call has set
        /// it.
        /// </summary>
        private ErrorCode fixResult = ErrorCode.UNKNOWN;

        public bool IsOSMatched()
        {
            try
            {
                if ((Environment.OSVersion.Version.Major == 5) && (Environment.OSVersion.Version.Minor == 1))//xp
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return false;
        }

        /// <summary>
        /// Probes the subscription by starting a watcher and stopping it at once, without waiting
        /// for events. Any ManagementException gives MANAGEMENT_NOT_SUPPORTED, whatever status it
        /// carries, and any other exception gives UNKNOWN. Fix and WaitOthersToDoWorkAround both
        /// use this to judge whether the repair is needed or done.
        /// </summary>
        public ErrorCode IsAbleToRegisterWmiAcpiEvent()
        {
            ErrorCode retval = ErrorCode.S_OK;
            ManagementEventWatcher eventWatcher = null;

            try
            {
                WqlEventQuery eventQuery = new WqlEventQuery(WMIACPIEventClass);
                ManagementScope managementScope = new ManagementScope(WMIACPINamespace);
                eventWatcher = new ManagementEventWatcher(managementScope, eventQuery);

                // The handler does nothing, so an event that arrives between Start and Stop is
                // dropped.
                eventWatcher.EventArrived += new EventArrivedEventHandler(HandleWMIACPIEvent);
                eventWatcher.Start();

                eventWatcher.Stop();
                eventWatcher.Dispose();
                eventWatcher = null;

                retval = ErrorCode.S_OK;
            }
            catch (ManagementException ex)
            {
                DebugInfoTrace(ex);
                retval = ErrorCode.MANAGEMENT_NOT_SUPPORTED;
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
                retval = ErrorCode.UNKNOWN;
            }
            finally
            {
                // Still set when Start or Stop threw and the Dispose above was skipped.
                if (eventWatcher != null)
                {
                    eventWatcher.Dispose();
                }
            }

            return retval;
        }

        private void HandleWMIACPIEvent(object sender, EventArrivedEventArgs e)
        {
        }

        /// <summary>
        /// Returns true when the query yields at least one object. A bad namespace or query, or any
        /// other exception, gives false, just like an empty result.
        /// </summary>
        public bool IsWmiInstanceExist(string szWmiNamespace, string szWmiQuery)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(szWmiNamespace, szWmiQuery, null))
                using (ManagementObjectCollection objCol = s.Get())
                {
                    if (objCol.Count > 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return false;
        }

        /// <summary>
        /// Stops at the first query that finds something. An empty array gives false, and a null
        /// array throws inside the loop and also gives false.
        /// </summary>
        public bool IsAnyWmiInstanceExist(string szWmiNamespace, string[] szArrayWmiQueries)
        {
            try
            {
                for (int i = 0; i < szArrayWmiQueries.Length; i++)
                {
                    if (IsWmiInstanceExist(szWmiNamespace, szArrayWmiQueries[i]))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return false;
        }

        /// <summary>
        /// Runs every query and is true only if each one found something. For example, with three
        /// queries of which two match, count ends at 2, not 3, so the result is false. An empty
        /// array gives 0 == 0, which is true.
        /// </summary>
        public bool IsAllWmiInstancesExist(string szWmiNamespace, string[] szArrayWmiQueries)
        {
            try
            {
                int count = 0;
                for (int i = 0; i < szArrayWmiQueries.Length; i++)
                {
                    if (IsWmiInstanceExist(szWmiNamespace, szArrayWmiQueries[i]))
                    {
                        count++;
                    }
                }

                if (count == szArrayWmiQueries.Length)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return false;
        }

        public bool IsMachineMadeInZalvevia()
        {
            try
            {
                // A META_CLASS query returns class definitions, so this is true when WMIACPIEvent
                // is defined in root\wmi, even while subscribing to it fails.
                string[] szArrayWmiQueries =
                {
                    "SELECT * FROM META_CLASS WHERE __CLASS = \"WMIACPIEvent\""
                };

                return IsAnyWmiInstanceExist(WMIACPINamespace, szArrayWmiQueries);
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return false;
        }

        /// <summary>
        /// A KB value with no case leaves the path empty, so this returns false, as it also does
        /// for a null or empty value name. CreateSubKey creates any missing part of the path.
        /// </summary>
        private bool WriteKBRegistryKey(KB kb, string key, object value, RegistryValueKind rvk)
        {
            try
            {
                string szRegistryPath = string.Empty;

                switch (kb)
                {
                    case KB.KB928991:
                        {
                            szRegistryPath = RegistryPath_KB928991;
                        }
                        break;
                    default:
                        break;
                }

                if ((null == szRegistryPath) || (0 == szRegistryPath.Length))
                {
                    return false;
                }

                if ((null == key) || (0 == key.Length))
                {
                    return false;
                }

                RegistryKey RegKey = Registry.CurrentUser.CreateSubKey(szRegistryPath);
                if (RegKey != null)
                {
                    RegKey.SetValue(key, value, rvk);
                    RegKey.Close();
                    RegKey = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return false;
        }

        /// <summary>
        /// Returns null for an unknown KB, an empty name, a missing key or value, or an exception,
        /// and callers can't tell these cases apart.
        /// </summary>
        private object ReadKBRegistryKey(KB kb, string key)
        {
            object retValue = null;

            try
            {
                string szRegistryPath = string.Empty;

                switch (kb)
                {
                    case KB.KB928991:
                        {
                            szRegistryPath = RegistryPath_KB928991;
                        }
                        break;
                    default:
                        break;
                }

                if ((null == szRegistryPath) || (0 == szRegistryPath.Length))
                {
                    return retValue;
                }

                if ((null == key) || (0 == key.Length))
                {
                    return retValue;
                }

                RegistryKey RegKey = Registry.CurrentUser.OpenSubKey(szRegistryPath);
                if (RegKey != null)
                {
                    retValue = RegKey.GetValue(key, null);
                    RegKey.Close();
                    RegKey = null;
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return retValue;
        }

        /// <summary>
        /// Returns S_OK only when this process held the mutex and cmd exited. A process that found
        /// the mutex taken waits for the probe and returns S_FALSE, as does any exception.
        /// </summary>
        private ErrorCode WorkAround()
        {
            string[] szCommandArray = null;
            try
            {
                bool bOtherProcessDoingWorkAround = false;

                // Because isIdentifierOnly is true, PatchMutexStr is the full mutex name.
                // Disposing at the end of the using releases the mutex, also on the early return
                // below.
                using (SingleProgramInstance singleInstance = new SingleProgramInstance(PatchMutexStr, true))
                {
                    if (singleInstance.IsSingleInstance)
                    {
                        // This is written before the restart, so the executable path is recorded
                        // even if the restart throws.
                        WriteKBRegistryKey(KB.KB928991, "Patch Application", Application.ExecutablePath, RegistryValueKind.String);

                        // The /y switch answers yes to net stop's prompt about dependent services.
                        // The final exit ends cmd; without it, cmd would keep reading its open
                        // stdin and WaitForExit would never return.
                        szCommandArray = new string[]
                        {
                                "net stop winmgmt /y",
                                "net start winmgmt",
                                "net start sharedaccess",
                                "net start wscsvc",

                                "exit"
                        };

                        Process process = new Process();

                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.FileName = "cmd.exe";
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.RedirectStandardInput = true;
                        process.StartInfo.RedirectStandardOutput = true;
                        // All commands go through the stdin of one cmd instance, so they run in
                        // order and each finishes before the next is read. Its output is read
                        // and dropped, so a full pipe cannot stop cmd before it exits.
                        process.Start();
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();

                        foreach (string szCommand in szCommandArray)
                        {
                            if ((szCommand != null) && (szCommand.Length > 0))
                            {
                                process.StandardInput.WriteLine(szCommand);
                            }
                        }

                        if (process != null)
                        {
                            process.WaitForExit();
                            process.Refresh();
                            if (process.HasExited)
                            {
                                process.Close();
                            }
                        }

                        // This is written only after cmd has exited. It records that the restart
                        // ran, not that the probe now passes.
                        WriteKBRegistryKey(KB.KB928991, "Patched", 1, RegistryValueKind.DWord);

                        return ErrorCode.S_OK;
                    }
                    bOtherProcessDoingWorkAround = true;
                }

                if (bOtherProcessDoingWorkAround == true)
                {
                    WaitOthersToDoWorkAround(10 * 1000, 30 * 1000);
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return ErrorCode.S_FALSE;
        }

        /// <summary>
        /// Polls the probe every millisecondsCheckTimeout until it returns S_OK or the loop reaches
        /// millisecondsMaxTimeout. With 10 000 and 30 000, i takes the values 0, 10 000 and 20 000,
        /// so there are at most three sleeps and probes, about 30 seconds in all. A maximum of 0
        /// returns without probing, and a negative argument returns at once.
        /// </summary>
        public void WaitOthersToDoWorkAround(int millisecondsCheckTimeout, int millisecondsMaxTimeout)
        {
            try
            {
                if ((millisecondsCheckTimeout < 0) || (millisecondsMaxTimeout < 0))
                {
                    return;
                }

                for (int i = 0; i < millisecondsMaxTimeout; i += millisecondsCheckTimeout)
                {
                    Thread.Sleep(millisecondsCheckTimeout);
                    if (ErrorCode.S_OK == IsAbleToRegisterWmiAcpiEvent())
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }

        /// <summary>
        /// Returns S_OK when no repair is needed and also when the repair worked, and S_FALSE when
        /// the probe still fails after WorkAround.
        /// </summary>
        public ErrorCode Fix()
        {
            try
            {
                // The conditions run in order, so the probe runs only on XP and the class query
                // runs only after the probe has failed.
                if (IsOSMatched() &&
                IsAbleToRegisterWmiAcpiEvent() == ErrorCode.MANAGEMENT_NOT_SUPPORTED &&
                IsMachineMadeInZalvevia())
                {
                    WorkAround();
                    // WorkAround's own result is ignored. A fresh probe decides, so a restart done
                    // by another process still counts as success.
                    if (IsAbleToRegisterWmiAcpiEvent() == ErrorCode.S_OK)
                    {
                        fixResult = ErrorCode.S_OK;
                        return fixResult;
                    }
                    else
                    {
                        fixResult = ErrorCode.S_FALSE;
                        return fixResult;
                    }
                }
                else
                {
                    fixResult = ErrorCode.S_OK;
                    return fixResult;
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }

            return fixResult;
        }
    }
}

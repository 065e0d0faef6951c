using System;
using System.Windows.Forms;
using Microsoft.Win32;
using SingleInstance;
using InformationTrace;

namespace OSDUtility
{
    static class Program
    {
        /// <summary>
        /// Only one copy shows the OSD. A later copy hands its command line to the running one
        /// through the "Command Line" registry value, which the running copy's exit timer polls,
        /// and exits.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                using (SingleProgramInstance singleInstance = new SingleProgramInstance())
                {
                    if (singleInstance.IsSingleInstance)
                    {
                        Application.Run(new MainForm(args));
                    }
                    else
                    {
                        RegistryKey rKey = Registry.CurrentUser.CreateSubKey(MainForm.ProductRegistryPath);
                        rKey.SetValue(MainForm.CommandLineRegKey, string.Join(" ", args));
                        rKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                new DebugInfoTrace(false, false).traceInfo("Exception: " + ex.ToString());
            }
        }
    }
}

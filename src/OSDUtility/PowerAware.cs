using System;
using System.Runtime.InteropServices;

namespace OSDUtility
{
    /// <summary>
    /// Asks Windows (Vista and later) to send the form WM_POWERBROADCAST / PBT_POWERSETTINGCHANGE
    /// when the active power scheme changes.
    /// </summary>
    class PowerAware
    {
        public static Guid GUID_POWERSCHEME_PERSONALITY = new Guid("245D8541-3943-4422-B025-13A784F679B7");
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        /// <summary>
        /// The header of the message's LParam; DataLength bytes of data follow it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

        private IntPtr m_hPowerNotify = IntPtr.Zero;

        public PowerAware(MainForm form)
        {
            try
            {
                m_hPowerNotify = RegisterPowerSettingNotification(form.Handle, ref GUID_POWERSCHEME_PERSONALITY, DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            catch (Exception ex)
            {
                form.DebugInfoTrace(ex);
            }
        }
    }
}

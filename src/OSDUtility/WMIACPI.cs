/*
 * Links the form to the BIOS hot-key interface in WMI's root\wmi namespace. The constructor
 * subscribes to WMIACPIEvent and starts the watcher, and each event that arrives has its Data
 * bytes posted to the form's ParseWMIEventData; SetSilentModeOff invokes a method of the
 * WMIACPIMethod class. All three WMI steps catch any exception and pass it to the form's
 * DebugInfoTrace, so none of them throws to its caller.
 */
using System;
using System.Management;

namespace OSDUtility
{
    /// <summary>
    /// Receives the BIOS hot-key events (WMIACPIEvent in root\wmi) and hands each event's 32 data
    /// bytes to the form on its UI thread; calls the BIOS's WMI methods.
    /// </summary>
    class WMIACPI
    {
        /// <summary>
        /// Byte 0 of an event's data.
        /// </summary>
        public enum Event
        {
            WLAN = 2,
            Camera = 4,
            Brightness = 8,
            Volume = 9,
            Mute = 10,
            Extend_Key = 20,
            LaunchKey1 = 24,
            LaunchKey2 = 25,
            LaunchKey3 = 26,
            LaunchKey4 = 27,
            LockKeys = 28,
            Touch_Pad = 35,
            Silent_Mode = 36,
            Volume_Up = 37,
            Volume_Down = 38,
            WMI_Read = 0xF0,
            WMI_Write = 0xF1,
            WMI_Method = 0xF2,
        };

        public enum ControlEvent
        {
            SilentModeOff,
        };

        private const string WMIACPINamespace = "root\\wmi";
        private const string WMIACPIEventClass = "WMIACPIEvent";
        private const string WMIACPIMethodClass = "WMIACPIMethod";
        private const string SilentModeOffMethod = "SilentModeOff";
        private MainForm m_form;
        private ManagementEventWatcher m_eventWatcher;

        public WMIACPI(MainForm form)
        {
            m_form = form;
            try
            {
                m_eventWatcher = new ManagementEventWatcher(new ManagementScope(WMIACPINamespace), new WqlEventQuery(WMIACPIEventClass));
                m_eventWatcher.EventArrived += new EventArrivedEventHandler(HandleWMIACPIEvent);
                // Start throws when the namespace or the event class is missing; the catch only
                // traces that, so the form then runs without hot-key events.
                m_eventWatcher.Start();
            }
            catch (Exception ex)
            {
                m_form.DebugInfoTrace(ex);
            }
        }

        private void HandleWMIACPIEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                byte[] evBytes = (byte[])e.NewEvent["Data"];
                // EventArrived is raised on the watcher's thread. BeginInvoke posts the bytes to
                // the form's thread and returns without waiting, so parsing never holds up the
                // watcher. Data that is not a byte array fails the cast and is only traced.
                m_form.BeginInvoke(new Action<byte[]>(m_form.ParseWMIEventData), new object[] { evBytes });
            }
            catch (Exception ex)
            {
                m_form.DebugInfoTrace(ex);
            }
        }

        public void SetSilentModeOff()
        {
            try
            {
                // A static call with no arguments; its return value is not read.
                new ManagementClass(WMIACPINamespace, WMIACPIMethodClass, null).InvokeMethod(SilentModeOffMethod, null);
            }
            catch (Exception ex)
            {
                m_form.DebugInfoTrace(ex);
            }
        }
    }
}

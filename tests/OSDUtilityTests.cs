extern alias osd;

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using MainForm = osd::OSDUtility.MainForm;

namespace Tests
{
    /// <summary>
    /// Runs OSDUtility.exe's entry point on its own thread, with a WMI repository and an audio
    /// state file of its own, and sends it events through the WMI stand-in's folder.
    /// </summary>
    public class Osd : IDisposable
    {
        /// <summary>
        /// A unique folder for each fixture, holding the WMI classes, the audio state file and the
        /// temporary event file.
        /// </summary>
        public readonly string Repository = Path.Combine(Path.GetTempPath(), "osd-" + Guid.NewGuid().ToString("N"));
        public readonly string AudioState;
        public MainForm Form;
        public Thread UiThread;
        private int m_events;

        public Osd()
        {
            Directory.CreateDirectory(Path.Combine(Repository, "root", "wmi", "WMIACPIEvent"));
            Directory.CreateDirectory(Path.Combine(Repository, "root", "wmi", "WMIACPIMethod"));
            AudioState = Path.Combine(Repository, "audio.txt");
            // The level starts at 0.48 and unmuted. The volume test writes the state it needs
            // before each step.
            File.WriteAllText(AudioState, "0.48 0");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Repository);
            Environment.SetEnvironmentVariable("AUDIO_ENDPOINT_STATE", AudioState);
            // Application.Run blocks until the form closes, so it gets its own thread. Main's
            // [STAThread] applies only to a process's first thread, so a thread started here must
            // be set to STA explicitly for WinForms.
            UiThread = new Thread(delegate () { Main(); });
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            // The loop also stops if the thread dies, so a program that ends at once does not hold
            // up the fixture for the full timeout.
            Until(() => (Form = FindForm()) != null && Form.IsHandleCreated || !UiThread.IsAlive);
            // The subscription is made once the form is shown.
            Assert.True(Until(() => Field("wmiAcpi") != null));
        }

        // The newest: Mono keeps a form that closed while loading in the list.
        private static MainForm FindForm()
        {
            MainForm found = null;
            foreach (Form form in Application.OpenForms)
            {
                // Keeps the last MainForm in the list, not the first.
                found = (form as MainForm) ?? found;
            }
            return found;
        }

        public static void Main(params string[] args)
        {
            // The args array is the entry point's one string[] parameter, so it is wrapped in an
            // object[].
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        public void Dispose()
        {
            // A second copy started with -t hands it to the running one, which then closes.
            if (UiThread.IsAlive)
            {
                // "-t" is the argument a second copy hands to the running one. Join is bounded so
                // that a copy that never closes cannot hang the test run.
                Main("-t");
                UiThread.Join(5000);
            }
            Directory.Delete(Repository, true);
        }

        /// <summary>
        /// Checks the condition at least once, then every 20 ms. It returns true as soon as the
        /// condition holds, or false once the limit has passed, for example after just over 3000 ms
        /// by default.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 3000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public object Field(string name)
        {
            // Control.Invoke runs the lookup on the form's thread and blocks until it returns.
            // When it is already called from that thread, as in TrayShown, it runs the call
            // directly.
            return OnForm(() => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
        }

        public object OnForm(Func<object> call)
        {
            return Form.Invoke(call);
        }

        public Image Overlay
        {
            // The PictureBox is fetched on the UI thread, but its Image is read on the caller's
            // thread.
            get { return ((PictureBox)Field("m_pictureBox_OSDDisplay")).Image; }
        }

        public bool TrayShown(string name)
        {
            return (bool)OnForm(() => ((NotifyIcon)Field(name)).Visible);
        }

        /// <summary>
        /// The art that InitOSDInfoProfile loaded for an event code: "osdIco", "osdImg" or "notificationIco".
        /// </summary>
        public object Art(int code, string kind, int index)
        {
            // OSDInfoArray is indexed by event code. Each entry's public field named kind is
            // itself an array, indexed by index.
            object info = ((Array)Field("OSDInfoArray")).GetValue(code);
            return ((Array)info.GetType().GetField(kind).GetValue(info)).GetValue(index);
        }

        /// <summary>
        /// Sends one event as the BIOS would: byte 0 is the code, then (index, value) pairs.
        /// </summary>
        public void Send(int length, int code, params int[] bytes)
        {
            // The length is a parameter so that malformed events can be sent, such as the 31-byte
            // one below. For example, Send(32, 8, 11, 3) sets data[0] = 8 and data[11] = 3, and
            // every other byte stays 0.
            byte[] data = new byte[length];
            data[0] = (byte)code;
            for (int i = 0; i < bytes.Length; i += 2)
            {
                data[bytes[i]] = (byte)bytes[i + 1];
            }
            // The file is written under a temporary name outside the class folder and then moved
            // in, so the watcher never reads a half-written event. The six-digit counter makes the
            // ordinal order of the names, which the watcher sorts by, follow the order the events
            // were sent.
            string file = Path.Combine(Repository, "event.tmp");
            File.WriteAllBytes(file, data);
            File.Move(file, Path.Combine(Repository, "root", "wmi", "WMIACPIEvent", (++m_events).ToString("D6")));
        }

        /// <summary>
        /// Sends a 32-byte event and waits until the overlay changes; gives the new overlay, or null.
        /// </summary>
        public Image Show(int code, params int[] bytes)
        {
            // Waits up to 1 s for a new, non-null overlay. An event that leaves the same Image
            // reference in place gives null, just as one that shows nothing does.
            Image before = Overlay;
            Send(32, code, bytes);
            Until(() => Overlay != before && Overlay != null, 1000);
            return (Overlay != before) ? Overlay : null;
        }

        public void WaitForClear()
        {
            // Allows 4 s, which covers the time the overlay stays up and then fades.
            Assert.True(Until(() => Overlay == null, 4000));
        }

        /// <summary>
        /// The blue bars drawn across the overlay's middle row.
        /// </summary>
        public static int Bars(Image overlay)
        {
            Bitmap bitmap = (Bitmap)overlay;
            int bars = 0;
            bool inBar = false;
            // Scans the middle row from left to right and counts each start of a run of exactly
            // Color.Blue. For example, blue, blue, white, blue counts 2.
            for (int x = 0; x < bitmap.Width; x++)
            {
                bool blue = bitmap.GetPixel(x, bitmap.Height / 2).ToArgb() == Color.Blue.ToArgb();
                if (blue && !inBar)
                {
                    bars++;
                }
                inBar = blue;
            }
            return bars;
        }
    }

    public class OSDUtilityTests : IClassFixture<Osd>
    {
        /// <summary>
        /// These are the byte-0 codes of WMIACPI.Event.
        /// </summary>
        private const int WLAN = 2, Brightness = 8, Mute = 10, LockKeys = 28, Touch_Pad = 35, Silent_Mode = 36;
        private const int Volume_Up = 37, Volume_Down = 38, WMI_Read = 0xF0, Camera = 4;
        private readonly Osd m_osd;

        public OSDUtilityTests(Osd osd)
        {
            m_osd = osd;
        }

        [Fact]
        public void StartsAtTheBottomCentreWithTrayIcons()
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            MainForm form = m_osd.Form;
            // Polled, because the form may move after it is shown. The expected position centres
            // the form horizontally and puts its top two form heights above the screen's bottom
            // edge.
            Assert.True(Osd.Until(() => (Point)m_osd.OnForm(() => form.Location) == new Point((screen.Width - form.Width) / 2, screen.Height - form.Height * 2)));
            Assert.True(form.TopMost);
            Assert.NotNull(m_osd.Field("m_notifyIcon_TPD"));
            Assert.NotNull(m_osd.Field("m_notifyIcon_ScrLock"));
            // A brightness event with level 0 gives a 310×64 overlay.
            Assert.Equal(new Size(310, 64), m_osd.Show(Brightness, 11, 0).Size);
        }

        [Fact]
        public void WlanShowsItsOnOrOffIcon()
        {
            // Byte 13 picks the icon: 1 gives art 0 and 0 gives art 1. The value 2 shows nothing.
            Assert.Same(m_osd.Art(WLAN, "osdIco", 0), m_osd.Show(WLAN, 13, 1));
            Assert.Same(m_osd.Art(WLAN, "osdIco", 1), m_osd.Show(WLAN, 13, 0));
            Assert.Null(m_osd.Show(WLAN, 13, 2));
        }

        [Fact]
        public void BrightnessDrawsOneBarMoreThanItsLevelUpToEight()
        {
            // Byte 11 is the level: 3 draws 4 bars, 200 is capped at 8 bars, and 0 still draws 1.
            Assert.Equal(4, Osd.Bars(m_osd.Show(Brightness, 11, 3)));
            Assert.Equal(8, Osd.Bars(m_osd.Show(Brightness, 11, 200)));
            Assert.Equal(1, Osd.Bars(m_osd.Show(Brightness, 11, 0)));
        }

        [Fact]
        public void VolumeStepsThroughTheTableAndStopsAtItsEnds()
        {
            // Each step writes the new level back to the endpoint. 0.48 steps up to 0.54 (7 to 8
            // bars), and then down again. At 1.00, Up stays at 1.00 with 15 bars.
            File.WriteAllText(m_osd.AudioState, "0.48 0");
            Assert.Equal(8, Osd.Bars(m_osd.Show(Volume_Up)));
            Assert.Equal("0.54 0", File.ReadAllText(m_osd.AudioState).Trim());
            Assert.Equal(7, Osd.Bars(m_osd.Show(Volume_Down)));
            Assert.Equal("0.48 0", File.ReadAllText(m_osd.AudioState).Trim());

            File.WriteAllText(m_osd.AudioState, "1.00 0");
            Assert.Equal(15, Osd.Bars(m_osd.Show(Volume_Up)));
            Assert.Equal("1.00 0", File.ReadAllText(m_osd.AudioState).Trim());

            // While muted, no bars are drawn. Down takes 0.08 to 0.00 and then stays there, and
            // the mute word is kept.
            File.WriteAllText(m_osd.AudioState, "0.08 1");
            Assert.Equal(0, Osd.Bars(m_osd.Show(Volume_Down)));
            Assert.Equal(0, Osd.Bars(m_osd.Show(Volume_Down)));
            Assert.Equal("0.00 1", File.ReadAllText(m_osd.AudioState).Trim());
        }

        [Fact]
        public void MuteFollowsTheEndpoint()
        {
            // The icon follows the endpoint's mute state, not any byte of the event: muted gives
            // art 0, unmuted gives art 1.
            File.WriteAllText(m_osd.AudioState, "0.48 1");
            Assert.Same(m_osd.Art(Mute, "osdIco", 0), m_osd.Show(Mute));
            File.WriteAllText(m_osd.AudioState, "0.48 0");
            Assert.Same(m_osd.Art(Mute, "osdIco", 1), m_osd.Show(Mute));
        }

        [Fact]
        public void LockKeysShowTheToggledKeyAndItsTrayIcon()
        {
            // A read event with byte 23 = 1 and byte 24 = 0 first hides the touchpad tray icon.
            // Then the real Caps Lock state is read from its tray icon, because the test cannot
            // know it in advance.
            m_osd.Send(32, WMI_Read, 23, 1, 24, 0);
            Assert.True(Osd.Until(() => !m_osd.TrayShown("m_notifyIcon_TPD")));
            bool capsOn = m_osd.TrayShown("m_notifyIcon_CapsLock");

            ToggleCapsLock();
            // The key has just been toggled, so the art shows the new state: art 0 when Caps Lock
            // turned on, art 1 when it turned off. Its tray icon shows the new state as well.
            Assert.Same(m_osd.Art(LockKeys, "osdIco", capsOn ? 1 : 0), m_osd.Show(LockKeys));
            Assert.Equal(!capsOn, m_osd.TrayShown("m_notifyIcon_CapsLock"));

            ToggleCapsLock();
            Assert.Same(m_osd.Art(LockKeys, "osdIco", capsOn ? 0 : 1), m_osd.Show(LockKeys));
            Assert.Equal(capsOn, m_osd.TrayShown("m_notifyIcon_CapsLock"));

            // Nothing toggled since: no overlay.
            Assert.Null(m_osd.Show(LockKeys));
        }

        [Fact]
        public void TouchpadAndSilentModeShowTheirIconsAndTrayState()
        {
            // Byte 23 is 0 for the touchpad: art 1 is shown, along with its tray icon. The value 1
            // gives art 0 and hides the tray icon.
            Assert.Same(m_osd.Art(Touch_Pad, "osdIco", 1), m_osd.Show(Touch_Pad, 23, 0));
            Assert.True(m_osd.TrayShown("m_notifyIcon_TPD"));
            Assert.Same(m_osd.Art(Touch_Pad, "osdIco", 0), m_osd.Show(Touch_Pad, 23, 1));
            Assert.False(m_osd.TrayShown("m_notifyIcon_TPD"));

            // For silent mode, byte 24 = 1 gives art 0 with the tray icon shown, and 0 gives art 1
            // with it hidden.
            Assert.Same(m_osd.Art(Silent_Mode, "osdIco", 0), m_osd.Show(Silent_Mode, 24, 1));
            Assert.True(m_osd.TrayShown("m_notifyIcon_SLM"));
            Assert.Same(m_osd.Art(Silent_Mode, "osdIco", 1), m_osd.Show(Silent_Mode, 24, 0));
            Assert.False(m_osd.TrayShown("m_notifyIcon_SLM"));
        }

        [Fact]
        public void WmiReadResyncsTheTrayWithoutAnOverlay()
        {
            // Waits for any earlier overlay to clear, so that the null check at the end reflects
            // only this event.
            m_osd.WaitForClear();
            m_osd.Send(32, WMI_Read, 23, 0, 24, 1);
            Assert.True(Osd.Until(() => m_osd.TrayShown("m_notifyIcon_TPD") && m_osd.TrayShown("m_notifyIcon_SLM")));
            Assert.Same(m_osd.Art(Touch_Pad, "notificationIco", 0), m_osd.OnForm(() => ((NotifyIcon)m_osd.Field("m_notifyIcon_TPD")).Icon));
            // The Scroll Lock tray icon shows LockKeys' notification art 2.
            Assert.Same(m_osd.Art(LockKeys, "notificationIco", 2), m_osd.OnForm(() => ((NotifyIcon)m_osd.Field("m_notifyIcon_ScrLock")).Icon));
            Assert.Null(m_osd.Overlay);
        }

        [Fact]
        public void OverlayFadesAndANewEventRestartsIt()
        {
            // Each event restarts the countdown. 1.2 s after the second event, its image is still
            // shown, and clearing then takes more than another 200 ms.
            m_osd.Show(Brightness, 11, 1);
            Thread.Sleep(1200);
            Image second = m_osd.Show(Brightness, 11, 2);
            Thread.Sleep(1200);
            Assert.Same(second, m_osd.Overlay);
            Stopwatch watch = Stopwatch.StartNew();
            m_osd.WaitForClear();
            Assert.True(watch.ElapsedMilliseconds > 200);
        }

        [Fact]
        public void HarmlessInputShowsNothing()
        {
            m_osd.WaitForClear();
            // An event one byte short of 32, and a Camera event, must both leave the cleared
            // overlay alone.
            m_osd.Send(31, Brightness, 11, 3);
            m_osd.Send(32, Camera);
            Thread.Sleep(500);
            Assert.Null(m_osd.Overlay);
        }

        [Fact]
        public void OnlyTheSecondPowerSchemeChangeTurnsSilentModeOff()
        {
            string calls = Path.Combine(m_osd.Repository, "root", "wmi", "WMIACPIMethod", "calls.txt");
            // Nothing is called after the first 16-byte change or after the 4-byte one. The next
            // 16-byte change makes exactly one SilentModeOff call.
            PowerSchemeChanged(16);
            PowerSchemeChanged(4);
            Thread.Sleep(300);
            Assert.False(File.Exists(calls));

            PowerSchemeChanged(16);
            // The stand-in creates the file before it writes the line.
            Assert.True(Osd.Until(() => File.Exists(calls) && new FileInfo(calls).Length > 0));
            Assert.Equal(new string[] { "SilentModeOff" }, File.ReadAllLines(calls));
        }

        private static void ToggleCapsLock()
        {
            // xdotool presses Caps Lock on the X display. UseShellExecute is false so that the
            // program is started directly.
            ProcessStartInfo xdotool = new ProcessStartInfo("xdotool", "key Caps_Lock");
            xdotool.UseShellExecute = false;
            Process.Start(xdotool).WaitForExit();
        }

        /// <summary>
        /// WM_POWERBROADCAST / PBT_POWERSETTINGCHANGE for GUID_POWERSCHEME_PERSONALITY with a
        /// payload of the given length, as Windows sends it.
        /// </summary>
        private void PowerSchemeChanged(int dataLength)
        {
            // Lays out POWERBROADCAST_SETTING: the 16-byte GUID, then DataLength at offset 16,
            // then DataLength bytes of data, for 20 + dataLength bytes in all.
            IntPtr lParam = Marshal.AllocHGlobal(20 + dataLength);
            // The GUID is the same as PowerAware.GUID_POWERSCHEME_PERSONALITY.
            Marshal.Copy(new Guid("245D8541-3943-4422-B025-13A784F679B7").ToByteArray(), 0, lParam, 16);
            Marshal.WriteInt32(lParam, 16, dataLength);
            MethodInfo wndProc = typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            // WndProc is protected, so it is called by reflection on the UI thread. Invoke waits
            // for it to return, so the memory is freed only after the form has read it.
            m_osd.OnForm(() => wndProc.Invoke(m_osd.Form, new object[] { Message.Create(m_osd.Form.Handle, 0x0218, (IntPtr)0x8013, lParam) }));
            Marshal.FreeHGlobal(lParam);
        }
    }

    public class OSDUtilityCloseTests
    {
        [Fact]
        public void ClosesOnTAtStartAndOnANonEmptyCommandLineValue()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // No copy is running, so this one becomes the single instance, and -t makes it end
            // almost at once. Main returns only after Application.Run has returned.
            Osd.Main("-t");
            Assert.True(watch.ElapsedMilliseconds < 5000);

            using (Osd osd = new Osd())
            {
                // A second copy writes its command line to the value the first polls; an empty one
                // leaves it running.
                Osd.Main();
                Assert.False(osd.UiThread.Join(1000));
                Osd.Main("-t");
                // The thread has ended, so the fixture's Dispose only deletes its folder.
                Assert.True(osd.UiThread.Join(1000));
            }
        }
    }
}

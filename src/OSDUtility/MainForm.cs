/*
 * Shows a small borderless, topmost on-screen display near the bottom of the primary screen each
 * time ParseWMIEventData gets a 32-byte event buffer, and keeps tray icons for touchpad, silent
 * mode and the three lock keys in step with those events. MainForm_Load fills OSDInfoArray with
 * images, creates the tray icons and opens the default audio endpoint; MainForm_Shown then creates
 * the WMIACPI and PowerAware objects. For each event an image is picked or drawn, and
 * ProceedOSDOperation puts it in the picture box under lockObj. The repaint that follows starts
 * the fade timer, which lowers Opacity after 1.5 s and clears the image once Opacity reaches 0. A
 * 500 ms timer polls a registry value to shut the program down, and power-scheme change messages
 * schedule a one-shot call that turns silent mode off.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Management.Instrumentation;
using System.IO;
using CommandLine.Utility;
using Microsoft.Win32;
using Proshot;
using InformationTrace;

namespace OSDUtility
{
    public partial class MainForm : Form
    {
        #region Member Variables
        /// <summary>
        /// Virtual-key codes passed to GetKeyState; UpdateLockKeyStatus reads the caps, num and
        /// scroll lock entries.
        /// </summary>
        private const int VK_SHIFT = 0x10;   
        private const int VK_CONTROL = 0x11;   
        private const int VK_MENU = 0x12;   
        private const int VK_CAPITAL = 0x14;   
        private const int VK_NUMLOCK = 0x90;
        private const int VK_SCROLL = 0x91;
        /// <summary>
        /// Each tray icon's Visible flag doubles as the last known state of its feature. TPD shows
        /// while the touchpad is off, SLM while silent mode is on, and each lock icon while its key
        /// is toggled on. UpdateLockKeyStatus compares Visible with the live key state to detect a
        /// change.
        /// </summary>
        private NotifyIcon m_notifyIcon_TPD = null;
        private NotifyIcon m_notifyIcon_SLM = null;
        private NotifyIcon m_notifyIcon_CapsLock = null;
        private NotifyIcon m_notifyIcon_NumLock = null;
        private NotifyIcon m_notifyIcon_ScrLock = null;
        /// <summary>
        /// GetBrightnessOSD clamps to 0..7 and draws level n as n+1 bars: each 20 wide and 45 tall,
        /// top at 10, left edges 30 apart starting at 75. Level 2 gives bars at x = 75, 105 and
        /// 135.
        /// </summary>
        private readonly int OSD_BRIGHT_MIN_LEVEL = 0;
        private readonly int OSD_BRIGHT_MAX_LEVEL = 7;
        private readonly int BRIGHT_LEFT_START = 75;
        private readonly int BRIGHT_BAR_HEIGHT = 45;
        private readonly int BRIGHT_BAR_WIDTH = 20;
        private readonly int BRIGHT_BAR_TOP = 10;
        private readonly int BRIGHT_UNIT_WIDTH = 30;
        
        /// <summary>
        /// Volume has 16 steps (0..15), and step n is drawn as n bars 10 wide with left edges 15
        /// apart from x = 75. Step 3 gives x = 75, 90 and 105.
        /// </summary>
        private readonly int OSD_VOLUME_MIN_LEVEL = 0;
        private readonly int OSD_VOLUME_MAX_LEVEL = 15;
        private readonly int VOL_LEFT_START = 75;
        private readonly int VOL_BAR_HEIGHT = 45;
        private readonly int VOL_BAR_WIDTH = 10;
        private readonly int VOL_BAR_TOP = 10;
        private readonly int VOL_UNIT_WIDTH = 15;
        /// <summary>
        /// Master volume scalar written for each step index 0..15. Each entry times 15 truncates
        /// back to its own index (0.48 * 15 = 7.2 gives 7), and GetVolumeOSD relies on this to find
        /// the current step.
        /// </summary>
        float[] OSD_VOLUME_LEVEL_SCALAR = { 0.00f, 0.08f, 0.14f, 0.20f, 0.28f, 0.34f, 0.42f, 0.48f, 0.54f, 0.60f, 0.68f, 0.74f, 0.80f, 0.88f, 0.94f, 1.00f };

        /// <summary>
        /// Display data for one event kind. osdIco holds ready-made bitmaps shown as they are.
        /// osdImg holds bar backgrounds that are copied and drawn on. notificationIco holds tray
        /// icons.
        /// </summary>
        private struct OSDInfo
        {
            public WMIACPI.Event evt;
            public Boolean IsIcon;
            public Boolean IsBar;
            public Boolean IsNotificationArea;
            public Bitmap[] osdIco;
            public Bitmap[] osdImg;
            public Icon[] notificationIco;
        };
        /// <summary>
        /// Indexed by casting a WMIACPI.Event to int, so any event used as an index must be below
        /// 39. Slots that InitOSDInfoProfile does not fill keep default values with null arrays.
        /// </summary>
        OSDInfo[] OSDInfoArray = new OSDInfo[39];

        InformationTrace.DebugInfoTrace dbgInfoTrace = new DebugInfoTrace(false,false);
        /// <summary>
        /// Key under HKEY_CURRENT_USER built from the application's company and product names, such
        /// as SOFTWARE\&lt;company&gt;\&lt;product&gt;; CheckAPNeedToClose polls it.
        /// </summary>
        public static string ProductRegistryPath = string.Concat(@"SOFTWARE\", Application.CompanyName, @"\", Application.ProductName);
        /// <summary>
        /// Value name under ProductRegistryPath whose non-empty content asks the running program to
        /// exit; it is deleted each time it is read.
        /// </summary>
        public const string CommandLineRegKey = "Command Line";
        /// <summary>
        /// Milliseconds the OSD stays fully opaque before fading; osd_timeout adds up fade-timer
        /// intervals and is compared with this.
        /// </summary>
        private readonly int OSD_Display_Time = 1500;
        private int osd_timeout = 0;
        /// <summary>
        /// Serializes ProceedOSDOperation so that showing and clearing the picture-box image don't
        /// interleave.
        /// </summary>
        private Object lockObj = new Object();
        private Object locationLockObj = new Object();
        private Proshot.ResourceManager.Resourcer rcManager = new Proshot.ResourceManager.Resourcer(Proshot.ResourceManager.LoadMethod.FromCurrentCode);
        /// <summary>
        /// Default render endpoint for multimedia; assigned only when the OS major version is 6 or
        /// higher.
        /// </summary>
        CoreAudioApi.MMDevice device;
        /// <summary>
        /// The task m_timer_AdvancedControl runs on its next tick; CheckIfPowerSchemeChanged sets
        /// it before enabling that timer.
        /// </summary>
        WMIACPI.ControlEvent advEvent = WMIACPI.ControlEvent.SilentModeOff;
        private WMIACPI wmiAcpi;
        private PowerAware powerAware;
        /// <summary>
        /// False until the first power-setting message has arrived; CheckIfPowerSchemeChanged skips
        /// that first message and only flips this flag.
        /// </summary>
        private Boolean isPowerAwared = false;
        /// <summary>
        /// Command-line arguments kept by the constructor and parsed in MainForm_Load.
        /// </summary>
        public String[] Args = null;
        /// <summary>
        /// Hide moves the window just off the top-left of the screen; Show centers it near the
        /// bottom of the primary screen.
        /// </summary>
        private enum OSDPosition
        {
            Hide = 0,
            Show,
        };
        /// <summary>
        /// ShowOSD installs a new image; ClearOSD removes the current one.
        /// </summary>
        private enum OSDOperation
        {
            ShowOSD = 1,
            ClearOSD,
        };
        #endregion Member Variables

        /// <summary>
        /// Only stores the arguments; MainForm_Load parses them with isOneInstance false.
        /// </summary>
        public MainForm(string[] args)
        {
            try
            {
                InitializeComponent();
                Args = args;
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        #region User Defined Functions

        /// <summary>
        /// Reads and consumes the "Command Line" value and returns true when it held a non-empty
        /// string. CreateSubKey opens the key or creates it if absent. A value of "t" returns true
        /// and is deleted, and a missing value returns false. Because the value is removed on every
        /// poll, one request triggers at most one exit check.
        /// </summary>
        private bool CheckAPNeedToClose()
        {
            bool isCloseAP = false;
            try
            {
                //Check whether need to close application or not
                RegistryKey rKey = Registry.CurrentUser.CreateSubKey(ProductRegistryPath);
                if (rKey != null)
                {
                    //check whether real event is invoked or simulated invoke
                    string commandLineRegKeyStr = (string)rKey.GetValue(CommandLineRegKey);
                    bool isFinalDeleted = false;
                    // Passing false means no exception is thrown when the value is already absent.
                    // The read-back below repeats the delete if the value survived.
                    rKey.DeleteValue(CommandLineRegKey, false);
                    if (rKey.GetValue(CommandLineRegKey) == null)
                    {
                        isFinalDeleted = true;
                    }
                    if (commandLineRegKeyStr != null && commandLineRegKeyStr.Length > 0)
                    {
                        isCloseAP = true;
                    }
                    if (!isFinalDeleted)
                    {
                        rKey.DeleteValue(CommandLineRegKey, false);
                    }
                    rKey.Close();
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return isCloseAP;
        }

        /// <summary>
        /// isAPClosing ensures Application.Exit is called at most once, even if the exit timer and
        /// argument parsing both ask for it.
        /// </summary>
        private void CloseApplication()
        {
            try
            {
                if (!isAPClosing)
                {
                    isAPClosing = true;
                    Application.Exit();
                }
             }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// Only the "t" switch is recognized; null or empty args return at once. With isOneInstance
        /// true (from ProcessParameters) it enables the exit timer, so the registry poll decides.
        /// With false (from MainForm_Load) it closes the application right away.
        /// </summary>
        private void CommandLineArgsParse(string[] args, bool isOneInstance)
        {
            try
            {
                if (args == null || args.Length == 0)
                {
                    return;
                }
                Arguments commandLine = new Arguments(args);
                if (commandLine["t"] != null)
                {
                    if (isOneInstance)
                    {
                        m_timer_ExitProgram.Enabled = true;
                    }
                    else
                    {
                        CloseApplication();
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// The low bit of the returned value is the toggle state of keys such as Caps Lock, and
        /// UpdateLockKeyStatus tests that bit.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetKeyState(int nCode);

        /// <summary>
        /// Windows reads these parameters when the window handle is created, so the extended style
        /// bits ORed in here apply for the window's whole lifetime.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Turn on WS_EX_TOOLWINDOW style bit
                cp.ExStyle |= 0x80;
                cp.ExStyle |= 0x20;
                return cp;
            }
        }

        /// <summary>
        /// Initialize OSD information array
        /// </summary>
        private void InitOSDInfoProfile()
        {
            try
            {                
                // OSDInfo is a struct, so each assignment into OSDInfoArray stores a copy. Every
                // block below allocates fresh arrays, so entries never share an array. One try
                // wraps all entries, so an exception leaves every later slot empty.
                OSDInfo info = new OSDInfo();

                info.evt = WMIACPI.Event.WLAN;
                info.IsIcon = true;
                info.IsBar = false;
                info.IsNotificationArea = false;
                info.osdIco = new Bitmap[2];
                info.osdIco[0] = IconToTransparentBitmap(rcManager.LoadIcon("wlan.ico"));
                info.osdIco[1] = IconToTransparentBitmap(rcManager.LoadIcon("wlan_off.ico"));
                info.osdImg = null;
                info.notificationIco = null;
                // Readers index with (int)WMIACPI.Event.X. Volume_Down has no slot of its own,
                // and GetVolumeOSD reads the Volume_Up entry for both directions.
                OSDInfoArray[(int)WMIACPI.Event.WLAN] = info;

                info.evt = WMIACPI.Event.Brightness;
                info.IsIcon = false;
                info.IsBar = true;
                info.IsNotificationArea = false;
                info.osdIco = null;
                info.osdImg = new Bitmap[1];
                // Pixels of exactly ARGB(255, 255, 0, 255) in the background become transparent.
                // GetBrightnessOSD draws its bars on a copy of this bitmap.
                info.osdImg[0] =MakeTransparentBitmap((Bitmap)rcManager.LoadImage("osd_brightness8.bmp"), System.Drawing.Color.FromArgb(255, 255, 0, 255));
                info.notificationIco = null;
                OSDInfoArray[(int)WMIACPI.Event.Brightness] = info;

                info.evt = WMIACPI.Event.Mute;
                info.IsIcon = true;
                info.IsBar = false;
                info.IsNotificationArea = false;
                info.osdIco = new Bitmap[2];
                info.osdIco[0] = IconToTransparentBitmap(rcManager.LoadIcon("sound_mute.ico"));
                info.osdIco[1] = IconToTransparentBitmap(rcManager.LoadIcon("sound_speak.ico"));
                info.osdImg = null;
                info.notificationIco = null;
                OSDInfoArray[(int)WMIACPI.Event.Mute] = info;
                
                // osdIco holds on/off pairs in the order caps (0, 1), num (2, 3), scroll (4, 5),
                // which UpdateLockKeyStatus indexes. notificationIco is caps, num, scroll, which
                // UpdateNotificationAreaIcons indexes.
                info.evt = WMIACPI.Event.LockKeys;
                info.IsIcon = true;
                info.IsBar = false;
                info.IsNotificationArea = true;
                info.osdIco = new Bitmap[6];
                info.osdIco[0] = IconToTransparentBitmap(rcManager.LoadIcon("cap_lock.ico"));
                info.osdIco[1] = IconToTransparentBitmap(rcManager.LoadIcon("cap_unlock.ico"));
                info.osdIco[2] = IconToTransparentBitmap(rcManager.LoadIcon("num_lock.ico"));
                info.osdIco[3] = IconToTransparentBitmap(rcManager.LoadIcon("num_unlock.ico"));
                info.osdIco[4] = IconToTransparentBitmap(rcManager.LoadIcon("scr_lock.ico"));
                info.osdIco[5] = IconToTransparentBitmap(rcManager.LoadIcon("scr_unlock.ico"));
                info.osdImg = null;
                info.notificationIco = new Icon[3];
                info.notificationIco[0] = rcManager.LoadIcon("tray_capslock.ico");
                info.notificationIco[1] = rcManager.LoadIcon("tray_numlock.ico");
                info.notificationIco[2] = rcManager.LoadIcon("tray_scrlock.ico");
                OSDInfoArray[(int)WMIACPI.Event.LockKeys] = info;

                info.evt = WMIACPI.Event.Touch_Pad;
                info.IsIcon = true;
                info.IsBar = false;
                info.IsNotificationArea = true;
                info.osdIco = new Bitmap[2];
                info.osdIco[0] = IconToTransparentBitmap(rcManager.LoadIcon("touchpad_enable.ico"));
                info.osdIco[1] = IconToTransparentBitmap(rcManager.LoadIcon("touchpad_disable.ico"));
                info.osdImg = null;
                info.notificationIco = new Icon[1];
                info.notificationIco[0] = rcManager.LoadIcon("tray_tpd_off.ico");
                OSDInfoArray[(int)WMIACPI.Event.Touch_Pad] = info;

                info.evt = WMIACPI.Event.Silent_Mode;
                info.IsIcon = true;
                info.IsBar = false;
                info.IsNotificationArea = true;
                info.osdIco = new Bitmap[2];
                info.osdIco[0] = IconToTransparentBitmap(rcManager.LoadIcon("fanless.ico"));
                info.osdIco[1] = IconToTransparentBitmap(rcManager.LoadIcon("fan.ico"));
                info.osdImg = null;
                info.notificationIco = new Icon[1];
                info.notificationIco[0] = rcManager.LoadIcon("tray_slm_on.ico");
                OSDInfoArray[(int)WMIACPI.Event.Silent_Mode] = info;

                info.evt = WMIACPI.Event.Volume_Up;
                info.IsIcon = false;
                info.IsBar = true;
                info.IsNotificationArea = false;
                info.osdIco = null;
                // Index 0 is the normal volume background and index 1 the one GetVolumeOSD uses
                // while the endpoint is muted.
                info.osdImg = new Bitmap[2];
                info.osdImg[0] =MakeTransparentBitmap((Bitmap)rcManager.LoadImage("osd_sound_vol.bmp"), System.Drawing.Color.FromArgb(255, 255, 0, 255));
                info.osdImg[1] =MakeTransparentBitmap((Bitmap)rcManager.LoadImage("osd_sound_vol2.bmp"), System.Drawing.Color.FromArgb(255, 255, 0, 255));
                info.notificationIco = null;
                OSDInfoArray[(int)WMIACPI.Event.Volume_Up] = info;
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }



        /// <summary>
        /// Returns a new bitmap from the icon with the default transparent color applied, or null
        /// for a null icon or on an exception.
        /// </summary>
        private Bitmap IconToTransparentBitmap(Icon ico)
        {
            try
            {
                if (ico != null)
                {
                    Bitmap transparentBitmap = ico.ToBitmap();
                    transparentBitmap.MakeTransparent();
                    return transparentBitmap;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return null;
        }

        /// <summary>
        /// Loads the icon from a path and converts it the same way; a path that exists neither as a
        /// file nor as a directory returns null.
        /// </summary>
        private Bitmap IconToTransparentBitmap(string file)
        {
            try
            {
                if (File.Exists(file) || Directory.Exists(file))
                {
                    Bitmap transparentBitmap = new Icon(file).ToBitmap();
                    transparentBitmap.MakeTransparent();
                    return transparentBitmap;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return null;
        }

        /// <summary>
        /// Makes the given color transparent in place and returns the same bitmap instance; a null
        /// input returns null.
        /// </summary>
        private Bitmap MakeTransparentBitmap(Bitmap bitmap, Color color)
        {
            try
            {
                if (bitmap != null)
                {
                    bitmap.MakeTransparent(color);
                    return bitmap;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return null;
        }

        /// <summary>
        /// Loads a new bitmap from the path and keys out the color; a missing path or a load
        /// failure returns null.
        /// </summary>
        private Bitmap MakeTransparentBitmap(string file, Color color)
        {
            try
            {
                if (File.Exists(file) || Directory.Exists(file))
                {
                    Bitmap transparentBitmap = new Bitmap(file);
                    transparentBitmap.MakeTransparent(color);
                    return transparentBitmap;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return null;
        }
        /// <summary>
        ///Initialize OSD Location:
        /// 1. For hiding the OSD picture to (-1*(OSDWindowWidth+1),-1*(OSDWindowHeight+1)) according OSDPosition.Hide
        /// 2. For showing the OSD picture to bottom center of screen according OSDPosition.Show
        /// </summary>
        /// <param name="pos"></param>
        private void InitOSDLocation(OSDPosition pos)
        {
            try
            {
                {
                    switch (pos)
                    {
                        case OSDPosition.Hide:
                            // For a 310 x 64 window this is (-311, -65), one pixel beyond the
                            // window's own size past the top-left corner, so nothing of it is on
                            // screen.
                            this.Location = new Point(-1 * (this.Width + 1), -1 * (this.Height + 1));
                            break;
                        case OSDPosition.Show:
                            // On a 1920 x 1080 primary screen with a 310 x 64 window this gives
                            // (805, 952), leaving one window height of space below the OSD.
                            int xPos = (Screen.PrimaryScreen.Bounds.Width - this.Width) / 2;
                            int yPos = Screen.PrimaryScreen.Bounds.Height - this.Height * 2;

                            Point targetPoint = new Point(xPos, yPos);
                            // m_timerCheckLocation calls this every 10 ms, so the location is
                            // assigned only when it actually differs.
                            if (this.Location != targetPoint)
                            {
                                this.Location = targetPoint;
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        private void InitVistaAudioInstance()
        {
            try
            {
                // On older systems device stays null.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    CoreAudioApi.MMDeviceEnumerator deviceEnumerator = new CoreAudioApi.MMDeviceEnumerator();
                    device = deviceEnumerator.GetDefaultAudioEndpoint(
                        CoreAudioApi.EDataFlow.eRender,
                        CoreAudioApi.ERole.eMultimedia);
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// Creates all five tray icons as visible without images; UpdateNotificationAreaIcons later
        /// sets their images and visibility. Only SystemException is caught here.
        /// </summary>
        private void InitNotificationAreaIcons()
        {
            try
            {
                m_notifyIcon_TPD = new NotifyIcon();
                m_notifyIcon_TPD.Text = "Touchpad Off";
                m_notifyIcon_TPD.Visible = true;
                m_notifyIcon_SLM = new NotifyIcon();
                m_notifyIcon_SLM.Text = "Silent Mode On";
                m_notifyIcon_SLM.Visible = true;

                m_notifyIcon_CapsLock = new NotifyIcon();
                m_notifyIcon_CapsLock.Text = "Caps Lock";
                m_notifyIcon_CapsLock.Visible = true;
                m_notifyIcon_NumLock = new NotifyIcon();
                m_notifyIcon_NumLock.Text = "Num Lock";
                m_notifyIcon_NumLock.Visible = true;
                m_notifyIcon_ScrLock = new NotifyIcon();
                m_notifyIcon_ScrLock.Text = "Scroll Lock";
                m_notifyIcon_ScrLock.Visible = true;
            }
            catch (SystemException se)
            {
                DebugInfoTrace(se);
            }
        }

        /// <summary>
        /// Syncs the tray from a 32-byte WMI buffer: byte 23 equal to 0 shows the touchpad-off
        /// icon, and byte 24 equal to 1 shows the silent-mode icon; any other value hides them.
        /// Lock icons are then synced with firstInit true, so no OSD image is produced. The images
        /// come from OSDInfoArray, so InitOSDInfoProfile must already have run.
        /// </summary>
        private void UpdateNotificationAreaIcons(byte[] evBytes)
        {
            try
            {
                //update touchpad notification icon
                if (evBytes[23] == 0)
                {
                    m_notifyIcon_TPD.Visible = true;
                }
                else
                {
                    m_notifyIcon_TPD.Visible = false;
                }
                //update slient mode notification icon
                if (evBytes[24] == 1)
                {
                    m_notifyIcon_SLM.Visible = true;
                }
                else
                {
                    m_notifyIcon_SLM.Visible = false;
                }
                //update notification icon according to lock states
                UpdateLockKeyStatus(true);

                //load icons
                m_notifyIcon_TPD.Icon = OSDInfoArray[(int)WMIACPI.Event.Touch_Pad].notificationIco[0];
                m_notifyIcon_SLM.Icon = OSDInfoArray[(int)WMIACPI.Event.Silent_Mode].notificationIco[0];
                m_notifyIcon_CapsLock.Icon = OSDInfoArray[(int)WMIACPI.Event.LockKeys].notificationIco[0];
                m_notifyIcon_NumLock.Icon = OSDInfoArray[(int)WMIACPI.Event.LockKeys].notificationIco[1];
                m_notifyIcon_ScrLock.Icon = OSDInfoArray[(int)WMIACPI.Event.LockKeys].notificationIco[2];
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// Hides every tray icon that exists; the null checks cover closing before
        /// InitNotificationAreaIcons ran.
        /// </summary>
        private void RemoveNotificationAreaIcons()
        {
            try
            {
                if (m_notifyIcon_TPD != null)
                {
                    m_notifyIcon_TPD.Visible = false;
                }
                if (m_notifyIcon_SLM != null)
                {
                    m_notifyIcon_SLM.Visible = false;
                }
                if (m_notifyIcon_CapsLock != null)
                {
                    m_notifyIcon_CapsLock.Visible = false;
                }
                if (m_notifyIcon_NumLock != null)
                {
                    m_notifyIcon_NumLock.Visible = false;
                }
                if (m_notifyIcon_ScrLock != null)
                {
                    m_notifyIcon_ScrLock.Visible = false;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// Compares each lock key's toggle bit with its tray icon's Visible flag, updates the flag,
        /// and returns the OSD bitmap for the changed key. If several keys changed, the later check
        /// wins (scroll over num over caps), and no change returns null. For example, Caps turned
        /// on while its icon is hidden sets Visible true and returns osdIco[0]. firstInit true only
        /// syncs the icons and returns null.
        /// </summary>
        private Bitmap UpdateLockKeyStatus(bool firstInit)
        {
            try
            {
                Bitmap returnValue = null;
                //update caps/num/scrollo lock icon of notification area
                bool iscapsON = !(((GetKeyState(VK_CAPITAL)) & 1) == 0);
                bool isNumON = !(((GetKeyState(VK_NUMLOCK)) & 1) == 0);
                bool isScrON = !(((GetKeyState(VK_SCROLL)) & 1) == 0);
                if (m_notifyIcon_CapsLock.Visible != iscapsON)
                {
                    m_notifyIcon_CapsLock.Visible = iscapsON;
                    if (!firstInit)
                    {
                        if (iscapsON)
                        {
                            returnValue = OSDInfoArray[(int)WMIACPI.Event.LockKeys].osdIco[0];
                        }
                        else
                        {
                            returnValue = OSDInfoArray[(int)WMIACPI.Event.LockKeys].osdIco[1];
                        }
                    }
                }
                if (m_notifyIcon_NumLock.Visible != isNumON)
                {
                    m_notifyIcon_NumLock.Visible = isNumON;
                    if (!firstInit)
                    {
                        if (isNumON)
                        {
                            returnValue = OSDInfoArray[(int)WMIACPI.Event.LockKeys].osdIco[2];
                        }
                        else
                        {
                            returnValue = OSDInfoArray[(int)WMIACPI.Event.LockKeys].osdIco[3];
                        }
                    }
                }
                if (m_notifyIcon_ScrLock.Visible != isScrON)
                {
                    m_notifyIcon_ScrLock.Visible = isScrON;
                    if (!firstInit)
                    {
                        if (isScrON)
                        {
                            returnValue = OSDInfoArray[(int)WMIACPI.Event.LockKeys].osdIco[4];
                        }
                        else
                        {
                            returnValue = OSDInfoArray[(int)WMIACPI.Event.LockKeys].osdIco[5];
                        }
                    }
                }
                return returnValue;
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return null;
        }
        /// <summary>
        /// Clamps the level to 0..7, then draws on a new bitmap copied from the shared background
        /// so that background stays unchanged. A raw level of 9 is clamped to 7 and draws 8 bars,
        /// the last spanning x = 285..305.
        /// </summary>
        private Bitmap GetBrightnessOSD(int brightness)
        {
            try
            {
                if (brightness > OSD_BRIGHT_MAX_LEVEL)
                { brightness = OSD_BRIGHT_MAX_LEVEL; }
                else if (brightness < OSD_BRIGHT_MIN_LEVEL)
                { brightness = OSD_BRIGHT_MIN_LEVEL; }
                Bitmap brightLevelMap = new Bitmap(OSDInfoArray[(int)WMIACPI.Event.Brightness].osdImg[0]);
                Graphics g = Graphics.FromImage(brightLevelMap);
                for (int i = 0; i < brightness + 1; i++)
                {
                    Rectangle rect = new Rectangle(BRIGHT_LEFT_START + i * BRIGHT_UNIT_WIDTH, BRIGHT_BAR_TOP, BRIGHT_BAR_WIDTH, BRIGHT_BAR_HEIGHT);
                    // A brush is created and disposed for each bar, so no GDI object outlives an
                    // iteration.
                    SolidBrush blueBrush = new SolidBrush(Color.FromArgb(0, 0, 255));
                    g.FillRectangle(blueBrush, rect);
                    blueBrush.Dispose();
                }
                g.Dispose();
                return brightLevelMap;
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return null;
        }

        /// <summary>
        /// Reads the endpoint's master scalar, maps it to a step 0..15, moves one step up or down,
        /// writes that step's table value back, and draws that many bars. The +0.001 lets a product
        /// just below a whole step still truncate to that step. For example, scalar 0.54 gives 8.1,
        /// so step 8; a volume-up moves to step 9, writes 0.60 and draws 9 bars. At 1.00 up stays
        /// at 15, and at step 0 down stays at 0 and draws no bars.
        /// </summary>
        private Bitmap GetVolumeOSD(bool IsVolUp)
        {
            try
            {
                int vol = (int)(device.AudioEndpointVolume.MasterVolumeLevelScalar * OSD_VOLUME_MAX_LEVEL + 0.001);
                if (IsVolUp)
                {
                    if (vol < OSD_VOLUME_MAX_LEVEL)
                    { device.AudioEndpointVolume.MasterVolumeLevelScalar = OSD_VOLUME_LEVEL_SCALAR[++vol]; }
                    else
                    {
                        device.AudioEndpointVolume.MasterVolumeLevelScalar = OSD_VOLUME_LEVEL_SCALAR[OSD_VOLUME_MAX_LEVEL];
                        vol = OSD_VOLUME_MAX_LEVEL;
                    }
                }
                else
                {
                    if (vol > OSD_VOLUME_MIN_LEVEL)
                    { device.AudioEndpointVolume.MasterVolumeLevelScalar = OSD_VOLUME_LEVEL_SCALAR[--vol]; }
                    else
                    {
                        device.AudioEndpointVolume.MasterVolumeLevelScalar = OSD_VOLUME_LEVEL_SCALAR[OSD_VOLUME_MIN_LEVEL];
                        vol = OSD_VOLUME_MIN_LEVEL;
                    }
                }
                // The muted background is chosen from the endpoint's mute state. The bitmap is a
                // copy so the shared background in OSDInfoArray stays unchanged.
                Bitmap volLevelMap = new Bitmap(device.AudioEndpointVolume.Mute ? OSDInfoArray[(int)WMIACPI.Event.Volume_Up].osdImg[1] : OSDInfoArray[(int)WMIACPI.Event.Volume_Up].osdImg[0]);
                Graphics g = Graphics.FromImage(volLevelMap);
                for (int i = 0; i < vol; i++)
                {
                    Rectangle rect = new Rectangle(VOL_LEFT_START + i * VOL_UNIT_WIDTH, VOL_BAR_TOP, VOL_BAR_WIDTH, VOL_BAR_HEIGHT);
                    SolidBrush blueBrush = new SolidBrush(Color.FromArgb(0, 0, 255));
                    g.FillRectangle(blueBrush, rect);
                    blueBrush.Dispose();
                }
                g.Dispose();
                return volLevelMap;
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return null;
        }

        /// <summary>
        /// Fading effect of OSD display
        /// </summary>
        private void StartOSDFading()
        {
            try
            {
                // Fading starts only while an image is shown: full opacity, reset counter, then
                // the 50 ms fade timer takes over.
                if (this.m_pictureBox_OSDDisplay.Image != null)
                {
                    this.Opacity = 1;
                    osd_timeout = 0;
                    m_timer_OSDFade.Enabled = true;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }
        /// <summary>
        /// Stop OSD Fading
        /// </summary>
        private void EndOSDFading()
        {
            try
            {
                // Stops the timer and resets the counter but leaves Opacity as it is; the caller
                // decides what is shown next.
                m_timer_OSDFade.Enabled = false;
                osd_timeout = 0;
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// Passes a null image; the fade timer uses this form for ClearOSD.
        /// </summary>
        private void ProceedOSDOperation(OSDOperation op)
        {
            try
            {
                ProceedOSDOperation(op, null);
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// Runs under lockObj. ShowOSD with an image stops any running fade, moves the window back
        /// to the show position and installs the image. The resulting repaint reaches
        /// m_pictureBox_OSDDisplay_Paint, which restarts the fade at full opacity.
        /// </summary>
        private void ProceedOSDOperation(OSDOperation op,Image img)
        {
            try
            {
                lock (lockObj)
                {
                    switch (op)
                    {
                        case OSDOperation.ShowOSD:
                            if (img != null)
                            {
                                EndOSDFading();
                                //recover the OSD to Show Location
                                InitOSDLocation(OSDPosition.Show);
                                m_pictureBox_OSDDisplay.Image = img;
                            }
                            break;
                        case OSDOperation.ClearOSD:
                            if (m_pictureBox_OSDDisplay.Image != null)
                            {
                                EndOSDFading();
                                m_pictureBox_OSDDisplay.Image = null;
                            }
                           break;
                    }
                    // The picture box always ends up holding img, so a call with a null image
                    // leaves it empty whichever operation was requested.
                    m_pictureBox_OSDDisplay.Image=img;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        #endregion User Defined Functions
        /// <summary>
        /// Ignores any buffer that isn't exactly 32 bytes long and takes byte 0 as the event code.
        /// Each handled case picks or draws an image, and a non-null image is shown through
        /// ProceedOSDOperation. WMI_Read, WMI_Write and WMI_Method only refresh the tray, and the
        /// other listed or unknown codes do nothing.
        /// </summary>
        public void ParseWMIEventData(byte[] evBytes)
        {
            try
            {
                //check length
                if (evBytes.GetLength(0) == 32)
                {
                    Image img = null;

                    //check whether an event occurred
                    switch ((WMIACPI.Event)evBytes[0] /*current event*/)
                    {
                        case WMIACPI.Event.WLAN:
                            // Byte 13 selects the image: 1 gives wlan.ico, 0 gives wlan_off.ico,
                            // and any other value leaves img null, so no OSD is shown.
                            if (evBytes[13] == 1)
                            {
                                img = OSDInfoArray[(int)WMIACPI.Event.WLAN].osdIco[0];
                            }
                            else if (evBytes[13] == 0)
                            {
                                img = OSDInfoArray[(int)WMIACPI.Event.WLAN].osdIco[1];
                            }
                            break;
                        case WMIACPI.Event.Brightness:
                            // Byte 11 is passed as the brightness level, and GetBrightnessOSD
                            // clamps it to 7.
                            img = GetBrightnessOSD(evBytes[11]);
                            break;
                        case WMIACPI.Event.Mute://by Hotkey or System
                            {
                                // The image follows the endpoint's current mute state, not any
                                // byte of the buffer.
                                if (device.AudioEndpointVolume.Mute)
                                {
                                    img = OSDInfoArray[(int)WMIACPI.Event.Mute].osdIco[0];
                                }
                                else
                                {
                                    img = OSDInfoArray[(int)WMIACPI.Event.Mute].osdIco[1];
                                }
                            }
                            break;

                        //LockKey Status Changed
                        case WMIACPI.Event.LockKeys:
                            // Returns null when no lock key changed state, and then nothing is
                            // shown.
                            img = UpdateLockKeyStatus(false);
                            break;

                        //TPD Status Changed
                        case WMIACPI.Event.Touch_Pad:
                            // Byte 23 equal to 1 shows the enable image and hides the "Touchpad
                            // Off" tray icon; 0 does the opposite, and other values change
                            // nothing.
                            if (evBytes[23] == 1) //turn one => hide trayIcon
                            {
                                img = OSDInfoArray[(int)WMIACPI.Event.Touch_Pad].osdIco[0];
                                m_notifyIcon_TPD.Visible = false;
                            }
                            else if (evBytes[23] == 0)
                            {
                                img = OSDInfoArray[(int)WMIACPI.Event.Touch_Pad].osdIco[1];
                                m_notifyIcon_TPD.Visible = true;
                            }
                            break;

                        //SlientMode Status Changed
                        case WMIACPI.Event.Silent_Mode:
                            // Byte 24 equal to 1 shows the fanless image and the silent-mode tray
                            // icon; 0 shows the fan image and hides the icon.
                            if (evBytes[24] == 1)
                            {
                                img = OSDInfoArray[(int)WMIACPI.Event.Silent_Mode].osdIco[0];
                                m_notifyIcon_SLM.Visible = true;
                            }
                            else if (evBytes[24] == 0)
                            {
                                img = OSDInfoArray[(int)WMIACPI.Event.Silent_Mode].osdIco[1];
                                m_notifyIcon_SLM.Visible = false;
                            }
                            break;

                        //Volume up by hotkey
                        case WMIACPI.Event.Volume_Up:
                            // Each volume hotkey event also changes the system volume by one step
                            // inside GetVolumeOSD, not just the display.
                            img = GetVolumeOSD(true);
                            break;

                        //Volume Down by hotkey
                        case WMIACPI.Event.Volume_Down:
                            img = GetVolumeOSD(false);
                            break;
                        case WMIACPI.Event.WMI_Read:
                        case WMIACPI.Event.WMI_Write:
                        case WMIACPI.Event.WMI_Method:
                            // These codes only refresh the tray icons and return without showing
                            // an OSD.
                            UpdateNotificationAreaIcons(evBytes);
                            return;
                        case WMIACPI.Event.Volume:
                        case WMIACPI.Event.Extend_Key:
                        case WMIACPI.Event.LaunchKey1:
                        case WMIACPI.Event.LaunchKey2:
                        case WMIACPI.Event.LaunchKey3:
                        case WMIACPI.Event.LaunchKey4:
                        case WMIACPI.Event.Camera:
                        default:
                            return;
                    }
                    if (img != null)
                    {
                        ProceedOSDOperation(OSDOperation.ShowOSD, img); 
                    }
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// The first power-setting message after startup only sets isPowerAwared. Each later one
        /// naming GUID_POWERSCHEME_PERSONALITY with a Guid-sized payload (16 bytes) schedules
        /// SilentModeOff through the 10 ms timer, not a direct call. The result is false on every
        /// path.
        /// </summary>
        private bool CheckIfPowerSchemeChanged(Message m)
        {
            bool CapError = false;
            try
            {
                // We only get here on Vista,
                // so the message is safe to handle
                // in the Vista specific way.
                if (isPowerAwared == false)
                {
                    isPowerAwared = true;
                    return CapError;
                }
                // lParam points to the POWERBROADCAST_SETTING block, and PtrToStructure copies it
                // into a managed struct before the fields are compared.
                PowerAware.POWERBROADCAST_SETTING ps =
                   (PowerAware.POWERBROADCAST_SETTING)
                   Marshal.PtrToStructure(
                   m.LParam,
                   typeof(PowerAware.POWERBROADCAST_SETTING));
                if (ps.PowerSetting ==
                   PowerAware.GUID_POWERSCHEME_PERSONALITY)
                {
                    if (ps.DataLength == Marshal.SizeOf(typeof(Guid)))
                    {
                        advEvent = WMIACPI.ControlEvent.SilentModeOff;
                        m_timer_AdvancedControl.Enabled = true;
                    }
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
            return CapError;
        }
        public delegate void ProcessParametersDelegate(object sender, string[] args);
        /// <summary>
        /// Passes isOneInstance true, so a "t" argument arms the registry-polling exit timer rather
        /// than exiting at once.
        /// </summary>
        public void ProcessParameters(object sender, string[] args)
        {
            try
            {
                CommandLineArgsParse(args, true);
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

        /// <summary>
        /// Handles only SilentModeOff, and does nothing while wmiAcpi is still null before
        /// MainForm_Shown.
        /// </summary>
        private void AdvancedControlTask(WMIACPI.ControlEvent advEvent)
        {
            try
            {
                switch (advEvent)
                {
                    case WMIACPI.ControlEvent.SilentModeOff:
                        {
                            //disable "SilentMode" function
                            if (wmiAcpi != null)
                            {
                                wmiAcpi.SetSilentModeOff();
                            }
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

#region Handle Message
        /// <summary>
        /// Only power-setting change broadcasts are inspected; every message, including those, is
        /// still passed to base.WndProc for default handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                //WM_POWERBROADCAST:
                switch (m.Msg)
                {
                    case 0x0218:
                        //PBT_POWERSETTINGCHANGE:
                        if ((int)m.WParam == 0x8013)
                        {
                            CheckIfPowerSchemeChanged(m);
                        }
                        break;
                }
                base.WndProc(ref m);
            }
            catch (Exception e)
            {
                DebugInfoTrace(e);
            }
        }

#endregion Handle Message

#region Event Handler

        /// <summary>
        /// Arguments are parsed first, so a "t" argument exits before anything else is set up. The
        /// OSD profile must be loaded before the tray icons and events read it. The designer's zero
        /// opacity keeps the window invisible until the first OSD.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                //Parse the input parameters
                CommandLineArgsParse(Args, false);
                InitOSDInfoProfile();
                InitNotificationAreaIcons();
                InitVistaAudioInstance();

                //Initially, set OSD Location to the bottom center of the screen
                InitOSDLocation(OSDPosition.Show);
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            try
            {
                // WMIACPI and PowerAware receive this form and are created only after Load has
                // filled OSDInfoArray and the tray icons.
                wmiAcpi=new WMIACPI(this);
                //Handle the Silent Mode On in Windows7
                powerAware = new PowerAware(this);//Handle the Silent Mode On in Windows7
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Hides the tray icons as the form closes.
                RemoveNotificationAreaIcons();
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }
        /// <summary>
        /// Real show OSD information via image.
        /// Note: To trigger the os Paint() operation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_pictureBox_OSDDisplay_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                // Every repaint of the picture box that holds an image restarts the fade from full
                // opacity.
                StartOSDFading();
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }
        
        private void m_timer_OSDFade_Tick(object sender, EventArgs e)
        {
            try
            {
                // Once faded out, the image is cleared, which also stops this timer.
                if (this.Opacity == 0)
                {
                    ProceedOSDOperation(OSDOperation.ClearOSD);
                }
                else
                {
                    // With the 50 ms interval it takes 30 ticks to reach 1500 ms. Each later tick
                    // lowers Opacity by 0.1, so about 10 more ticks (500 ms) reach 0, roughly 2 s
                    // in all.
                    osd_timeout += m_timer_OSDFade.Interval;
                    if (OSD_Display_Time <= osd_timeout)
                    {
                        this.Opacity -= 0.1;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }

        private void m_timerCheckLocation_Tick(object sender, EventArgs e)
        {
            try
            {
                // Re-centers the window at the bottom of the primary screen every 10 ms, so the
                // position follows changes in screen size.
                InitOSDLocation(OSDPosition.Show);
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }
        
        /// <summary>
        /// This timer is used to trigger specific event after nSec.
        /// For power scheme change of windows7 to turn off silent mode automatically!
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_timer_AdvancedControl_Tick(object sender, EventArgs e)
        {
            try
            {
                // Runs the pending task once and then disables the timer, making it a one-shot
                // delay.
                AdvancedControlTask(advEvent);
                m_timer_AdvancedControl.Enabled = false;
            }
            catch (Exception ex)
            {
                DebugInfoTrace(ex);
            }
        }
        /// <summary>
        /// Set by CloseApplication before it calls Application.Exit, so later exit requests are
        /// ignored.
        /// </summary>
        private bool isAPClosing = false;

        /// <summary>
        /// Enabled from the designer with a 500 ms interval, so the registry exit request is polled
        /// from startup.
        /// </summary>
        private void m_timer_ExitProgram_Tick(object sender, EventArgs e)
        {
            try
            {
                //if this AP need to close
                if (CheckAPNeedToClose())
                {
                    CloseApplication();
                }
            }
            catch (Exception ex)
            {
                // Keeps the timer enabled so polling continues after a failed check.
                m_timer_ExitProgram.Enabled = true;
                DebugInfoTrace(ex);
            }
        }
#endregion Event Handler

        /// <summary>
        /// Forwards the text to the trace object if one exists.
        /// </summary>
        public void DebugInfoTrace(String dbgInfo)
        {
            if (dbgInfoTrace != null)
            {
                dbgInfoTrace.traceInfo(dbgInfo);
            }
        }

        /// <summary>
        /// Writes two trace lines: the exception message, then the full ToString output followed by
        /// a line break.
        /// </summary>
        public void DebugInfoTrace(System.Exception ex)
        {
            if (dbgInfoTrace != null)
            {
                dbgInfoTrace.traceInfo("An exception occurred while reading registry settings: " + ex.Message);
                dbgInfoTrace.traceInfo("Detailed exception info: " + ex.ToString()+"\r\n");
            }
        }
    }
}

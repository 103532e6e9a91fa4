/*
 * Finds the keyboard at startup, using the OEM library if either OEM probe sees it and the ODM_Q
 * library otherwise, and shows the package version, firmware version and battery charge. An update
 * freezes the lighting service and starts the flash. A 200 ms timer then polls status and progress
 * until the flash fails or reaches 100. On success the keyboard is reset, the lighting devices are
 * rescanned and the current mode is applied again. Mode and sync changes are written to
 * ServiceHelper and applied as a new profile.
 */
using AsRogAuraServiceLib;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace GalviTec
{
    /// <summary>
    /// Shows the package version, the keyboard's firmware version and the battery charge, updates
    /// the firmware through whichever vendor library finds the keyboard, and sets the lighting
    /// mode and sync group through ServiceHelper.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The funcid of a lighting profile.
        /// </summary>
        private const int ProfileFuncid = 2;
        private const int CheckType = 0;

        // What PreupdateStatus and FlashStatus report.
        private const int PreupdateReady = 1;
        /// <summary>
        /// Any other status counts as running or done, and the progress value decides which.
        /// </summary>
        private const int FlashFailed = 3;

        /// <summary>
        /// The lighting modes in the order of the Mode ComboBox.
        /// </summary>
        private static readonly AURA_MODE_TYPE[] Modes =
        {
            AURA_MODE_TYPE._EFFECT_RAINBOW,
            AURA_MODE_TYPE._EFFECT_DURGB,
            AURA_MODE_TYPE._EFFECT_COLORDASH,
            AURA_MODE_TYPE._EFFECT_MOVIE
        };

        private readonly string image = Path.Combine(AppContext.BaseDirectory, "Firmware.bin");
        private readonly ServiceHelper lighting;
        private readonly CommonFunctions common = new CommonFunctions();
        private readonly Flash flash = new Flash();
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        /// <summary>
        /// Set once at startup: true sends every later flash call through the OEM_ functions, false
        /// through the ODM_Q_ ones.
        /// </summary>
        private readonly bool oem;

        public MainWindow()
        {
            InitializeComponent();
            lighting = new ServiceHelper();
            timer.Tick += Timer_Tick;

            PackageVersion.Text = common.readversionini(Path.Combine(AppContext.BaseDirectory, "Package.ini"));
            // The OEM probes decide the path, so a keyboard seen by both libraries is handled by
            // OEM.
            oem = Flash.OEM_GetBRIVERIADevice(CheckType) || Flash.OEM_GetITEDevice(CheckType);
            if (oem || Flash.ODM_Q_GetBRIVERIADevice() || Flash.ODM_Q_GetITEDevice())
            {
                ShowFirmwareVersion();
                Update.IsEnabled = true;
            }
            else
            {
                Status.SetResourceReference(TextBlock.TextProperty, "NoKeyboard");
            }

            // A negative charge means no battery, and a resource string replaces the percentage.
            int charge = flash.battery();
            if (charge < 0)
                Battery.SetResourceReference(Run.TextProperty, "NoBattery");
            else
                Battery.Text = charge + "%";

            // TrueForAll is true on an empty list, so the box starts checked when there are no
            // sync devices; a single unsynced device leaves it unchecked.
            Sync.IsChecked = lighting.SyncList.TrueForAll(dev => dev.synced);
            Mode.SelectedIndex = Array.IndexOf(Modes, (AURA_MODE_TYPE)lighting.sync_mode);
        }

        private void ShowFirmwareVersion()
        {
            if (oem)
            {
                byte[] version = new byte[256];
                Flash.OEM_GetFWVersion(version);
                // The OEM call fills a zero-terminated ASCII buffer, and only the bytes before the
                // first zero are decoded, so "1.00" followed by zeros shows as 1.00.
                FirmwareVersion.Text = Encoding.ASCII.GetString(version, 0, Array.IndexOf(version, (byte)0));
            }
            else
            {
                FirmwareVersion.Text = Marshal.PtrToStringAnsi(Flash.ODM_Q_GetFWVersion());
            }
        }

        /// <summary>
        /// Freezes the lighting service and starts the update; the timer follows it.
        /// </summary>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            Update.IsEnabled = false;
            // Freezing first holds back profile writes during the flash. The ServiceHelper tests
            // show they stay held until RescanDevice.
            lighting.FreezeService();

            bool started;
            if (oem)
            {
                byte[] status = new byte[1];
                Flash.OEM_PreupdateStatus(status);
                // && short-circuits, so the update task runs only after the pre-update check
                // reports ready, and a nonzero return counts as not started.
                started = status[0] == PreupdateReady && Flash.OEM_MainUpdateTask(image) == 0;
            }
            else
            {
                started = Flash.ODM_Q_PreupdateStatus() == PreupdateReady;
                // The ODM_Q task returns no result to check; a bad image shows up later as
                // FlashFailed from the timer's status poll.
                if (started) Flash.ODM_Q_MainUpdateTask(image);
            }

            Status.SetResourceReference(TextBlock.TextProperty, started ? "Updating" : "UpdateFailed");
            if (started) timer.Start();
        }

        /// <summary>
        /// Shows the progress; when the update is done, resets the keyboard, rescans the lighting
        /// devices, applies the mode again and shows the new version.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            int status = oem ? Flash.OEM_FlashStatus() : Flash.ODM_Q_FlashStatus();
            if (status == FlashFailed)
            {
                timer.Stop();
                Status.SetResourceReference(TextBlock.TextProperty, "UpdateFailed");
                return;
            }

            // The polled status is passed to the progress call; any value below 100 keeps the
            // timer running for the next tick.
            Progress.Value = oem ? Flash.OEM_FlashProgress(status) : Flash.ODM_Q_FlashProgress(status);
            if (Progress.Value < 100) return;

            timer.Stop();
            if (oem)
                Flash.OEM_FlashReset();
            else
                Flash.ODM_Q_FlashReset();
            // The rescan follows the reset so the devices are read again and the freeze from
            // Update_Click ends. ApplyMode then sends the current mode again, because the rescan
            // reloads device state.
            lighting.RescanDevice();
            ApplyMode();
            ShowFirmwareVersion();
            Status.SetResourceReference(TextBlock.TextProperty, "Updated");
            Update.IsEnabled = true;
        }

        private void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The mode is stored in the helper before it is applied, so later profiles, including
            // the one after an update, use it.
            lighting.sync_mode = (int)Modes[Mode.SelectedIndex];
            ApplyMode();
        }

        private void Sync_Click(object sender, RoutedEventArgs e)
        {
            lighting.SyncSwitch(Sync.IsChecked == true);
            // Marks the sync list as changed so the next CreateProfile sends it and clears the
            // flag, as the ServiceHelper tests check.
            lighting.SyncListChanged = true;
            ApplyMode();
        }

        private void ApplyMode()
        {
            lighting.CreateProfile(ProfileFuncid, lighting.sync_mode);
        }
    }
}

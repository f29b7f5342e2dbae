#region References

using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Microsoft.Win32;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows.Forms;

#endregion

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Hidden, minimized form whose lifetime bounds the power-event subscription: Load clears the
    /// history and subscribes, FormClosing unsubscribes.
    /// </summary>
    public class PowerOptimizationUtils : Form
    {
        #region Variables

        private static readonly ILog LOG = LogManager.GetLogger(typeof(PowerOptimizationUtils));
        private IContainer components;
        private PowerModeChangedEventHandler powerModeChangedHandler;
        /// <summary>
        /// History file lives in the shared history folder; every read and write goes through
        /// FileInfo below.
        /// </summary>
        private static string filePath => Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "PowerOptimization.json");
        #endregion
        #region Properties
        internal static FileInfo FileInfo
        {
            get
            {
                // A new FileInfo with Refresh on each access, so Exists and Length reflect the
                // disk now, not a cached state.
                FileInfo fileInfo = new FileInfo(filePath);
                fileInfo.Refresh();
                return fileInfo;
            }
        }
        public static PowerOptimizationAttr LastDeviceResumeAttribute { get; private set; }
        /// <summary>
        /// Runs once per process, before any instance exists; seeds LastDeviceResumeAttribute from
        /// the stored history so it is set even before a new resume event arrives.
        /// </summary>
        static PowerOptimizationUtils()
        {
            List<PowerOptimizationAttr> infoList = GetStoreInfo();
            // Sorting by time makes LastOrDefault return the latest resume, whatever order the
            // file holds.
            var sortedInfo = infoList?.OrderBy(item => item.RecoredTime);
            if (sortedInfo != null && sortedInfo.Count() > 0)
            {
                var resumeInfo = sortedInfo.Where(item => item.PowerMode == PowerModes.Resume);
                // Stays null when the history holds no Resume entry.
                LastDeviceResumeAttribute = resumeInfo?.ToList().LastOrDefault();
            }
        }
        #endregion

        #region C-tor
        public PowerOptimizationUtils()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            LOG.Info("Start InitializeComponent of PowerOptimizationUtils");
            this.SuspendLayout();
            this.Name = "PowerOptimizationUtils";
            this.Text = "PowerOptimizationUtils";
            WindowState = FormWindowState.Minimized;
            Load += PowerOptimizationUtils_Load;
            FormClosing += PowerOptimizationUtils_FormClosing;
            this.ResumeLayout(false);
        }
        #endregion
        #region Class
        public class PowerOptimizationAttr
        {
            public bool ChargerConnected { get; set; }
            [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
            public DateTime RecoredTime { get; set; }
            public PowerModes PowerMode { get; set; }
        }
        #endregion

        #region Static methods

        /// <summary>
        /// Only Resume and StatusChange are recorded; Suspend is ignored. A null status records
        /// nothing.
        /// </summary>
        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e, PowerStatus powerStatus)
        {
            if (powerStatus != null)
            {
                switch (e.Mode)
                {
                    case PowerModes.Resume:
                        // PowerLineStatus is read at event time from the captured PowerStatus
                        // object, so it reflects the current charger state.
                        SetStoreInfo(powerStatus.PowerLineStatus, PowerModes.Resume);
                        break;
                    case PowerModes.Suspend:
                        break;
                    case PowerModes.StatusChange:
                        SetStoreInfo(powerStatus.PowerLineStatus, PowerModes.StatusChange);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole history each time: read all, append one, encrypt, write back. The
        /// file grows by one entry per event until Clean empties it.
        /// </summary>
        private static void SetStoreInfo(PowerLineStatus powerLineStatus, PowerModes powerMode)
        {
            try
            {
                List<PowerOptimizationAttr> infoList = GetStoreInfo();
                var detailObj = new PowerOptimizationAttr
                {
                    ChargerConnected = powerLineStatus.Equals(PowerLineStatus.Online),
                    RecoredTime = DateTime.Now,
                    PowerMode = powerMode,
                };
                // Updated in memory even when consent later blocks the disk write, so the property
                // can be ahead of the file.
                if (powerMode == PowerModes.Resume)
                    LastDeviceResumeAttribute = detailObj;
                infoList.Add(detailObj);
                string detailsJson = JsonConvert.SerializeObject(infoList, Newtonsoft.Json.Formatting.Indented);
                detailsJson = CryptoUtils.EncryptString(detailsJson);
                var consent = ConsentRecord.Load();
                // Writing is allowed by enrollment alone or by consent; without either, the entry
                // is dropped on disk.
                if (DaasHelper.DeviceIsEnrolled || consent.ProcessData)
                    FileSystemUtils.WriteLine(FileInfo, detailsJson);
                else
                    LOG.Warn("Not writing PowerOptimization data to disk due to insufficient consent.");
            }
            catch (Exception ex)
            {
                // All failures are logged and swallowed; an event handler must not throw into
                // SystemEvents.
                LOG.Error($"Error while Saving PowerOptimization value(s) at path '{FileInfo.FullName}'.\nEx : {ex}");
            }
        }

        /// <summary>
        /// Never returns null on an error, missing file or blank content; it returns an empty list.
        /// A file that holds literal "null" JSON can still yield null.
        /// </summary>
        private static List<PowerOptimizationAttr> GetStoreInfo()
        {
            try
            {
                if (FileInfo.Exists)
                {

                    var decrypt = true;
                    var rawData = FileSystemUtils.ReadAllText(FileInfo.FullName, decrypt);
                    if (!string.IsNullOrEmpty(rawData) && !string.IsNullOrWhiteSpace(rawData))
                        return JsonConvert.DeserializeObject<List<PowerOptimizationAttr>>(rawData);
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while Getting PowerOptimization value(s) at path '{FileInfo.FullName}'.\nEx : {ex}");
            }
            return new List<PowerOptimizationAttr>();
        }

        private static PowerStatus GetPowerStatusObj()
        {
            return SystemInformation.PowerStatus;
        }

        #endregion
        #region Methods
        public void RegisterPowerModeEvent()
        {
            try
            {
                PowerStatus powerStatus = GetPowerStatusObj();
                // Desktops without a battery never subscribe, so no history is recorded on them.
                if (IsDeviceWithBattery)
                {
                    // The handler is kept in a field so FormClosing can detach the same delegate
                    // instance.
                    powerModeChangedHandler = (sender, e) => SystemEvents_PowerModeChanged(sender, e, powerStatus);
                    SystemEvents.PowerModeChanged += powerModeChangedHandler;
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while Register PowerModeEvent.\nEx : {ex}");
            }
        }

        public void Clean()
        {
            try
            {
                LOG.Info($"Start Cleaning '{FileInfo?.Name}' file");
                if (FileInfo.Exists)
                {
                    // Empties the content but keeps the file, so Exists stays true afterwards.
                    FileSystemUtils.WriteLine(FileInfo, string.Empty);
                    LOG.Info($"Successfully clean '{FileInfo?.Name}' file.");
                }
                else
                    LOG.Info($"No file '{FileInfo?.Name}' found.");
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while cleaning file {FileInfo?.Name}.\nEx : {ex}");
            }
        }

        public static bool IsDeviceWithBattery
        {
            get
            {
                PowerStatus powerStatus = GetPowerStatusObj();
                if (powerStatus.BatteryChargeStatus.Equals(BatteryChargeStatus.NoSystemBattery))
                {
                    LOG.Info("No System Battery found.");
                    return false;
                }
                else
                {
                    LOG.Info("Device with Battery found.");
                    return true;
                }
            }
        }

        private void PowerOptimizationUtils_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                LOG.Info("Calling Form-Closing");
                if (powerModeChangedHandler != null)
                {
                    SystemEvents.PowerModeChanged -= powerModeChangedHandler;
                    powerModeChangedHandler = null;
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while PowerOptimizationUtils_FormClosing.\nEx : {ex}");
            }
        }

        private void PowerOptimizationUtils_Load(object sender, EventArgs e)
        { 
            try
            {
                // Clearing before subscribing means each run starts from an empty history; entries
                // from earlier runs are discarded.
                Clean();
                RegisterPowerModeEvent();
            }
            catch (Exception ex)
            {
                LOG.Error($"Error while PowerOptimizationUtils_Load.\nEx : {ex}");
            }
        }
        #endregion
    }
}

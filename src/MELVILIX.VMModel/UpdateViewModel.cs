/*
 * Backs a firmware upgrade screen. UpdateViewModel keeps the list of devices to upgrade, the
 * selection count, overall progress, a status message and an upgrading flag. DeviceUpdateModel
 * holds one device's type, firmware versions, address, selection, TCP upgrade state and packet
 * counters. A device's Progress value doubles as a status code, and ProgressText and ProgressColor
 * are computed from it; the Progress setter raises notifications for both so views refresh them.
 * StopUpgrade resets only the view model's flag and message.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVILIX.BLService;

namespace MELVILIX.VMModel
{
    public partial class UpdateViewModel : ObservableObject
    {
        /// <summary>
        /// Starts null. Replacing the whole collection notifies views, while ObservableCollection
        /// itself reports changes to its items.
        /// </summary>
        private ObservableCollection<DeviceUpdateModel> updatedevices;
        public ObservableCollection<DeviceUpdateModel> UpdateDevices
        {
            get { return updatedevices; }
            set { SetProperty(ref updatedevices, value); }
        }

        /// <summary>
        /// Stored as given; nothing here counts the items whose IsSelected is true.
        /// </summary>
        private int selectedCount;
        public int SelectedCount
        {
            get { return selectedCount; }
            set { SetProperty(ref selectedCount, value); }
        }

        private double totalProgress;
        public double TotalProgress
        {
            get { return totalProgress; }
            set { SetProperty(ref totalProgress, value); }
        }

        private string statusMessage;
        public string StatusMessage
        {
            get { return statusMessage; }
            set { SetProperty(ref statusMessage, value); }
        }

        private bool isUpgrading;
        public bool IsUpgrading
        {
            get { return isUpgrading; }
            set { SetProperty(ref isUpgrading, value); }
        }

        /// <summary>
        /// Assigns an empty message so that StatusMessage starts as an empty string rather than
        /// null.
        /// </summary>
        public UpdateViewModel()
        {
            StatusMessage = "";
        }

        /// <summary>
        /// The toolkit generates StopUpgradeCommand from this method. It changes only IsUpgrading
        /// and StatusMessage and leaves each device's Progress and bUserCancel as they are.
        /// </summary>
        [RelayCommand]
        public void StopUpgrade()
        {
            IsUpgrading = false;
            StatusMessage = "";
        }
    }

    /// <summary>
    /// Inherits ObservableObject directly and is not partial, so every notification comes from the
    /// hand-written setters.
    /// </summary>
    public class DeviceUpdateModel : ObservableObject
    {
        private int id;
        public int ID
        {
            get { return id; }
            set { SetProperty(ref id, value); }
        }
        private string deviceType;
        public string DeviceType
        {
            get { return deviceType; }
            set { SetProperty(ref deviceType, value); }
        }

        private string deviceTypeShow;
        public string DeviceTypeShow
        {
            get { return deviceTypeShow; }
            set { SetProperty(ref deviceTypeShow, value); }
        }

        private string currentFirmware;
        public string CurrentFirmware
        {
            get { return currentFirmware; }
            set { SetProperty(ref currentFirmware, value); }
        }

        private string newFirmware;
        public string NewFirmware
        {
            get { return newFirmware; }
            set { SetProperty(ref newFirmware, value); }
        }

        private double progress;
        public double Progress
        {
            get { return progress; }
            set
            {
                // ProgressText and ProgressColor have no backing fields, so they are re-announced
                // here whenever Progress actually changes; setting the same value raises nothing.
                if (SetProperty(ref progress, value))
                {
                    OnPropertyChanged(nameof(ProgressText));
                    OnPropertyChanged(nameof(ProgressColor));
                }
            }
        }

        private string szipaddress="";
        public string szIPAddress
        {
            get { return szipaddress; }
            set { SetProperty(ref szipaddress, value); }
        }

        private bool isselected;
        public bool IsSelected
        {
            get { return isselected; }
            set { SetProperty(ref isselected, value); }
        }

        private bool isenabled;
        public bool IsEnabled
        {
            get { return isenabled; }
            set { SetProperty(ref isenabled, value); }
        }

        private bool btcpmode;
        public bool bTcpMode
        {
            get { return btcpmode; }
            set { SetProperty(ref btcpmode, value); }
        }

        // 补丁信息属性
        private FirmwareParser.FirmwareInfo tcpfirmwareinfo;
        public FirmwareParser.FirmwareInfo TcpFirmwareInfo
        {
            get { return tcpfirmwareinfo; }
            set { SetProperty(ref tcpfirmwareinfo, value); }
        }

        /// <summary>
        /// Nullable: null means no TCP update step has been assigned.
        /// </summary>
        private FirmwareParser.TCPDeviceUpdateStep? deviceupdatestep;
        public FirmwareParser.TCPDeviceUpdateStep? DeviceUpdateStep
        {
            get { return deviceupdatestep; }
            set { SetProperty(ref deviceupdatestep, value); }
        }

        /// <summary>
        /// Null until a start time is assigned.
        /// </summary>
        private DateTime? dtstarttime;
        public DateTime? dtStartTime
        {
            get { return dtstarttime; }
            set { SetProperty(ref dtstarttime, value); }
        }

        private bool busercancel;
        public bool bUserCancel
        {
            get { return busercancel; }
            set { SetProperty(ref busercancel, value); }
        }

        /// <summary>
        /// The total packet count and the current packet index are stored separately; nothing here
        /// derives Progress from them.
        /// </summary>
        private int ntotalpacketcount;
        public int nTotalPacketCount
        {
            get { return ntotalpacketcount; }
            set { SetProperty(ref ntotalpacketcount, value); }
        }
        private int npacknumindex;
        public int nPackNumIndex
        {
            get { return npacknumindex; }
            set { SetProperty(ref npacknumindex, value); }
        }

        // 转换属性
        public string ProgressText
        {
            get
            {
                // Order matters: the exact codes are matched first, then any value of 100 or more
                // reads "Complete", and every other value shows as a whole percentage. So 42.6
                // shows as "43%" and an unlisted negative such as -3 shows as "-3%". The 0.1 match
                // is an exact double comparison.
                if (Progress == 0) return "No upgrade";
                if (Progress == -2) return "Cancelled";
                if (Progress == -1) return "Pending upgrade";
                if (Progress == -9) return "Error";
                if (Progress == 0.1) return "Start upgrade";
                if (Progress >= 100) return "Complete";
                return $"{Progress:F0}%";
            }
        }

        public Brush ProgressColor
        {
            get
            {
                // Color.FromArgb takes alpha first. Values of 100 or more and other positive
                // values share alpha 161 and the same red and green, differing only in blue. -9
                // has its own colour, and zero and the other negatives fall through to opaque
                // white. A new brush is created on every read.
                if (Progress >= 100)
                    return new SolidColorBrush(Color.FromArgb(161, 207, 53, 255));
                else if (Progress == -9)
                    return new SolidColorBrush(Color.FromArgb(200, 255, 153, 170));
                else if (Progress > 0)
                    return new SolidColorBrush(Color.FromArgb(161, 207, 53, 100));
                return new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            }
        }
    }
}

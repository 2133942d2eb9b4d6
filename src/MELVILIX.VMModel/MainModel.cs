/*
 * Shared state for the main screen, kept as notifying properties. It records whether a device or
 * group is selected, the global mute and solo flags, the copy and paste flags with the virtual IDs
 * involved, the loaded system file name, online status, software version and total device count.
 * It also holds one copied EQ model and two collections of EQ models. No member reacts to another:
 * each setter only stores its value and raises a change notification when the value differs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MELVILIX.VMModel
{
    public partial class MainModel : ObservableObject
    {
      
            /// <summary>
            /// Holds one copied EQ model at a time; assigning a new one replaces the previous copy.
            /// It stays null until something is assigned.
            /// </summary>
            private EQMainModel copiedeqdata;
            public EQMainModel CopiedEQData
            {
                get { return copiedeqdata; }
                set { SetProperty(ref copiedeqdata, value); }
            }
            /// <summary>
            /// Both collections are public fields created once. Callers change their contents, and
            /// ObservableCollection reports added and removed items; the field itself raises no
            /// change notification.
            /// </summary>
            public ObservableCollection<EQMainModel> EQMainModels= new ObservableCollection<EQMainModel>();
            public ObservableCollection<EQMainModel> EQGroupMainModels= new ObservableCollection<EQMainModel>();

            private bool bdeviceselected;     //是否已选择设备
            public bool bDeviceSelected
            {
                get { return bdeviceselected; }
                set { SetProperty(ref bdeviceselected, value); }
            }

            private bool bgroupselected;     //是否已选择分组
            public bool bGroupSelected
            {
                get { return bgroupselected; }
                set { SetProperty(ref bgroupselected, value); }
            }

            /// <summary>
            /// Only a stored number; nothing here keeps it consistent with bGroupSelected.
            /// </summary>
            private int nselectedgroupid;   //已选择的分组ID
            public int nSelectedGroupID
            {
                get { return nselectedgroupid; }
                set { SetProperty(ref nselectedgroupid, value); }
            }

            private bool ballmute;            //全局静音状态标志
            public bool bAllMute
            {
                get { return ballmute; }
                set { SetProperty(ref ballmute, value); }
            }

            private bool ballcleansolo;         //全局独奏信标志
            public bool bAllCleanSolo
            {
                get { return ballcleansolo; }
                set { SetProperty(ref ballcleansolo, value); }
            }

            private bool bdevicecopy;  //设备的拷贝粘贴按钮功能标志
            public bool bDeviceCopy
            {
                get { return bdevicecopy; }
                set { SetProperty(ref bdevicecopy, value); }
            }
            private bool bdevicepaste;
            public bool bDevicePaste
            {
                get { return bdevicepaste; }
                set { SetProperty(ref bdevicepaste, value); }
            }

            public bool bdevicepasteeq;  //设备的拷贝粘贴EQ按钮功能标志
            public bool bDevicePasteEQ
            {
                get { return bdevicepasteeq; }
                set { SetProperty(ref bdevicepasteeq, value); }
            }
            /// <summary>
            /// The copy and paste IDs are set independently, so callers must pair a source with a
            /// target.
            /// </summary>
            private int ncopyvirtualid;    //拷贝设备的虚拟ID缓存
            public int nCopyVirtualID
            {
                get { return ncopyvirtualid; }
                set { SetProperty(ref ncopyvirtualid, value); }
            }
            private int npastevirtualid;    //粘贴设备的虚拟ID缓存
            public int nPasteVirtualID
            {
                get { return npastevirtualid; }
                set { SetProperty(ref npastevirtualid, value); }
            }

            /// <summary>
            /// Holds the text "Not loaded." until a caller assigns a file name.
            /// </summary>
            private string szcurrentsystemfile = "Not loaded.";    //当前系统文件
            public string szCurrentSystemFile
            {
                get { return szcurrentsystemfile; }
                set { SetProperty(ref szcurrentsystemfile, value); }
            }

            private bool bonline;       //当前在线状态
            public bool bOnLine
            {
                get { return bonline; }
                set { SetProperty(ref bonline, value); }
            }

            private string szsoftwareversion="";     //软件版本
            public string szSoftwareVersion
            {
                get { return szsoftwareversion; }
                set { SetProperty(ref szsoftwareversion, value); }
            }

            private int ntotaldevicenumber;       //总设备数量
            public int nTotalDeviceNumber
            {
                get { return ntotaldevicenumber; }
                set { SetProperty(ref ntotaldevicenumber, value); }
            }
    }
}

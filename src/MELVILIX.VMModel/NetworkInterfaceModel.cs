/*
 * Holds one network interface's name, local address, subnet mask, broadcast address and a
 * connection count as notifying properties for display. The address properties are IPAddress
 * objects that stay null until assigned, and nothing here derives the broadcast address from the
 * other two; callers set each value separately.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MELVILIX.VMModel;

using System.Net;

/// <summary>
/// 表示网络接口模型类，用于在WPF界面显示网卡信息
/// </summary>
public partial class NetworkInterfaceModel : ObservableObject
{
    
        private IPAddress localIP;
        public IPAddress LocalIP
        {
            get { return localIP; }
            set { SetProperty(ref localIP, value); }
        }

        private IPAddress subnetMask;
        public IPAddress SubnetMask
        {
            get { return subnetMask; }
            set { SetProperty(ref subnetMask, value); }
        }

        private IPAddress broadcastAddress;
        public IPAddress BroadcastAddress
        {
            get { return broadcastAddress; }
            set { SetProperty(ref broadcastAddress, value); }
        }

        private string interfaceName;
        public string InterfaceName
        {
            get { return interfaceName; }
            set { SetProperty(ref interfaceName, value); }
        }

        private int nconnectnum;
        public int nConnectNum
        {
            get { return nconnectnum; }
            set { SetProperty(ref nconnectnum, value); }
        }
    
}

using MELVILIX.BLService;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// Empty placeholder type with no state or behaviour yet.
    /// </summary>
    public class HidCommunication
    {
        public HidCommunication()
        {

        }
    }
}

/*
 * Shared contracts for the communication layer: enums naming transports and connection states,
 * priority constants, and the generic interface DICommInter<TMessage> that each transport
 * implements. An implementation is opened with Connect or ConnectAsync from a CommParams, reports
 * progress through Status and StatusChanged, reports failures through Error, and delivers parsed
 * frames of type TMessage through MessageReceived.
 */
namespace MELVILIX.DIComm
{

    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public enum CommunicationMode
    {
        RS485,
        TCP,
        USB
    }

    public enum ConnectType { COM, TCP, TCPShort, UDP }


    public interface DICommInter<TMessage> : IDisposable where TMessage : class
    {
        string CommType { get; }
        CommStatus Status { get; }
        bool IsConnected { get; }

        event EventHandler<CommErrorEventArgs> Error;
        event EventHandler<CommStatusChangedEventArgs> StatusChanged;
        event EventHandler<TMessage> MessageReceived;


        bool Connect(CommParams parameters);
        Task<bool> ConnectAsync(CommParams parameters, CancellationToken cancellationToken = default);
        void Disconnect();
        Task DisconnectAsync();
        void SendMessage(byte[] data, bool isControlCommand = false);
        /// <summary>
        /// Optional parameter defaults are taken from the type the call is compiled against, so a
        /// call through this interface gets 200 ms even when an implementation declares a different
        /// default.
        /// </summary>
        Task<TMessage> SendMessageAndWaitForResponseAsync(byte[] data, int timeoutMs = 200, bool isControlCommand = false);
    }





    public enum CommStatus
    {
        /// <summary>
        /// 未连接
        /// </summary>
        Disconnected,

        /// <summary>
        /// 正在连接
        /// </summary>
        Connecting,

        /// <summary>
        /// 已连接
        /// </summary>
        Connected,

        /// <summary>
        /// 正在重连
        /// </summary>
        Reconnecting,

        /// <summary>
        /// 连接错误
        /// </summary>
        Error
    }

 

    public static class MessagePriority
    {
        public const int High = 0;       //高优先级队列
        public const int Normal = 1;       //正常优先级队列
    }


}

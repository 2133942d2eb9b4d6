/*
 * Event argument types for the communication classes. One carries an error message with an
 * optional exception; the other carries a new CommStatus with an optional description.
 */
using System;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// 通讯错误事件参数
    /// </summary>
    public class CommErrorEventArgs : EventArgs
    {
        public string ErrorMessage { get; }
        public Exception Exception { get; }

        /// <summary>
        /// exception defaults to null, so Exception is null for errors raised without one, such as
        /// a wrong parameter type.
        /// </summary>
        public CommErrorEventArgs(string errorMessage, Exception exception = null)
        {
            ErrorMessage = errorMessage;
            Exception = exception;
        }
    }

    /// <summary>
    /// 通讯状态变更事件参数
    /// </summary>
    public class CommStatusChangedEventArgs : EventArgs
    {
        public CommStatus Status { get; }
        /// <summary>
        /// 状态变更描述
        /// </summary>
        public string Message { get; }

        public CommStatusChangedEventArgs(CommStatus status, string message = "")
        {
            Status = status;
            Message = message;
        }
    }
}

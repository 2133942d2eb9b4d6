namespace MELVILIX.DIComm
{
    /// <summary>
    /// 通讯参数基础类
    /// </summary>
    public abstract class CommParams
    {
        /// <summary>
        /// 通讯类型标识
        /// </summary>
        public abstract string CommType { get; }
    }
}

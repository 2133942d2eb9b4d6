namespace MELVILIX.DIComm
{
    using System.Collections.Concurrent;
    using System.Net.WebSockets;

    /// <summary>
    /// This class has only an empty constructor and holds no state.
    /// </summary>
    internal class WSCommunication
    {
        public WSCommunication() { }

    }



}

namespace MELVILIX.UIComponent
{
    /// <summary>
    /// 窗口消息：numbered messages from any thread to the registered receivers. A receiver that
    /// touches controls must marshal to its own thread.
    /// </summary>
    public static class WndMessager
    {
        private static readonly object _lock = new object();
        private static readonly List<(int msgId, object recipient, Action<object> handler)> _handlers = new();

        public static void Register(int msgId, object recipient, Action<object> handler)
        {
            lock (_lock) _handlers.Add((msgId, recipient, handler));
        }

        public static void Unregister(object recipient)
        {
            lock (_lock) _handlers.RemoveAll(h => h.recipient == recipient);
        }

        public static void SendMessage(int msgId, object param)
        {
            Action<object>[] handlers;
            lock (_lock) handlers = _handlers.Where(h => h.msgId == msgId).Select(h => h.handler).ToArray();
            foreach (var handler in handlers) handler(param);
        }
    }
}

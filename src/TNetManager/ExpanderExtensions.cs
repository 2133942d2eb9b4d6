/*
 * Attached properties let a group Expander carry a selected flag and a device count for its header
 * template. DeferredOperation pauses the window's dispatcher while a batch of panel changes is
 * made, and resumes it when disposed.
 */
using System.Windows;
using System.Windows.Controls;

namespace TNetManager
{
    /// <summary>
    /// 分组Expander的附加属性：是否选中、设备数量（文本，供标题显示）
    /// </summary>
    public static class ExpanderExtensions
    {
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(ExpanderExtensions), new PropertyMetadata(false));

        /// <summary>
        /// The count is stored as text with the default "0", so a header can bind it with no
        /// converter.
        /// </summary>
        public static readonly DependencyProperty DeviceCountProperty =
            DependencyProperty.RegisterAttached("DeviceCount", typeof(string), typeof(ExpanderExtensions), new PropertyMetadata("0"));

        public static bool GetIsSelected(Expander expander) => (bool)expander.GetValue(IsSelectedProperty);

        public static void SetIsSelected(Expander expander, bool value) => expander.SetValue(IsSelectedProperty, value);

        /// <summary>
        /// Only the count accessors are extension methods. The IsSelected accessors are called
        /// through the class name.
        /// </summary>
        public static string GetDeviceCount(this Expander expander) => (string)expander.GetValue(DeviceCountProperty);

        public static void SetDeviceCount(this Expander expander, string value) => expander.SetValue(DeviceCountProperty, value);
    }

    /// <summary>
    /// Holds the window's dispatcher (layout and rendering) until disposed, so a batch of panel
    /// changes is shown at once.
    /// </summary>
    public sealed class DeferredOperation : IDisposable
    {
        private readonly System.Windows.Threading.DispatcherProcessingDisabled _scope;

        public DeferredOperation(Window window)
        {
            // The scope must be created and disposed on the window's thread, best in a using
            // block. While it is active, anything that needs the dispatcher to pump, such as
            // Invoke or ShowDialog, throws InvalidOperationException.
            _scope = window.Dispatcher.DisableProcessing();
        }

        public void Dispose() => _scope.Dispose();
    }
}

/*
 * Shows one device as a WPF tile bound to a DeviceModel and manages that tile from construction to
 * disposal. The constructors load the XAML, attach Loaded and Unloaded, and set the model as
 * DataContext; each Loaded picks a label style by company, and Unloaded stops a running flash.
 * Mouse handlers flash a button's PART_FlashImage or toggle the model's solo flag, and
 * FlashButton_Loaded hands the button to the model. Dispose tears down in a fixed order:
 * animations, event references and counters, the model, messenger registrations, then the tree's
 * bindings and the DataContext, using the recursive binding helpers in FrameworkElementExtensions.
 */
using MELVILIX.BLCommand;
using MELVILIX.VMModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;

namespace MELVILIX.UIDevice
{
    public partial class ucDevice : UserControl, IDisposable
    {
        private static readonly List<int> lstinput = new List<int>() { 0, 4, 8, 12, 16, 20, 24, 28, 32, 36, 40, 44, 48, 52, 56, 60 };
        private Company currentCompany;
        private DeviceModel deviceModel;
        private bool disposedValue = false;
        /// <summary>
        /// Guards currentFlashAnimation; a C# lock is reentrant, so FlashButton can hold it while
        /// calling CleanupAnimations, which takes it again.
        /// </summary>
        private readonly object animationLock = new object();
        /// <summary>
        /// Non-null while a flash started by FlashButton is running; CleanupAnimations only scans
        /// the tree when it is set, and the Completed handler clears it when the flash ends.
        /// </summary>
        private DoubleAnimation currentFlashAnimation;

        // 事件处理器引用，以便正确取消订阅
        private RoutedEventHandler loadedHandler;
        private RoutedEventHandler unloadedHandler;

        // 标记，确保事件只被订阅一次
        private bool _eventsSubscribed = false;
        /// <summary>
        /// Taken by SubscribeLifecycleEvents and UnsubscribeAllEvents around the lifecycle handler
        /// fields, the subscribed flag and the per-instance count.
        /// </summary>
        private readonly object _eventLock = new object();

        // 事件订阅计数器和统计
        private int _subscribedEventCount = 0;
        /// <summary>
        /// Counts controls built with the two-argument constructor and supplies their _instanceId;
        /// disposal does not lower it.
        /// </summary>
        private static int _totalInstanceCount = 0; // 总实例计数
        /// <summary>
        /// Shared across instances: raised by 2 or 4 per subscribe call and lowered by an
        /// instance's own _subscribedEventCount when that instance unsubscribes.
        /// </summary>
        private static int _activeEventSubscriptions = 0; // 活跃事件订阅计数
        /// <summary>
        /// Set only in the two-argument constructor, so those instances get 1, 2, 3 in construction
        /// order, while one made with the parameterless constructor keeps 0.
        /// </summary>
        private readonly int _instanceId; // 实例标识

        public ucDevice()
        {
            // Loads the XAML first, so named parts such as tbDeviceModeShow exist before any
            // handler can run.
            InitializeComponent();
            InitializeControl();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the XAML is loaded and Loaded/Unloaded are
        /// attached before the model is stored.
        /// </summary>
        public ucDevice(DeviceModel devModel, Company curCompany) : this()
        {
            _instanceId = Interlocked.Increment(ref _totalInstanceCount);
            this.AllowDrop = true;
            // Setting DataContext here, before the control is shown, lets the XAML bindings
            // resolve against the model from the start.
            this.DataContext = devModel;
            currentCompany = curCompany;
            this.deviceModel = devModel;
            
            // InitializeControl has already attached Loaded and Unloaded and set the flag, so this
            // call adds nothing and each event fires once.
            SubscribeLifecycleEvents();
            // Only builds and counts the handler delegates: 4 is added to this instance's count
            // and to the shared total.
            SubscribeBusinessEvents();
        }

        // 保存为字段以便取消订阅
        private MouseButtonEventHandler _btnDevFindHandler;
        private MouseButtonEventHandler _btnSoloHandler;
        private MouseButtonEventHandler _gdDeviceHandler;
        private RoutedEventHandler _flashButtonLoadedHandler;

        // 分离生命周期事件订阅
        private void SubscribeLifecycleEvents()
        {
            // The flag is also set by InitializeControl for the pair it attached; those are not
            // counted.
            lock (_eventLock)
            {
                if (!_eventsSubscribed)
                {
                    // 创建处理程序引用以便后续取消订阅
                    loadedHandler = new RoutedEventHandler(UcDevice_Loaded);
                    unloadedHandler = new RoutedEventHandler(UcDevice_Unloaded);

                    this.Loaded += loadedHandler;
                    this.Unloaded += unloadedHandler;

                    // 更新计数器
                    _subscribedEventCount += 2;
                    Interlocked.Add(ref _activeEventSubscriptions, 2);

                    _eventsSubscribed = true;
                }
            }
        }

        // 分离业务事件订阅
        private void SubscribeBusinessEvents()
        {
            _btnDevFindHandler = new MouseButtonEventHandler(btnDevFind_PreviewMouseLeftButtonDown);
            _btnSoloHandler = new MouseButtonEventHandler(btnSolo_PreviewMouseLeftButtonDown);
            _gdDeviceHandler = new MouseButtonEventHandler(gdDevice_PreviewMouseLeftButtonUp);
            _flashButtonLoadedHandler = new RoutedEventHandler(FlashButton_Loaded);

            // 更新计数器
            _subscribedEventCount += 4;
            Interlocked.Add(ref _activeEventSubscriptions, 4);
        }

        /// <summary>
        /// Attaches Loaded and Unloaded and marks them subscribed, so SubscribeLifecycleEvents does
        /// not attach a second pair that Dispose could not detach.
        /// </summary>
        private void InitializeControl()
        {
            this.AllowDrop = true;
            // 初始化时立即订阅事件，不要延迟到Loaded事件中
            loadedHandler = new RoutedEventHandler(UcDevice_Loaded);
            unloadedHandler = new RoutedEventHandler(UcDevice_Unloaded);

            this.Loaded += loadedHandler;
            this.Unloaded += unloadedHandler;
            _eventsSubscribed = true;
        }

        /// <summary>
        /// Replaces the bound model at runtime; this element's own bindings are cleared only when a
        /// model was already set, and descendants pick up the new DataContext through inheritance.
        /// </summary>
        public void SetDeviceModel(DeviceModel devModel)
        {
            // 清理之前可能的绑定
            if (deviceModel != null)
            {
                BindingOperations.ClearAllBindings(this);
            }

            deviceModel = devModel;
            this.DataContext = devModel;
        }

        // 用于更新选中状态的方法
        public void UpdateSelectedState(bool isSelected)
        {
            // Uses DataContext rather than the field, so it updates whichever model is currently
            // bound and does nothing when none is.
            if (this.DataContext is DeviceModel deviceModel)
            {
                deviceModel.bSelected = isSelected;
            }
        }

        private void UcDevice_Unloaded(object sender, RoutedEventArgs e)
        {
            CleanupAnimations();
        }

        private void UcDevice_Loaded(object sender, RoutedEventArgs e)
        {
            GetDeviceModeShowByCompany();
        }

        /// <summary>
        /// Runs on every Loaded, so the style is reapplied each time the control is re-added to the
        /// tree. Only CYRITO gets the small style; all other cases, including unknown values, get the
        /// regular label style.
        /// </summary>
        private void GetDeviceModeShowByCompany()
        {
            // FindResource throws when the key is in no reachable resource dictionary, and this
            // runs from Loaded with no catch around it.
            switch (currentCompany)
            {
                case Company.DY:
                    tbDeviceModeShow.Style = (Style)FindResource("RegDeviceLabelStyle");
                    break;
                case Company.SYLAZO:
                    tbDeviceModeShow.Style = (Style)FindResource("RegDeviceLabelStyle");
                    break;
                case Company.BRASAVAN:
                    tbDeviceModeShow.Style = (Style)FindResource("RegDeviceLabelStyle");
                    break;
                case Company.CYRITO:
                    tbDeviceModeShow.Style = (Style)FindResource("RegDeviceModeSmallStyle");
                    break;
                case Company.SYLALIA:
                    tbDeviceModeShow.Style = (Style)FindResource("RegDeviceLabelStyle");
                    break;
                case Company.PELLELIX:
                    tbDeviceModeShow.Style = (Style)FindResource("RegDeviceLabelStyle");
                    break;
                case Company.ZALROVEX:
                    tbDeviceModeShow.Style = (Style)FindResource("RegDeviceLabelStyle");
                    break;
                default:
                    tbDeviceModeShow.Style = (Style)FindResource("RegDeviceLabelStyle");
                    break;
            }
        }

        // Method to manually trigger a flash animation (e.g., for TS device click)
        public void FlashButton(FrameworkElement button)
        {
            if (button == null || disposedValue) return;

            lock (animationLock)
            {
                // Stops any earlier flash first, so at most one flash started through this method
                // runs per control at a time.
                CleanupAnimations();

                // Find the flash image inside the button's template
                Image flashImage = DeviceModel.FindVisualChild<Image>(button, "PART_FlashImage");
                // Without a PART_FlashImage in the button's visual tree nothing is animated, and
                // currentFlashAnimation stays null.
                if (flashImage == null) return;

                // Create new animation
                currentFlashAnimation = new DoubleAnimation
                {
                    From = 0.0,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(150),
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(20)
                };

                // Subscribe to animation completion
                currentFlashAnimation.Completed += (s, e) =>
                {
                    // Runs when all 20 cycles end, 20 × (150 ms up + 150 ms back) = 6 s after the
                    // start; FillBehavior is left at HoldEnd, so the image then stays at opacity
                    // 0, the From value.
                    lock (animationLock)
                    {
                        currentFlashAnimation = null;
                    }
                };

                // Start animation
                flashImage.BeginAnimation(UIElement.OpacityProperty, currentFlashAnimation);
            }
        }

        /// <summary>
        /// Stops every PART_FlashImage opacity animation under this control, but only while a flash
        /// is recorded as running; a flash that already completed is left holding its end value.
        /// </summary>
        private void CleanupAnimations()
        {
            lock (animationLock)
            {
                if (currentFlashAnimation != null)
                {
                    currentFlashAnimation = null;

                    // Clean up all flash images
                    var flashImages = FindVisualChildren<Image>()
                        .Where(img => img.Name == "PART_FlashImage");

                    // The search covers the whole visual tree of this control, not just the
                    // flashed button, so every image with that name is stopped.
                    foreach (var flashImage in flashImages)
                    {
                        // BeginAnimation with null removes the animation, and Opacity returns to
                        // its base value.
                        flashImage.BeginAnimation(UIElement.OpacityProperty, null);
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first, each parent before its descendants, and lazy: children are only visited as
        /// the caller enumerates, starting from this control when obj is null.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject obj = null) where T : DependencyObject
        {
            if (obj == null)
                obj = this;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T typedChild)
                {
                    yield return typedChild;
                }

                foreach (var result in FindVisualChildren<T>(child))
                {
                    yield return result;
                }
            }
        }

        private void btnDevFind_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Returns without setting Handled when disposed or without a model, so the press then
            // keeps routing to other handlers.
            if (disposedValue || deviceModel == null) return;

            // Any exception from the flash is swallowed, and the press is still marked handled
            // below.
            try
            {
                if (sender is FrameworkElement buttonSender)
                {
                    FlashButton(buttonSender);
                }
            }
            catch (Exception)
            {
                // Ignore exceptions during mouse down
            }
            // 标记事件为已处理，防止事件冒泡导致父容器处理
            e.Handled = true;
        }

        private void btnSolo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (disposedValue || deviceModel == null) return;

            deviceModel.bSolo = !deviceModel.bSolo;
            // 标记事件为已处理，防止事件冒泡导致父容器处理
            e.Handled = true;
        }

        private void gdDevice_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void FlashButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Passes the button to whatever model is bound so the model can reach it later;
            // ignored after disposal or when DataContext is not a DeviceModel.
            if (disposedValue) return;

            if (sender is FrameworkElement operateButton &&
                this.DataContext is DeviceModel deviceModel)
            {
                deviceModel.SetButtonReference(operateButton);
            }
        }

        // 统一的资源清理方法
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the Dispose() path touches other objects; the finalizer runs on the
                // finalizer thread, where WPF objects owned by the UI thread cannot be used.
                if (disposing)
                {
                    // One try wraps all five steps, so an exception skips the remaining ones, and
                    // the flag is still set below, so they are not retried.
                    try
                    {
                        // 按顺序执行清理
                        CleanupAnimations();
                        // Event references go first; the model is disposed while the DataContext
                        // still points at it, and CleanupDataBindings runs last because it drops
                        // that final reference.
                        UnsubscribeAllEvents();
                        CleanupDeviceModel();
                        CleanupMessenger();
                        CleanupDataBindings();
                    }
                    catch (Exception)
                    {
                        // 捕获并忽略在清理过程中可能出现的异常
                    }
                }
                disposedValue = true;
            }
        }

        // 统一取消事件订阅的方法
        private void UnsubscribeAllEvents()
        {
            // Holds _eventLock so it cannot interleave with SubscribeLifecycleEvents.
            lock (_eventLock)
            {
                int disposedEventCount = 0;

                // 取消生命周期事件订阅
                if (loadedHandler != null)
                {
                    try
                    {
                        // Removing the stored delegate detaches the pair attached by
                        // InitializeControl; nulling the field makes a second call skip this.
                        this.Loaded -= loadedHandler;
                        loadedHandler = null;
                        disposedEventCount++;
                    }
                    catch (Exception) { }
                }

                if (unloadedHandler != null)
                {
                    try
                    {
                        this.Unloaded -= unloadedHandler;
                        unloadedHandler = null;
                        disposedEventCount++;
                    }
                    catch (Exception) { }
                }

                // 只需要清除引用
                if (_btnDevFindHandler != null)
                {
                    _btnDevFindHandler = null;
                    disposedEventCount++;
                }

                if (_btnSoloHandler != null)
                {
                    _btnSoloHandler = null;
                    disposedEventCount++;
                }

                if (_gdDeviceHandler != null)
                {
                    _gdDeviceHandler = null;
                    disposedEventCount++;
                }

                if (_flashButtonLoadedHandler != null)
                {
                    _flashButtonLoadedHandler = null;
                    disposedEventCount++;
                }

                // 更新计数器
                Interlocked.Add(ref _activeEventSubscriptions, -_subscribedEventCount);
                // The shared total just dropped by this instance's count, 4 for a control built by
                // the two-argument constructor; zeroing it makes a second call subtract nothing.
                _subscribedEventCount = 0;

                _eventsSubscribed = false;
            }
        }

        // 清理设备模型
        private void CleanupDeviceModel()
        {
            // The control owns the model it was given: a model implementing IDisposable is
            // disposed here, so the caller must not keep using it after this control is disposed.
            if (deviceModel != null)
            {
                // 如果DeviceModel实现了IDisposable，则调用其Dispose方法
                if (deviceModel is IDisposable disposable)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch (Exception) { }
                }

                deviceModel = null;
            }
        }

        // 清理消息传递器
        private void CleanupMessenger()
        {
            // UnregisterAll removes every handler registered with this control as recipient on the
            // default messenger, for all tokens.
            try
            {
                // 取消所有消息注册
                WeakReferenceMessenger.Default.UnregisterAll(this);
            }
            catch (Exception) { }
        }

        // 清理数据绑定
        private void CleanupDataBindings()
        {
            // Bindings are cleared before DataContext is nulled, so no bindings are left to update
            // against a null source.
            try
            {
                // 1. 清除本元素及子元素的所有绑定
                this.ClearAllBindingsRecursively();

                // 2. 最后切断DataContext引用
                this.DataContext = null;
            }
            catch (Exception) { }
        }

        // 实现IDisposable接口
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // 析构函数
        ~ucDevice()
        {
            // Sets only the disposed flag; no WPF objects are touched from the finalizer thread.
            Dispose(false);
        }

        // 提供给外部调用的重置方法
        public void Reset()
        {
            // Does nothing after disposal. Unlike Dispose it leaves Loaded and Unloaded attached
            // and does not dispose the model, so the control can take a new one through
            // SetDeviceModel.
            if (!disposedValue)
            {
                try
                {
                    // 清理动画
                    CleanupAnimations();

                    // 清除数据绑定
                    BindingOperations.ClearAllBindings(this);

                    // 清除数据上下文和引用
                    this.DataContext = null;
                    this.deviceModel = null;
                    this.Name = "";
                }
                catch (Exception) { }
            }
        }
    }

    // 获取和清理绑定的扩展方法
    public static class FrameworkElementExtensions
    {
        /// <summary>
        /// 获取元素上的所有绑定表达式
        /// </summary>
        public static IEnumerable<BindingExpressionBase> GetBindingExpressions(this FrameworkElement element)
        {
            // Collects the element's own binding expressions followed by those of its
            // FrameworkElement descendants; null gives an empty list, and an exception returns
            // what was gathered so far.
            var result = new List<BindingExpressionBase>();

            if (element == null) return result;

            try
            {
                // 首先获取元素自身的绑定
                result.AddRange(GetElementBindings(element));

                // 然后获取所有子元素的绑定
                result.AddRange(GetChildrenBindings(element));
            }
            catch (Exception) { }
            return result;
        }

        // 获取元素自身的绑定
        private static IEnumerable<BindingExpressionBase> GetElementBindings(FrameworkElement element)
        {
            var result = new List<BindingExpressionBase>();

            // Only public static fields of the element's type and its base types are searched, so
            // attached properties declared on other classes, such as a panel's, are not found
            // here.
            try
            {
                // 1. 从类型中找出所有静态的依赖属性字段
                var properties = GetDependencyProperties(element.GetType());

                // 2. 检查每个属性是否有绑定
                foreach (var property in properties)
                {
                    try
                    {
                        // GetBindingExpression returns null for a MultiBinding and
                        // GetMultiBindingExpression for a single Binding, so each property adds at
                        // most one expression.
                        var binding = BindingOperations.GetBindingExpression(element, property);
                        if (binding != null)
                        {
                            result.Add(binding);
                        }

                        var multiBinding = BindingOperations.GetMultiBindingExpression(element, property);
                        if (multiBinding != null)
                        {
                            result.Add(multiBinding);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return result;
        }

        // 获取所有子元素的绑定
        private static IEnumerable<BindingExpressionBase> GetChildrenBindings(DependencyObject parent)
        {
            var result = new List<BindingExpressionBase>();

            try
            {
                // Only FrameworkElement children are searched and descended into; the branch under
                // any other visual is skipped.
                int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);

                    // 如果是FrameworkElement
                    if (child is FrameworkElement childElement)
                    {
                        result.AddRange(GetElementBindings(childElement));
                        result.AddRange(GetChildrenBindings(childElement));
                    }
                }
            }
            catch (Exception) { }

            return result;
        }

        // 获取类型中所有静态的依赖属性
        private static IEnumerable<DependencyProperty> GetDependencyProperties(Type type)
        {
            var result = new List<DependencyProperty>();

            try
            {
                var currentType = type;
                // The loop is needed because GetFields without FlattenHierarchy returns only the
                // static fields a type declares itself; it stops before object.
                while (currentType != null && currentType != typeof(object))
                {
                    // 获取类型中的所有静态字段
                    var fields = currentType.GetFields(
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.DeclaredOnly);

                    // 找出所有类型为DependencyProperty的字段
                    var dependencyPropertyFields = fields.Where(f => f.FieldType == typeof(DependencyProperty));

                    foreach (var field in dependencyPropertyFields)
                    {
                        try
                        {
                            var property = (DependencyProperty)field.GetValue(null);
                            if (property != null)
                            {
                                result.Add(property);
                            }
                        }
                        catch (Exception) { }
                    }

                    currentType = currentType.BaseType;
                }
            }
            catch (Exception) { }

            return result;
        }

        /// <summary>
        /// 清除元素上的所有绑定，包括子元素的绑定
        /// </summary>
        public static int ClearAllBindingsRecursively(this FrameworkElement element)
        {
            // Clears bindings on the element and then on each FrameworkElement child in turn,
            // finishing each child's subtree before the next; ClearAllBindings works from local
            // values, so bindings on attached properties go too. Null returns 0.
            if (element == null) return 0;

            int clearedCount = 0;

            try
            {
                // 1. 获取当前元素的所有绑定数
                var bindings = element.GetBindingExpressions().ToList();
                clearedCount = bindings.Count;

                // 2. 清除当前元素的所有绑定
                BindingOperations.ClearAllBindings(element);

                // 3. 递归清除所有子元素的绑定
                int childrenCount = VisualTreeHelper.GetChildrenCount(element);

                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(element, i);

                    if (child is FrameworkElement childElement)
                    {
                        // 递归清除子元素的绑定
                        clearedCount += childElement.ClearAllBindingsRecursively();
                    }
                }
            }
            catch (Exception) { }

            return clearedCount;
        }
    }
}

/*
 * Holds one hardware mode as three observable strings whose setters raise change notifications
 * through SetProperty, and shows the internal mode name when the object is turned into text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MELVILIX.VMModel
{
    /// <summary>
    /// 硬件模式Mode实体类
    /// </summary>
    public class DeviceModeModel : ObservableObject   
    {
        // 显示名称
        private string szmodenameshow = "";
        public string szModeNameShow { get { return szmodenameshow; } set { SetProperty(ref szmodenameshow, value); } }

        // 模式名称
        private string szmodename = "";
        public string szModeName { get { return szmodename; } set { SetProperty(ref szmodename, value); } }

        // 模式类型
        private string szmodetype = "A";
        public string szModeType { get { return szmodetype; } set { SetProperty(ref szmodetype, value); } }

        /// <summary>
        /// 重写 ToString 方法，返回 szModeName 的值
        /// </summary>
        /// <returns>返回模式名称</returns>
        public override string ToString()
        {
            // Returns the internal name rather than szModeNameShow, so any control that falls back
            // to ToString shows szModeName.
            return szModeName;
        }
    }
}

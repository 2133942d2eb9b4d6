using CommunityToolkit.Mvvm.ComponentModel;

namespace MELVILIX.VMModel
{
    /// <summary>
    /// 输入带参数模型类
    /// 用于表示和管理音频通道的输入带参数设置，包括频带编号、类型、频率、增益等
    /// 继承自ObservableObject实现数据绑定
    /// </summary>
    public partial class InputBandModel : ObservableObject
    {
        /// <summary>
        /// Starting Q for a new band; changing nBandType does not reset it.
        /// </summary>
        private double dq = 1.41;  // 品质因子
        private int nslpoe = 1;     // 滤波器斜率/阶数

        /// <summary>
        /// 创建输入带参数模型的新实例
        /// </summary>
        public InputBandModel()
        {

        }

        /// <summary>
        /// Band number; nothing here enforces the noted range, so callers must keep it within
        /// range.
        /// </summary>
        private int nbandno;  // 频带编号(0-6)
        /// <summary>
        /// 获取或设置频带编号
        /// </summary>
        public int nBandNo
        {
            get { return nbandno; }
            set { SetProperty(ref nbandno, value); }
        }

        private int nbandtype;  // 滤波器类型
        /// <summary>
        /// 获取或设置频带类型 
        /// </summary>
        public int nBandType
        {
            get { return nbandtype; }
            set
            {
                // Slope is reset only when the type actually changes, so setting the same type
                // again keeps a slope chosen by hand.
                if (SetProperty(ref nbandtype, value))
                {
                    // Low Pass(0), High Pass(1), Bell(2), Band Pass(5)类型设置12db/oct
                    if ((value == 0) || (value == 1) || (value == 2) || (value == 5))
                    {
                        // Types 0, 1, 2 and 5 force the 12 dB/oct slope; every other type keeps
                        // whatever slope was set before.
                        nSlpoe = 1;
                    }
                }
            }
        }

        private double dfreq;  // 频率(Hz)
        /// <summary>
        /// 获取或设置滤波器频率
        /// 频率范围通常为20Hz到20kHz
        /// </summary>
        public double dFreq
        {
            get { return dfreq; }
            // No range is enforced here; values outside the noted range are stored unchanged.
            set { SetProperty(ref dfreq, value); }
        }

        /// <summary>
        /// 获取或设置滤波器品质因子
        /// 用于控制滤波器的带宽，值越大带宽越窄
        /// 可选值为0.707(1/2), 1.0(1), 1.4(1.4), 2.0(2), None(空)
        /// </summary>
        public double dQ
        {
            // 可选值 0.707(1/2) 1 1.4(1.4) 2 None("")
            get => dq;
            // Although some choices are listed as allowed, any double is accepted, including
            // values like 1.41 that are not on the list.
            set => SetProperty(ref dq, value);
        }

        /// <summary>
        /// 获取或设置滤波器斜率/阶数
        /// 0=6db/oct, 1=12db/oct
        /// </summary>
        public int nSlpoe
        {
            // 0 6db/oct 1 12db/oct
            get => nslpoe;
            set => SetProperty(ref nslpoe, value);
        }

        private double dgain;  // 增益(dB)
        /// <summary>
        /// 获取或设置增益值
        /// </summary>
        public double dGain
        {
            get { return dgain; }
            set { SetProperty(ref dgain, value); }
        }

        private bool bbypass;  // 旁通状态
        /// <summary>
        /// 获取或设置旁通状态
        /// 当为true时，该频带处理被跳过
        /// </summary>
        public bool bBypass
        {
            get { return bbypass; }
            set { SetProperty(ref bbypass, value); }
        }

        /// <summary>
        /// Chart position is stored separately and is not derived from dFreq or dGain, so the
        /// caller has to keep the two in step.
        /// </summary>
        private double dx;  // 图表上的X坐标
        /// <summary>
        /// 获取或设置在图表上的X坐标
        /// 用于UI中显示频带在频率-增益图上的位置
        /// </summary>
        public double dX
        {
            get { return dx; }
            set { SetProperty(ref dx, value); }
        }

        private double dy;  // 图表上的Y坐标
        /// <summary>
        /// 获取或设置在图表上的Y坐标
        /// 用于UI中显示频带在频率-增益图上的位置
        /// </summary>
        public double dY
        {
            get { return dy; }
            set { SetProperty(ref dy, value); }
        }
    }
}

/*
 * Holds one device's readings and adjustable settings as observable properties for data binding.
 * The first region carries levels, tilt, AC, temperature, fan and indicator flags. The Set region
 * carries filters, output mode, gain control, mute, polarity, delay, gain, restore, the enable
 * switches, test volume and signal type. Every setter goes through SetProperty, so PropertyChanged
 * fires only when the new value differs from the stored one. The class has no methods of its own,
 * so whatever fills or reads it works only through these properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MELVILIX.VMModel
{
    /// <summary>
    /// 設備狀態Model
    /// </summary>
    public class DeviceStateModel : ObservableObject
    {
        #region Properties
        /// <summary>
        /// NG1 輸入准位
        /// </summary>
        public int? nInputLevel
        {
            // The level is nullable, so the initial null stays distinct from a reading of 0; a
            // change from null to 0 raises PropertyChanged.
            get => ninputlevel;
            set => SetProperty(ref ninputlevel, value);
        }

        /// <summary>
        /// NG2低音准位
        /// </summary>
        public int? nLowLevel
        {
            get => nlowlevel;
            set => SetProperty(ref nlowlevel, value);
        }

        /// <summary>
        /// NG3中音准位
        /// </summary>
        public int? nMidLevel
        {
            get => nmidlevel;
            set => SetProperty(ref nmidlevel, value);
        }

        /// <summary>
        /// NG4高音准位
        /// </summary>
        public int? nHighLevel
        {
            get => nhighlevel;
            set => SetProperty(ref nhighlevel, value);
        }

        /// <summary>
        /// NG6傾斜
        /// </summary>
        public int nTilt
        {
            // Unlike the levels, tilt and AC are plain ints, so they read 0 before any assignment.
            get => ntilt;
            set => SetProperty(ref ntilt, value);
        }

        /// <summary>
        /// NG7AC偵測
        /// </summary>
        public int nAC
        {
            get => nac;
            set => SetProperty(ref nac, value);
        }

        /// <summary>
        /// NF14溫度
        /// </summary>
        public float nTemperature
        {
            // Stored as a float, so a temperature with a fractional part is kept as given.
            get => ntemperature;
            set => SetProperty(ref ntemperature, value);
        }

        /// <summary>
        /// NY2風扇
        /// </summary>
        public int nFan
        {
            get => nfan;
            set => SetProperty(ref nfan, value);
        }

        /// <summary>
        /// BB23 Limit
        /// </summary>
        public bool bLimit
        {
            // The bool flags start false and have no unset state, unlike the nullable levels.
            get => blimit;
            set => SetProperty(ref blimit, value);
        }

        /// <summary>
        /// BB12 SIG
        /// </summary>
        public bool bSIG
        {
            get => bsig;
            set => SetProperty(ref bsig, value);
        }

        /// <summary>
        /// BB13 CLIP
        /// </summary>
        public bool bCLIP
        {
            get => bclip;
            set => SetProperty(ref bclip, value);
        }

        /// <summary>
        /// BB24 溫度偵測Limit
        /// </summary>
        public bool bLimitTemp
        {
            get => blimittemp;
            set => SetProperty(ref blimittemp, value);
        }

        #endregion

        #region Set

        /// <summary>
        /// NY5 HPF
        /// </summary>
        public int? nHPF
        {
            // The filter values are nullable like the input levels, so they read null rather than
            // 0 until assigned.
            get => nhpf;
            set => SetProperty(ref nhpf, value);
        }

        /// <summary>
        /// NY6 LPF
        /// </summary>
        public int? nLPF
        {
            get => nlpf;
            set => SetProperty(ref nlpf, value);
        }

        /// <summary>
        /// NS3輸出模式
        /// </summary>
        public int? nMode
        {
            get => nmode;
            set => SetProperty(ref nmode, value);
        }

        /// <summary>
        /// NY4自動增益控制
        /// </summary>
        public int? nAAC
        {
            get => naac;
            set => SetProperty(ref naac, value);
        }

        /// <summary>
        /// BH1 Mute
        /// </summary>
        public bool bMute
        {
            get => bmute;
            set => SetProperty(ref bmute, value);
        }

        /// <summary>
        /// NS4輸出極性
        /// </summary>
        public bool bPolarity
        {
            get => bpolarity;
            set => SetProperty(ref bpolarity, value);
        }

        /// <summary>
        /// NF7延遲
        /// </summary>
        public double nDelay
        {
            // Delay is a double, so fractional values are kept; it starts at 0.
            get => ndelay;
            set => SetProperty(ref ndelay, value);
        }

        /// <summary>
        /// NF37 放大器輸出功率
        /// </summary>
        public int? nGain
        {
            get => ngain;
            set => SetProperty(ref ngain, value);
        }

        /// <summary>
        /// BB11 復原出廠值
        /// </summary>
        public bool bRestoreDefault
        {
            // Setting this raises PropertyChanged like any other property; the model itself takes
            // no further action on it.
            get => brestoredefault;
            set => SetProperty(ref brestoredefault, value);
        }

        /// <summary>
        /// BC1 EQ開關
        /// </summary>
        public bool bEQEnabled
        {
            // Starts true through its field initializer, not false like the other flags.
            get => beqenabled;
            set => SetProperty(ref beqenabled, value);
        }

        /// <summary>
        /// BC2 mode開關
        /// </summary>
        public bool bModeEnabled
        {
            get => bmodeenabled;
            set => SetProperty(ref bmodeenabled, value);
        }

        /// <summary>
        /// BC3 AAC開關
        /// </summary>
        public bool bAACEnabled
        {
            get => baacenabled;
            set => SetProperty(ref baacenabled, value);
        }

        /// <summary>
        /// 測試音量
        /// </summary>
        public int nTestToneVolume
        {
            // Test tone volume and signal type are plain ints starting at 0, so views see 0 before
            // any assignment.
            get => ntesttonevolume;
            set => SetProperty(ref ntesttonevolume, value);
        }

        /// <summary>
        /// 訊號種類
        /// </summary>
        public int nSignalType
        {
            get => nsignaltype;
            set => SetProperty(ref nsignaltype, value);
        }
        #endregion

        #region Field
        /// <summary>
        /// The nullable fields start null; the non-nullable numeric fields start at 0.
        /// </summary>
        private int? ninputlevel;
        private int? nlowlevel;
        private int? nmidlevel;
        private int? nhighlevel;
        private int ntilt;
        private int nac;
        private float ntemperature;
        private int nfan;
        private bool blimit;
        private bool bsig;
        private bool bclip;
        private bool blimittemp;
        private int? nhpf;
        private int? nlpf;
        private int? nmode;
        private int? naac;
        private bool bmute;
        private bool bpolarity;
        private double ndelay;
        private int? ngain;

        private bool brestoredefault;
        /// <summary>
        /// The three enable switches start true, so a new model reports EQ, mode and AAC as on
        /// while every other bool starts false.
        /// </summary>
        private bool beqenabled = true;
        private bool bmodeenabled = true;
        private bool baacenabled = true;
        private int ntesttonevolume;
        private int nsignaltype;

        /// <summary>
        /// 建立設備狀態VM
        /// </summary>
        public DeviceStateModel()
        {
        }
        #endregion
    }
}

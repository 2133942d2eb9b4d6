/*
 * Builds the data for an eight-band equaliser response chart. For each band of the EQMainModel it
 * computes a filter response over a fixed log-spaced frequency grid and shows it as a filled
 * series, then adds a white curve that is the point-by-point sum of all active bands. The
 * constructor taking EQMainModel fills Series with nine entries in a fixed order: bands 0 to 7,
 * then the sum curve. ChangeChartUI relies on those indices when it recomputes one or all bands,
 * rebuilds the sum and sets band visibility from bEQ. Dispose clears the series and drops every
 * array, after which ChangeChartUI returns at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVILIX.BLSignal;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;


namespace MELVILIX.VMModel
{
    // 在 ObservableObject 中已经实现了如下接口:
    // INotifyPropertyChanging
    // INotifyPropertyChanged
    public partial class EQChartModel : ObservableObject, IDisposable
    {
        // 预分配的点数组池
        private ObservablePoint[][] pointsPool;
        // 预计算的颜色数组
        private static readonly SolidColorPaint[] SeriesPaints = new SolidColorPaint[8];
        /// <summary>
        /// One colour per band, indexed like lstInputBand. SeriesPaints[i] is made from
        /// SeriesColors[i] with alpha 150 in the EQMainModel constructor, whose loop reads all
        /// eight entries.
        /// </summary>
        private static SKColor[] SeriesColors = new SKColor[8] {
                    new SKColor(255, 6, 6),
                     new SKColor(1, 67, 204),
                     new SKColor(86, 204, 253),
                     new SKColor(129, 206, 10),
                     new SKColor(0, 105, 52),
                     new SKColor(230, 73, 253),
                     new SKColor(226, 150, 62),
                     new SKColor(254, 194, 2)
        };

        [JsonIgnore]
        private ObservableCollection<ISeries> _series = new();

        /// <summary>
        /// Position matters here: entries 0 to 7 are the band fills and entry 8 is the sum curve.
        /// ChangeChartUI, UpdateSumCurve and UpdateSeriesVisibility all address them by index.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<ISeries> Series
        {
            get { return _series; }
            set { SetProperty(ref _series, value); }
        }

        /// <summary>
        /// Latest response of each band, null while that band is bypassed. UpdateSumCurve reads all
        /// eight fields to build the sum.
        /// </summary>
        private ObservablePoint[] points1 { get; set; }
        private ObservablePoint[] points2 { get; set; }
        private ObservablePoint[] points3 { get; set; }
        private ObservablePoint[] points4 { get; set; }
        private ObservablePoint[] points5 { get; set; }
        private ObservablePoint[] points6 { get; set; }
        private ObservablePoint[] points7 { get; set; }
        private ObservablePoint[] points8 { get; set; }
        /// <summary>
        /// Values of the sum curve shown by Series[8]. Each rebuild makes a new array, which is
        /// empty when no band has points.
        /// </summary>
        private ObservablePoint[] LineValues { get; set; }
        private EQMainModel eqMainModel { get; set; }
        /// <summary>
        /// The shared x grid, generated from 20 Hz to 20000 Hz with a count of 250 and used for
        /// every band. All band arrays therefore have the same length, and index i means the same
        /// frequency in each.
        /// </summary>
        private double[] frequencies = [];
        /// <summary>
        /// Sets up only the grid and the point pool. Series stays empty and eqMainModel stays null,
        /// so ChangeChartUI calls on such an instance end in its catch block.
        /// </summary>
        public EQChartModel()
        {
            Series = new ObservableCollection<ISeries>();
            // 初始化频率数组并生成对数分布
            frequencies = SignalInfo.GenerateLogFrequencies(20, 20000, 250);

            InitializePointsPool(frequencies.Length);

        }

        /// <summary>
        /// Allocates 8 × size points at (0, 0) once, so later band updates only rewrite X and Y.
        /// With a grid of 250 frequencies that is 2000 points.
        /// </summary>
        private void InitializePointsPool(int size)
        {
            // 为每个带预分配点数组
            pointsPool = new ObservablePoint[8][];
            for (int i = 0; i < 8; i++)
            {
                pointsPool[i] = new ObservablePoint[size];
                for (int j = 0; j < size; j++)
                {
                    pointsPool[i][j] = new ObservablePoint(0, 0);
                }
            }
        }

        /// <summary>
        /// Computes one band's response at a 48000 Hz sample rate. X is log10 of the frequency
        /// (1000 Hz gives X = 3, 20 Hz about 1.301) and Y is the response value there. With the
        /// pool present it writes into pointsPool[bandIndex] and returns that same shared array,
        /// otherwise it allocates a new one. bandIndex must be 0 to 7, and frequencies must not be
        /// longer than the pool arrays.
        /// </summary>
        private ObservablePoint[] GetLinePoint(string type, double freq, double q, double gain, double[] frequencies, int bandIndex)
        {
            if (pointsPool != null && pointsPool[bandIndex] != null)
            {
                // 使用预分配的点数组
                var freqList = new List<double>(frequencies);
                var result = SignalInfo.GenerateFilterResponse(type, freq, freqList, 48000, q, gain);

                for (int i = 0; i < frequencies.Length; i++)
                {
                    pointsPool[bandIndex][i].X = Math.Log10(frequencies[i]);
                    pointsPool[bandIndex][i].Y = result[i].y;
                }
                return pointsPool[bandIndex];
            }
            else
            {
                // 回退到原始实现
                var freqList = new List<double>(frequencies);
                var result = SignalInfo.GenerateFilterResponse(type, freq, freqList, 48000, q, gain);
                var points = new ObservablePoint[frequencies.Length];

                for (int i = 0; i < frequencies.Length; i++)
                {
                    points[i] = new ObservablePoint(
                        Math.Log10(frequencies[i]),
                        result[i].y
                    );
                }
                return points;
            }
        }

        /// <summary>
        /// Reads lstInputBand[0] to [7], so the list must hold at least eight bands. It uses the
        /// pool-free GetLinePoint, so the first ChangeChartUI call for a band replaces its initial
        /// array with the pooled one. A bypassed band gets a null series value and is left out of
        /// the sum.
        /// </summary>
        public EQChartModel(EQMainModel cureqMainModel)
        {
            // 静态初始化颜色
            for (int i = 0; i < 8; i++)
            {
                // Rewrites the shared static paints. Series built by earlier instances keep the
                // paint objects they were given.
                SeriesPaints[i] = new SolidColorPaint(SeriesColors[i].WithAlpha(150));
            }
            // 构造函数中调用GetLinePoint方法
            eqMainModel = cureqMainModel;
            // 初始化频率数组并生成对数分布
            frequencies = SignalInfo.GenerateLogFrequencies(20, 20000, 250);
            // 初始化点池
            InitializePointsPool(frequencies.Length);
            // Unlike ChangeChartUI, this path passes each band's stored dQ unchanged, whatever the
            // band type.
            if (!eqMainModel.lstInputBand[0].bBypass)
            {
                points1 = GetLinePoint(SignalInfo.EQType(eqMainModel.lstInputBand[0].nBandType, eqMainModel.lstInputBand[0].nSlpoe),
                                    eqMainModel.lstInputBand[0].dFreq, eqMainModel.lstInputBand[0].dQ,
                                    eqMainModel.lstInputBand[0].dGain, frequencies);
            }

            if (!eqMainModel.lstInputBand[1].bBypass)
            {
                points2 = GetLinePoint(SignalInfo.EQType(eqMainModel.lstInputBand[1].nBandType, eqMainModel.lstInputBand[1].nSlpoe),
                                     eqMainModel.lstInputBand[1].dFreq, eqMainModel.lstInputBand[1].dQ,
                                     eqMainModel.lstInputBand[1].dGain, frequencies);
            }
            else
            {
                points2 = null;
            }

            if (!eqMainModel.lstInputBand[2].bBypass)
            {
                points3 = GetLinePoint(SignalInfo.EQType(eqMainModel.lstInputBand[2].nBandType, eqMainModel.lstInputBand[2].nSlpoe),
                                     eqMainModel.lstInputBand[2].dFreq, eqMainModel.lstInputBand[2].dQ,
                                     eqMainModel.lstInputBand[2].dGain, frequencies);
            }
            else
            {
                points3 = null;
            }
            if (!eqMainModel.lstInputBand[3].bBypass)
            {
                points4 = GetLinePoint(SignalInfo.EQType(eqMainModel.lstInputBand[3].nBandType, eqMainModel.lstInputBand[3].nSlpoe),
                                     eqMainModel.lstInputBand[3].dFreq, eqMainModel.lstInputBand[3].dQ,
                                     eqMainModel.lstInputBand[3].dGain, frequencies);
            }
            else
            {
                points4 = null;
            }
            if (!eqMainModel.lstInputBand[4].bBypass)
            {
                points5 = GetLinePoint(SignalInfo.EQType(eqMainModel.lstInputBand[4].nBandType, eqMainModel.lstInputBand[4].nSlpoe),
                                     eqMainModel.lstInputBand[4].dFreq, eqMainModel.lstInputBand[4].dQ,
                                     eqMainModel.lstInputBand[4].dGain, frequencies);
            }
            else
            {
                points5 = null;
            }

            if (!eqMainModel.lstInputBand[5].bBypass)
            {
                points6 = GetLinePoint(SignalInfo.EQType(eqMainModel.lstInputBand[5].nBandType, eqMainModel.lstInputBand[5].nSlpoe),
                                     eqMainModel.lstInputBand[5].dFreq, eqMainModel.lstInputBand[5].dQ,
                                     eqMainModel.lstInputBand[5].dGain, frequencies);
            }
            else
            {
                points6 = null;
            }

            if (!eqMainModel.lstInputBand[6].bBypass)
            {
                points7 = GetLinePoint(SignalInfo.EQType(eqMainModel.lstInputBand[6].nBandType, eqMainModel.lstInputBand[6].nSlpoe),
                                      eqMainModel.lstInputBand[6].dFreq, eqMainModel.lstInputBand[6].dQ,
                                      eqMainModel.lstInputBand[6].dGain, frequencies);
            }
            else
            {
                points7 = null;
            }
            if (!eqMainModel.lstInputBand[7].bBypass)
            {
                points8 = GetLinePoint(SignalInfo.EQType(eqMainModel.lstInputBand[7].nBandType, eqMainModel.lstInputBand[7].nSlpoe),
                                     eqMainModel.lstInputBand[7].dFreq, eqMainModel.lstInputBand[7].dQ,
                                     eqMainModel.lstInputBand[7].dGain, frequencies);
            }
            else
            {
                points8 = null;
            }

            // Only active bands enter the sum. If all eight are bypassed, GetSumCurve returns an
            // empty array and the white curve has no points.
            allpoints = new[] { points1, points2, points3, points4, points5, points6, points7, points8 }
                       .Where(points => points != null && points.Length > 0)
                       .ToArray();
            LineValues = GetSumCurve(allpoints);

            // The eight band series are added in band order, then the sum curve. The band fills
            // have no stroke or point markers and sit at ZIndex 1, beneath the sum curve at ZIndex
            // 10.
            Series = new ObservableCollection<ISeries>();
            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = points1,
                    Stroke = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    Fill = SeriesPaints[0],
                    ZIndex = 1,
                }
            );
            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = points2,
                    Stroke = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    Fill = SeriesPaints[1],
                    ZIndex = 1
                }
            );
            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = points3,
                    Stroke = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    Fill = SeriesPaints[2],
                    ZIndex = 1
                }
            );
            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = points4,
                    Stroke = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    Fill = SeriesPaints[3],
                    ZIndex = 1
                }
            );

            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = points5,
                    Stroke = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    Fill = SeriesPaints[4],
                    ZIndex = 1
                }
            );

            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = points6,
                    Stroke = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    Fill = SeriesPaints[5],
                    ZIndex = 1
                });
            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = points7,
                    Stroke = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    Fill = SeriesPaints[6],
                    ZIndex = 1
                });

            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = points8,
                    Stroke = null,
                    GeometryFill = null,
                    GeometryStroke = null,
                    Fill = SeriesPaints[7],
                    ZIndex = 1
                }
            );
            // GeometrySize 0 hides point markers, and LineSmoothness 1 draws the sum as a smoothed
            // line on top of the band fills.
            Series.Add(
                new LineSeries<ObservablePoint>
                {
                    Values = LineValues,
                    GeometrySize = 0,
                    LineSmoothness = 1,
                    EnableNullSplitting = true,
                    Fill = null,
                    Stroke = new SolidColorPaint(SKColors.White) { StrokeThickness = 3 }, // 白色曲线
                    ZIndex = 10
                }
            );
        }

        /// <summary>
        /// The RelayCommand attribute generates ChangeChartUICommand for binding. A pointno of 1 to
        /// 8 recomputes that one band, so pointno 3 updates lstInputBand[2] and Series[2]. Any
        /// other value, such as 0, recomputes all eight. Either way the sum curve and band
        /// visibility are refreshed afterwards.
        /// </summary>
        [RelayCommand]
        public void ChangeChartUI(int pointno)
        {
            // Recomputes one band from its current settings and stores the result in the matching
            // pointsN field and in Series[bandIndex]. It then refreshes the band's dX and dY from
            // its frequency and gain through UtilBaseInfo.
            void UpdateBandPoints(int bandIndex)
            {
                var nBandType = eqMainModel.lstInputBand[bandIndex].nBandType;
                var nSlpoe = eqMainModel.lstInputBand[bandIndex].nSlpoe;
                var type = SignalInfo.EQType(nBandType, nSlpoe);
                var dQ = eqMainModel.lstInputBand[bandIndex].dQ;
                var bBypass = eqMainModel.lstInputBand[bandIndex].bBypass;

                // For band types 1 and 2 the stored Q is not used and 0.5 is passed instead. The
                // band's own dQ value is left unchanged.
                if (nBandType == 1 || nBandType == 2)
                {
                    dQ = 0.5;
                }

                // Stays null when the band is bypassed, which clears that series' values and drops
                // the band from the sum.
                ObservablePoint[]? points = null;
                if (!bBypass)
                {
                    points = GetLinePoint(type,
                                    eqMainModel.lstInputBand[bandIndex].dFreq,
                                    dQ,
                                    eqMainModel.lstInputBand[bandIndex].dGain,
                                    frequencies,
                                    bandIndex);
                }

                // 更新对应的points字段
                switch (bandIndex + 1)
                {
                    // The field must be set as well as the series, because UpdateSumCurve builds
                    // the sum from the pointsN fields and not from Series.
                    case 1: points1 = points; break;
                    case 2: points2 = points; break;
                    case 3: points3 = points; break;
                    case 4: points4 = points; break;
                    case 5: points5 = points; break;
                    case 6: points6 = points; break;
                    case 7: points7 = points; break;
                    case 8: points8 = points; break;
                }

                // 直接更新对应的系列值，不创建新对象
                Series[bandIndex].Values = points;
                // Rewritten on every update, so dX and dY track dFreq and dGain whichever of them
                // changed.
                eqMainModel.lstInputBand[bandIndex].dX = UtilBaseInfo.FrequencyToX(eqMainModel.lstInputBand[bandIndex].dFreq);
                eqMainModel.lstInputBand[bandIndex].dY = UtilBaseInfo.GainToY(eqMainModel.lstInputBand[bandIndex].dGain);
            }
            // Any exception during the update is caught and ignored, for example a band list
            // shorter than eight or a Series with fewer than nine entries. This can leave some
            // bands updated while the sum curve or visibility is not yet refreshed.
            try
            {
                if (Series == null)
                    return;

                if (pointno >= 1 && pointno <= 8)
                {
                    UpdateBandPoints(pointno - 1);
                }
                else
                {
                    for (int i = 0; i < 8; i++)
                    {
                        UpdateBandPoints(i);
                    }
                }

                // Must run after the band updates, because it reads the pointsN fields they have
                // just set.
                UpdateSumCurve();
                UpdateSeriesVisibility();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Active band arrays from the last sum rebuild, rebuilt from the pointsN fields each time
        /// the sum is recomputed.
        /// </summary>
        private ObservablePoint[][] allpoints;
        /// <summary>
        /// Collects the non-null, non-empty band arrays and sums them into a new LineValues array.
        /// It then assigns that array to Series[8], the sum curve.
        /// </summary>
        private void UpdateSumCurve()
        {
            allpoints = new[] { points1, points2, points3, points4, points5, points6, points7, points8 }
                       .Where(points => points != null && points.Length > 0)
                       .ToArray();
            LineValues = GetSumCurve(allpoints);
            Series[8].Values = LineValues;
        }

        /// <summary>
        /// Shows or hides only the eight band fills, according to bEQ. Series[8], the sum curve,
        /// keeps its visibility.
        /// </summary>
        private void UpdateSeriesVisibility()
        {
            bool isEqEnabled = eqMainModel.bEQ;
            for (int i = 0; i <= 7; i++)
            {
                Series[i].IsVisible = isEqEnabled;
            }
        }

        /// <summary>
        /// Allocates a new array on every call and takes Y from the gain element of each result.
        /// Only the EQMainModel constructor calls it, so the initial band arrays are not pooled.
        /// </summary>
        private ObservablePoint[] GetLinePoint(string type, double freq, double q, double gain, double[] frequencies)
        {
            List<double> freq1 = new List<double>(frequencies);
            List<(double freq, double gain)> result = SignalInfo.GenerateFilterResponse(type, freq, freq1, 48000, q, gain);

            ObservablePoint[] points = new ObservablePoint[frequencies.Length];
            for (int i = 0; i < frequencies.Length; i++)
            {
                points[i] = new ObservablePoint(Math.Log10(frequencies[i]), result[i].gain);
            }
            return points;
        }

        /// <summary>
        /// Adds the bands' Y values point by point, taking X from the first array; since every band
        /// uses the same grid, index i is the same frequency in each. For example, if at one point
        /// band 1 gives +3 and band 2 gives -1 with the rest bypassed, the sum there is +2. The
        /// length comes from the first array, and a shorter array is skipped at indexes it lacks.
        /// Null or empty input returns an empty array.
        /// </summary>
        private ObservablePoint[] GetSumCurve(ObservablePoint[][] allPoints)
        {
            if (allPoints == null || allPoints.Length == 0)
                return Array.Empty<ObservablePoint>();

            int numPoints = allPoints[0].Length;
            ObservablePoint[] allcurve = new ObservablePoint[numPoints];

            for (int i = 0; i < numPoints; i++)
            {
                double sumY = 0;
                double x = Convert.ToDouble(allPoints[0][i].X);

                foreach (var points in allPoints)
                {
                    if (points != null && points.Length > i)
                    {
                        sumY += Convert.ToDouble(points[i].Y);
                    }
                }

                // A new point for each index, so the sum curve never shares point objects with the
                // pooled band arrays.
                allcurve[i] = new ObservablePoint(x, sumY);
            }
            return allcurve;
        }

        /// <summary>
        /// Clears the series and releases every array reference, after which ChangeChartUI returns
        /// at its null check on Series. The static SeriesPaints are not touched and stay shared
        /// with other instances.
        /// </summary>
        public void Dispose()
        {
            // 释放Series
            if (Series != null)
            {
                // Clear runs before the property is set to null, so anything bound to the
                // collection sees it emptied first.
                Series.Clear();
                Series = null;
            }
            // 释放所有ObservablePoint数组
            points1 = null;
            points2 = null;
            points3 = null;
            points4 = null;
            points5 = null;
            points6 = null;
            points7 = null;
            points8 = null;
            allpoints = null;
            LineValues = null;

            // 清空频率数组
            frequencies = null;

            // 释放点池
            if (pointsPool != null)
            {
                for (int i = 0; i < pointsPool.Length; i++)
                {
                    pointsPool[i] = null;
                }
                pointsPool = null;
            }
        }
    }
}

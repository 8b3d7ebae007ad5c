/*
 * Mirrors a meter reading on an LCD-style panel. UpdateLCD takes one DataInformation sample, shows
 * its two data strings, switches each indicator label between Visible and Collapsed from its flag,
 * and builds unit text from combined prefix flags. Along the way it fills the public strings main,
 * Unit1 and Unit2, which give the reading's category and units to any caller that reads them after
 * the call. A change of MeasType clears curve 0 of MainWindow's static graph, resets its Y scale
 * and empties MainWindow.ObsCollect, so plotted history is not carried across types. InitMeterLCD
 * puts the panel into a blank state before any sample arrives.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Meter3383Library;

namespace DT_3383New
{
    /// <summary>
    /// MeterLCD.xaml 的互動邏輯
    /// </summary>
    public partial class MeterLCD : UserControl
    {
        /// <summary>
        /// Whether a meter is connected. It defaults to false and has no change callback, so
        /// setting it only stores the value.
        /// </summary>
        public static readonly DependencyProperty IsConnectProperty = DependencyProperty.Register("IsConnect", typeof(bool), typeof(MeterLCD), new UIPropertyMetadata(false));
        /// <summary>
        /// Measurement type, default 0. Each change runs MeasTypeCallBack, which wipes the shared
        /// graph data.
        /// </summary>
        public static readonly DependencyProperty MeasTypeProperty = DependencyProperty.Register("MeasType", typeof(int), typeof(MeterLCD), new PropertyMetadata(0, new PropertyChangedCallback(MeasTypeCallBack)));
        /// <summary>
        /// Sample count, default 1. Its callback has an empty body, so setting it only stores the
        /// value for bindings or callers.
        /// </summary>
        public static readonly DependencyProperty DataCountProperty = DependencyProperty.Register("DataCount", typeof(int), typeof(MeterLCD), new PropertyMetadata(1, new PropertyChangedCallback(DataCountCallBack)));

        public delegate void SendCMDDelegate(string Name);

        public SendCMDDelegate sendCMDDelegate;

        /// <summary>
        /// Measurement category from the last UpdateLCD call: "Frequency", "AC", "DC", "Temp", the
        /// sub-mode text in MODE_RBD, or empty when none of these applies.
        /// </summary>
        public String main = "";
        /// <summary>
        /// Unit text for the first reading, copied from the last lit unit label, e.g. "mA" or "KΩ".
        /// It is empty if no unit group is lit.
        /// </summary>
        public String Unit1 = "";
        /// <summary>
        /// Unit text for the second reading, taken from the Hz2 or Celsius2 group. Celsius2 is
        /// checked later, so it wins when both groups are lit.
        /// </summary>
        public String Unit2 = "";
        public MeterLCD()
        {
            // Must run first, because the named labels that InitMeterLCD touches are created by
            // InitializeComponent.
            InitializeComponent();
            InitMeterLCD();
        }

        /// <summary>
        /// Collapses the 25 indicator labels listed here and empties both data labels, so they stay
        /// blank until the first UpdateLCD.
        /// </summary>
        public void InitMeterLCD()
        {
            lblACDC.Visibility = Visibility.Collapsed;
            lblAUTO.Visibility = Visibility.Collapsed;
            lblBeep.Visibility = Visibility.Collapsed;
            lblCapitalA.Visibility = Visibility.Collapsed;
            lblCapitalF.Visibility = Visibility.Collapsed;
            lblCapitalV.Visibility = Visibility.Collapsed;
            lblCelsius1.Visibility = Visibility.Collapsed;
            lblCelsius2.Visibility = Visibility.Collapsed;
            lblDiode.Visibility = Visibility.Collapsed;
            lblElectricity.Visibility = Visibility.Collapsed;
            lblFahrenheit1.Visibility = Visibility.Collapsed;
            lblHOLD.Visibility = Visibility.Collapsed;
            lblHz1.Visibility = Visibility.Collapsed;
            lblHz2.Visibility = Visibility.Collapsed;
            lblMAX1.Visibility = Visibility.Collapsed;
            lblMAX2.Visibility = Visibility.Collapsed;
            lblMIN1.Visibility = Visibility.Collapsed;
            lblMIN2.Visibility = Visibility.Collapsed;
            lblOmega.Visibility = Visibility.Collapsed;
            lblP.Visibility = Visibility.Collapsed;
            lblPower.Visibility = Visibility.Collapsed;
            lblT1T2.Visibility = Visibility.Collapsed;
            lblT22.Visibility = Visibility.Collapsed;
            lblTRMS.Visibility = Visibility.Collapsed;
            lblZERO.Visibility = Visibility.Collapsed;
            lblDATA1.Content = "";
            lblDATA2.Content = "";
        }

        #region 新增依賴屬性
        /// <summary>
        /// 儀錶是否已連接依賴屬性
        /// </summary>
        public bool IsConnect
        {
            set
            {
                this.SetValue(IsConnectProperty, value);
            }
            get
            {
                return (bool)this.GetValue(IsConnectProperty);
            }
        }

        /// <summary>
        /// MeasType依賴屬性
        /// </summary>
        public int MeasType
        {
            set
            {
                this.SetValue(MeasTypeProperty, value);
            }
            get
            {
                return (int)this.GetValue(MeasTypeProperty);
            }
        }

        /// <summary>
        /// Clears the first curve of MainWindow.zedControl and sets its Y axis to -1..1, then
        /// empties MainWindow.ObsCollect, so the new type starts from an empty history. The graph
        /// step is skipped while zedControl is null, but ObsCollect is cleared either way.
        /// </summary>
        private static void MeasTypeCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if (MainWindow.zedControl != null)
                {
                    // Indexes curve 0 directly, so the pane must already hold at least one curve.
                    MainWindow.zedControl.GraphPane.CurveList[0].Clear();
                    MainWindow.zedControl.GraphPane.YAxis.Scale.Min = -1;
                    MainWindow.zedControl.GraphPane.YAxis.Scale.Max = 1;
                }
                MainWindow.ObsCollect.Clear();
            }
        }

        /// <summary>
        /// 取樣記數依賴屬性
        /// </summary>
        public int DataCount
        {
            set
            {
                this.SetValue(DataCountProperty, value);
            }
            get
            {
                return (int)this.GetValue(DataCountProperty);
            }
        }

        private static void DataCountCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion
        /// <summary>
        /// Rebuilds the panel from one sample. main, Unit1 and Unit2 are reset first, so any of
        /// them this sample doesn't set reads as empty afterwards. Unit1 is overwritten by each lit
        /// group in the order Celsius1, Fahrenheit1, A, V, Ω, Hz1, F, so the last lit group wins.
        /// For example, with CapitalA and Hz1 both set, Unit1 ends as "Hz", not "A". main is
        /// overwritten in the order Frequency, AC/DC, Temp, RBD sub-mode.
        /// </summary>
        public void UpdateLCD(DataInformation meterData)
        {
            Unit1 = "";
            Unit2 = "";
            main = "";
            // The two data strings are shown exactly as the sample gives them; nothing here parses
            // or formats them.
            lblDATA1.Content = meterData.ShowData1;
            lblDATA2.Content = meterData.ShowData2;

            if (meterData.AUTO)
            {
                lblAUTO.Visibility = Visibility.Visible;
            }
            else
            {
                lblAUTO.Visibility = Visibility.Collapsed;
            }

            if (meterData.ZERO)
            {
                lblZERO.Visibility = Visibility.Visible;
            }
            else
            {
                lblZERO.Visibility = Visibility.Collapsed;
            }

            if (meterData.HOLD)
            {
                lblHOLD.Visibility = Visibility.Visible;
            }
            else
            {
                lblHOLD.Visibility = Visibility.Collapsed;
            }

            if (meterData.TRMS)
            {
                lblTRMS.Visibility = Visibility.Visible;
            }
            else
            {
                lblTRMS.Visibility = Visibility.Collapsed;
            }

            if (meterData.KeyP)
            {
                lblP.Visibility = Visibility.Visible;
            }
            else
            {
                lblP.Visibility = Visibility.Collapsed;
            }

            if (meterData.Electricity)
            {
                lblElectricity.Visibility = Visibility.Visible;
            }
            else
            {
                lblElectricity.Visibility = Visibility.Collapsed;
            }

            if (meterData.MIN1)
            {
                lblMIN1.Visibility = Visibility.Visible;
            }
            else
            {
                lblMIN1.Visibility = Visibility.Collapsed;
            }

            if (meterData.MIN2)
            {
                lblMIN2.Visibility = Visibility.Visible;
            }
            else
            {
                lblMIN2.Visibility = Visibility.Collapsed;
            }

            if (meterData.MAX1)
            {
                lblMAX1.Visibility = Visibility.Visible;
            }
            else
            {
                lblMAX1.Visibility = Visibility.Collapsed;
            }

            if (meterData.MAX2)
            {
                lblMAX2.Visibility = Visibility.Visible;
            }
            else
            {
                lblMAX2.Visibility = Visibility.Collapsed;
            }

            if (meterData.Diode)
            {
                lblDiode.Visibility = Visibility.Visible;
            }
            else
            {
                lblDiode.Visibility = Visibility.Collapsed;
            }

            if (meterData.Beep)
            {
                lblBeep.Visibility = Visibility.Visible;
            }
            else
            {
                lblBeep.Visibility = Visibility.Collapsed;
            }

            if (meterData.Celsius1)
            {
                lblCelsius1.Visibility = Visibility.Visible;
            }
            else
            {
                lblCelsius1.Visibility = Visibility.Collapsed;
            }

            // "Frequency" is only a first guess for main; an AC/DC flag, a temperature flag or
            // MODE_RBD later in this method replaces it.
            if (meterData.main == Main.MODE_Hz)
            {
                main = "Frequency";
            }
            if (meterData.Celsius1)
            {
                // Unit1 takes the label's own text as defined in its markup. Later unit groups
                // below can still overwrite it.
                Unit1 = lblCelsius1.Content.ToString();
            }

            if (meterData.Fahrenheit1)
            {
                lblFahrenheit1.Visibility = Visibility.Visible;
            }
            else
            {
                lblFahrenheit1.Visibility = Visibility.Collapsed;
            }
            // This is checked after Celsius1, so with both flags set Unit1 ends as the Fahrenheit
            // label's text.
            if (meterData.Fahrenheit1)
            {
                Unit1 = lblFahrenheit1.Content.ToString();
            }

            if (meterData.PowerIcon)
            {
                lblPower.Visibility = Visibility.Visible;
            }
            else
            {
                lblPower.Visibility = Visibility.Collapsed;
            }

            if (meterData.AC || meterData.DC)
            {
                // AC is tested first, so if AC and DC are both set, the label and main read "AC".
                if (meterData.AC)
                {
                    lblACDC.Content = "AC";
                    main = "AC";
                }
                else
                {
                    lblACDC.Content = "DC";
                    main = "DC";
                }

                lblACDC.Visibility = Visibility.Visible;
            }
            else
            {
                lblACDC.Visibility = Visibility.Collapsed;
            }

            if (meterData.T1_1 || meterData.T2_1 || meterData.Minus1)
            {
                // Only all three flags together give "T1-T2". Otherwise T1_1 gives "T1", and
                // anything else (T2_1 alone, or Minus1 alone) falls through to "T2". Any of the
                // three flags sets main to "Temp", which overrides AC/DC.
                if (meterData.T1_1 && meterData.T2_1 && meterData.Minus1)
                {
                    lblT1T2.Content = "T1-T2";
                }
                else if (meterData.T1_1)
                {
                    lblT1T2.Content = "T1";
                }
                else
                {
                    lblT1T2.Content = "T2";
                }
                lblT1T2.Visibility = Visibility.Visible;
                main = "Temp";
            }
            else
            {
                lblT1T2.Visibility = Visibility.Collapsed;
            }

            if (meterData.T1_2 || meterData.T2_2)
            {
                // Both flags together give "T1T2". This group changes neither main nor the unit
                // strings.
                if (meterData.T2_2 && meterData.T1_2)
                {
                    lblT22.Content = "T1T2";
                }
                else if (meterData.T1_2)
                {
                    lblT22.Content = "T1";
                }
                else
                {
                    lblT22.Content = "T2";
                }

                lblT22.Visibility = Visibility.Visible;
            }
            else
            {
                lblT22.Visibility = Visibility.Collapsed;
            }

            if (meterData.LowercaseM1 || meterData.Lowercaseμ1 || meterData.CapitalA)
            {
                // Branches run from the most combined flags to the fewest; for example,
                // LowercaseM1 with CapitalA gives "mA". If a prefix flag is lit without CapitalA,
                // no branch matches, so the label keeps its text from an earlier update and Unit1
                // copies that text.
                if (meterData.LowercaseM1 && meterData.Lowercaseμ1 && meterData.CapitalA)
                {
                    lblCapitalA.Content = "mμA";
                }
                else if (meterData.CapitalA && meterData.LowercaseM1)
                {
                    lblCapitalA.Content = "mA";
                }
                else if (meterData.Lowercaseμ1 && meterData.CapitalA)
                {
                    lblCapitalA.Content = "μA";
                }
                else if (meterData.CapitalA)
                {
                    lblCapitalA.Content = "A";
                }

                Unit1 = lblCapitalA.Content.ToString();
                lblCapitalA.Visibility = Visibility.Visible;
            }
            else
            {
                lblCapitalA.Visibility = Visibility.Collapsed;
            }

            if (meterData.LowercaseM2 || meterData.Percentage1 || meterData.CapitalV)
            {
                // Percentage1 is tested after CapitalV, so "%" shows only when V is not lit. For
                // example, LowercaseM2 with Percentage1 alone yields "%".
                if (meterData.LowercaseM2 && meterData.CapitalV)
                {
                    lblCapitalV.Content = "mV";
                }
                else if (meterData.CapitalV)
                {
                    lblCapitalV.Content = "V";
                }
                else if (meterData.Percentage1)
                {
                    lblCapitalV.Content = "%";
                }

                Unit1 = lblCapitalV.Content.ToString();
                lblCapitalV.Visibility = Visibility.Visible;
            }
            else
            {
                lblCapitalV.Visibility = Visibility.Collapsed;
            }

            if (meterData.CapitalM1 || meterData.CapitalK1 || meterData.Omega)
            {
                // Same pattern as the current group, but Omega must be lit for any branch to
                // match. For example, CapitalK1 with Omega gives "KΩ", and Unit1 becomes "KΩ".
                if (meterData.CapitalM1 && meterData.CapitalK1 && meterData.Omega)
                {
                    lblOmega.Content = "MKΩ";
                }
                else if (meterData.CapitalM1 && meterData.Omega)
                {
                    lblOmega.Content = "MΩ";
                }
                else if (meterData.CapitalK1 && meterData.Omega)
                {
                    lblOmega.Content = "KΩ";
                }
                else if (meterData.Omega)
                {
                    lblOmega.Content = "Ω";
                }

                Unit1 = lblOmega.Content.ToString();
                lblOmega.Visibility = Visibility.Visible;
            }
            else
            {
                lblOmega.Visibility = Visibility.Collapsed;
            }

            if (meterData.CapitalM2 || meterData.CapitalK2 || meterData.Hz1)
            {
                // Frequency units for the first reading. Because this group runs later, its unit
                // replaces any current, voltage or resistance unit in Unit1 when both are lit.
                if (meterData.CapitalM2 && meterData.CapitalK2 && meterData.Hz1)
                {
                    lblHz1.Content = "MKHz";
                }
                else if (meterData.CapitalM2 && meterData.Hz1)
                {
                    lblHz1.Content = "MHz";
                }
                else if (meterData.CapitalK2 && meterData.Hz1)
                {
                    lblHz1.Content = "KHz";
                }
                else if (meterData.Hz1)
                {
                    lblHz1.Content = "Hz";
                }

                Unit1 = lblHz1.Content.ToString();
                lblHz1.Visibility = Visibility.Visible;
            }
            else
            {
                lblHz1.Visibility = Visibility.Collapsed;
            }

            if (meterData.CapitalM3 || meterData.CapitalK3 || meterData.Hz2)
            {
                // Same prefix rules as Hz1, but for the second reading, so it sets Unit2 instead
                // of Unit1.
                if (meterData.CapitalM3 && meterData.CapitalK3 && meterData.Hz2)
                {
                    lblHz2.Content = "MKHz";
                }
                else if (meterData.CapitalM3 && meterData.Hz2)
                {
                    lblHz2.Content = "MHz";
                }
                else if (meterData.CapitalK3 && meterData.Hz2)
                {
                    lblHz2.Content = "KHz";
                }
                else if (meterData.Hz2)
                {
                    lblHz2.Content = "Hz";
                }
                lblHz2.Visibility = Visibility.Visible;
                Unit2 = lblHz2.Content.ToString();
            }
            else
            {
                lblHz2.Visibility = Visibility.Collapsed;
            }

            if (meterData.LowercaseM3 || meterData.Lowercaseμ2 || meterData.LowercaseN || meterData.CapitalF)
            {
                // This is the last group that writes Unit1, so a lit capacitance unit overrides
                // every earlier Unit1 value. m is tested before n, and n before μ; for example,
                // LowercaseM3, LowercaseN and CapitalF give "mF".
                if (meterData.LowercaseM3 && meterData.Lowercaseμ2 && meterData.LowercaseN && meterData.CapitalF)
                {
                    lblCapitalF.Content = "mμnF";
                }
                else if (meterData.LowercaseM3 && meterData.CapitalF)
                {
                    lblCapitalF.Content = "mF";
                }
                else if (meterData.LowercaseN && meterData.CapitalF)
                {
                    lblCapitalF.Content = "nF";
                }
                else if (meterData.Lowercaseμ2 && meterData.CapitalF)
                {
                    lblCapitalF.Content = "μF";
                }
                else if (meterData.CapitalF)
                {
                    lblCapitalF.Content = "F";
                }

                Unit1 = lblCapitalF.Content.ToString();
                lblCapitalF.Visibility = Visibility.Visible;
            }
            else
            {
                lblCapitalF.Visibility = Visibility.Collapsed;
            }

            if (meterData.Celsius2 || meterData.Fahrenheit2 || meterData.Percentage2)
            {
                // Celsius2 beats Fahrenheit2, which beats Percentage2. The Unit2 set here replaces
                // any Hz2 unit.
                if (meterData.Celsius2)
                {
                    lblCelsius2.Content = "°C";
                }
                else if (meterData.Fahrenheit2)
                {
                    lblCelsius2.Content = "°F";
                }
                else if (meterData.Percentage2)
                {
                    lblCelsius2.Content = "%";
                }
                lblCelsius2.Visibility = Visibility.Visible;
                Unit2 = lblCelsius2.Content.ToString();
            }
            else
            {
                lblCelsius2.Visibility = Visibility.Collapsed;
            }


            // Runs last so that, in MODE_RBD, the sub-mode name replaces any main value set above.
            if (meterData.main == Main.MODE_RBD)
            {
                main = meterData.sub.ToString();
            }
        }
    }
}

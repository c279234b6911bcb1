/*
 * Equalizer band control that exposes its slider through Value and a frequency index through
 * FrequencyName. It is its own DataContext, so bindings in its XAML read these properties.
 * FrequencyName raises PropertyChanged when set, and every slider change is forwarded as the
 * argument-less ValueSliderChanged event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MovieStudio.Controls
{
    public partial class EqualizeControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {

        //
        //  is the frequency of the equ control (specified in the caption)
        //
        private enum Frequency { freq_NO = -1, freq_32 = 0, freq_64 = 1, freq_125 = 2, freq_250 = 3, freq_500 = 4, freq_1K = 5, freq_2K = 6, freq_4K = 7, freq_8K = 8, freq_16K = 9}
        /// <summary>
        /// Indices 0 to 9 map to the bands named 32 through 16K, and -1 means no band. The enum is
        /// private, so callers only see the int; the cast does no range check, so an index such as
        /// 12 is stored as is.
        /// </summary>
        private Frequency m_freq = Frequency.freq_NO;

        public delegate void EqualizeSliderChanged();
        public event EqualizeSliderChanged ValueSliderChanged;

        //
        //  constructor
        //
        public EqualizeControl(int frequencyIndex )
        {
            InitializeComponent();
            this.DataContext = this;
            this.DBSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(DBSlider_ValueChanged);
            this.FrequencyName = frequencyIndex;
        }

       
        //
        //  private method
        //
        private void DBSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.ValueSliderChanged?.Invoke();
        }
      
        //
        //  public properties
        //
        public double Value
        {
            get
            {
                return this.DBSlider.Value;
            }

            set
            {
                // Setting Value moves the slider, which also raises ValueSliderChanged when the
                // value actually changes.
                this.DBSlider.Value = value;
            }
        }

        public int FrequencyName
        {
            get
            {
                return (int)this.m_freq;
            }

            set
            {
                this.m_freq = (Frequency)value;
                this.OnPropertyChanged("FrequencyName");
            }
        }

        //
        //  NotifyPropertyChanged
        //
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        //
        //  protected method
        //
        protected void OnPropertyChanged(string name)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}

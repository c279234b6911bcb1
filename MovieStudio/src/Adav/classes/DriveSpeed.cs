/*
 * Holds a drive speed and renders it for display. The text is either a fixed caption given to the
 * constructor or the number formatted with a suffix chosen by its unit. The constructor used
 * decides which of the two ToString returns, because a non-null caption always wins over the unit.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Peru;

namespace MovieStudio.Adav.classes
{
    [DesignerCategory("Code")]
    public class DriveSpeed : INotifyPropertyChanged
    {
        public static readonly Boolean IsInDesignMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public double Speed { get; set; }

        private Adav2.Interop.Types.DriveSpeedUnits driveSpeedUnit = Adav2.Interop.Types.DriveSpeedUnits.Times;
        private string formatedText;

        public DriveSpeed(double speed, Adav2.Interop.Types.DriveSpeedUnits driveSpeedUnit)
        {
            this.Speed = speed;
            this.driveSpeedUnit = driveSpeedUnit;
        }

        /// <summary>
        /// The unit keeps its field default of Times here, but ToString never reaches it while the
        /// text is non-null.
        /// </summary>
        public DriveSpeed(double speed, string text)
        {
            this.Speed = speed;
            this.formatedText = text;
        }

        public Adav2.Interop.Types.DriveSpeedUnits DriveSpeedUnits
        {
            get
            {
                return this.driveSpeedUnit;
            }
            set
            {
                this.driveSpeedUnit = value;
            }
        }

        public override string ToString()
        {
            if (this.formatedText != null) {
                return this.formatedText;
            }
            if (this.driveSpeedUnit == Adav2.Interop.Types.DriveSpeedUnits.Times) {
                // Format 0.# keeps at most one decimal and drops a trailing zero, so 4.0 gives
                // "4x" and 2.46 gives "2.5x".
                return String.Format("{0:0.#}x", this.Speed);
            }
            if (this.driveSpeedUnit == Adav2.Interop.Types.DriveSpeedUnits.kBps) {
                return String.Format("{0:0.#}kB/s", this.Speed);
            }
            // Any other unit falls back to the enum member's name, and the Speed value is not
            // shown.
            return this.driveSpeedUnit.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void firePropertyChanged(String info)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
        }
    }
}

/*
 * WPF binding converters for dialogs and views. One scales a double by a factor taken from the
 * converter parameter. Three test a MessageBoxResult or MessageBoxButton value against their
 * TargetButton property and yield a bool or a Visibility. One turns a seconds double into
 * localized approximate text, and one picks an icon for a VideoDataViewStyle.ViewStyle.
 * DoubleHalfConverter reuses the division logic with a default factor of 2 instead of 1. Only
 * DoubleDivisionConverter implements ConvertBack; the others throw NotImplementedException, so
 * they fit one-way bindings only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Linq;

namespace MovieStudio.Classes.Valueconverter
{
    /// <summary>
    /// Convert divides and ConvertBack multiplies by the same factor, so the two undo each other:
    /// with parameter "4", 10.0 becomes 2.5 and 2.5 goes back to 10.0.
    /// </summary>
    public class DoubleDivisionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Only an exact double passes this check, so a boxed int or a string yields 0 instead
            // of a converted number.
            if (value == null || value.GetType() != typeof(double))
            {
                return 0;
            }

            double dParam = getParameterAsDouble(parameter);
            return (double)value / dParam;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (value == null || value.GetType() != typeof(double))
            {
                return 0;
            }

            double dParam = getParameterAsDouble(parameter);
            return (double)value * dParam;
        }

        /// <summary>
        /// Resolves the factor from the binding parameter, trying the invariant culture first and
        /// then the current culture. It falls back to m_fDefaultFactor when the parameter is null,
        /// unparsable or effectively zero.
        /// </summary>
        private double getParameterAsDouble(object parameter)
        {
            double dRet = m_fDefaultFactor;

            if (parameter != null)
            {
                bool bSuccessful = false;

                try
                {
                    // first, try to parse invariant
                    if (double.TryParse(parameter.ToString(),
                      System.Globalization.NumberStyles.Any, 
                      System.Globalization.CultureInfo.InvariantCulture, out dRet))
                    {
                        bSuccessful = true;
                    }
                    else if (double.TryParse(parameter.ToString(), 
                        System.Globalization.NumberStyles.Any, 
                        System.Globalization.CultureInfo.CurrentCulture, out dRet))
                    {
                        bSuccessful = true;
                    }
                    else
                    {
                        // A failed TryParse leaves dRet at 0, and the zero check below runs only
                        // on success, so without this reset a bad parameter would be returned as
                        // 0.
                        dRet = m_fDefaultFactor;
                    }

                }
                catch (Exception e)
                {
                    System.Console.WriteLine("-> Exception on DoubleDivisionConverter.getParameterAsDouble: " + e.ToString());
                    dRet = m_fDefaultFactor;
                }

                if (bSuccessful)
                {
                    // A factor near zero would make Convert divide by zero, so anything under
                    // 1e-13 in magnitude is replaced. With DoubleHalfConverter, a parameter of "0"
                    // therefore acts as 2.
                    if (Math.Abs(dRet) < 1e-13)
                    {
                        dRet = m_fDefaultFactor;
                    }
                }
            }

            return dRet;
        }

        /// <summary>
        /// This is the factor used when no usable parameter is given. It is protected so a subclass
        /// can change it in its constructor.
        /// </summary>
        protected double m_fDefaultFactor = 1.0;
    }

    /// <summary>
    /// Yields true only when the bound MessageBoxResult equals TargetButton and TargetButton is OK,
    /// Cancel, Yes or No; any other TargetButton, such as None, always gives false.
    /// </summary>
    public class MessageBoxResultToBooleanConverter : IValueConverter
    {
        public MessageBoxResult TargetButton { get; set; }

        public MessageBoxResultToBooleanConverter()
        {
            TargetButton = MessageBoxResult.OK;
        }

        public MessageBoxResultToBooleanConverter(MessageBoxResult targetButton)
        {
            TargetButton = targetButton;
        }

        public object Convert(object value, Type targetType, 
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, and values of any other type, give false and throw no exception.
            if (value == null)
                return false;

            Type valtype = value.GetType();
            if (valtype != typeof(MessageBoxResult))
                return false;

            MessageBoxResult targetvalue = (MessageBoxResult)value;
            if (TargetButton == MessageBoxResult.OK &&
              targetvalue == MessageBoxResult.OK)
                return true;

            if (TargetButton == MessageBoxResult.Cancel &&
              targetvalue == MessageBoxResult.Cancel)
                return true;

            if (TargetButton == MessageBoxResult.Yes &&
              targetvalue == MessageBoxResult.Yes)
                return true;

            if (TargetButton == MessageBoxResult.No &&
              targetvalue == MessageBoxResult.No)
                return true;

            return false;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Answers whether a MessageBoxButton set contains TargetButton: OK is in OK and OKCancel,
    /// Cancel is in OKCancel and YesNoCancel, and Yes and No are in YesNo and YesNoCancel. For
    /// example, TargetButton Cancel with YesNo gives false.
    /// </summary>
    public class MessageBoxButtonsToBooleanConverter : IValueConverter
    {
        public MessageBoxResult TargetButton { get; set; }

        public MessageBoxButtonsToBooleanConverter()
        {
            TargetButton = MessageBoxResult.OK;
        }

        public MessageBoxButtonsToBooleanConverter(MessageBoxResult targetButton)
        {
            TargetButton = targetButton;
        }

        public object Convert(object value, Type targetType,
          object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return false;

            Type valtype = value.GetType();
            if (valtype != typeof(MessageBoxButton))
                return false;

            MessageBoxButton targetvalue = (MessageBoxButton)value;
            // A failed check falls through to the next one. TargetButton can match at most one of
            // them, so this acts like an else-if chain.
            if (TargetButton == MessageBoxResult.OK)
            {
                if (targetvalue == MessageBoxButton.OK ||
                  targetvalue == MessageBoxButton.OKCancel)
                    return true;
            }
            if (TargetButton == MessageBoxResult.Cancel)
            {
                if (targetvalue == MessageBoxButton.YesNoCancel ||
                  targetvalue == MessageBoxButton.OKCancel)
                    return true;
            }
            if (TargetButton == MessageBoxResult.Yes)
            {
                if (targetvalue == MessageBoxButton.YesNoCancel ||
                  targetvalue == MessageBoxButton.YesNo)
                    return true;
            }
            if (TargetButton == MessageBoxResult.No)
            {
                if (targetvalue == MessageBoxButton.YesNoCancel ||
                  targetvalue == MessageBoxButton.YesNo)
                    return true;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
	
	/// <summary>
	/// Uses the same membership rules as MessageBoxButtonsToBooleanConverter but yields Visible or
	/// Collapsed, so a button can be hidden when the bound button set lacks it. Null or
	/// non-MessageBoxButton values collapse.
	/// </summary>
	public class MessageBoxButtonsToVisibilityConverter : IValueConverter
    {
        public MessageBoxResult TargetButton { get; set; }

        public MessageBoxButtonsToVisibilityConverter()
        {
            TargetButton = MessageBoxResult.OK;
        }

        public MessageBoxButtonsToVisibilityConverter(MessageBoxResult targetButton)
        {
            TargetButton = targetButton;
        }

        public object Convert(object value, Type targetType,
          object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Visibility.Collapsed;

            Type valtype = value.GetType();
            if (valtype != typeof(MessageBoxButton))
                return Visibility.Collapsed;

            MessageBoxButton targetvalue = (MessageBoxButton)value;
            if (TargetButton == MessageBoxResult.OK)
            {
                if (targetvalue == MessageBoxButton.OK ||
                  targetvalue == MessageBoxButton.OKCancel)
                    return Visibility.Visible; 
            }
            else if (TargetButton == MessageBoxResult.Cancel)
            {
                if (targetvalue == MessageBoxButton.YesNoCancel ||
                  targetvalue == MessageBoxButton.OKCancel)
                    return Visibility.Visible;
            }
            else if (TargetButton == MessageBoxResult.Yes)
            {
                if (targetvalue == MessageBoxButton.YesNoCancel ||
                  targetvalue == MessageBoxButton.YesNo)
                    return Visibility.Visible;
            }
            else if (TargetButton == MessageBoxResult.No)
            {
                if (targetvalue == MessageBoxButton.YesNoCancel ||
                  targetvalue == MessageBoxButton.YesNo)
                    return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }



    /// <summary>
    /// Halves a bound double when no parameter or an unusable one is given, so 300.0 becomes 150.0;
    /// a valid parameter still overrides the factor.
    /// </summary>
    public class DoubleHalfConverter : DoubleDivisionConverter
    {
        public DoubleHalfConverter() : base()
        {
            m_fDefaultFactor = 2.0;
        }
    }

    /// <summary>
    /// Turns a seconds count into coarse text. Each string comes from Ash_Lang2.Interop.Lang._ by
    /// key together with English text, and the %MINUTES% and %HOURS% placeholders are replaced
    /// afterwards.
    /// </summary>
    class SecondsToDisplayTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Ash_Lang2.Interop.Lang._("MovieStudio.classes.Valueconveter.SecondsToDisplayTimeConverter.estimating", "estimating...");
                        
            Type valtype = value.GetType();
            if (valtype != typeof(double)) 
                return Ash_Lang2.Interop.Lang._("MovieStudio.classes.Valueconveter.SecondsToDisplayTimeConverter.estimating", "estimating...");

            double fSeconds = (double)value;
            // Values under 0.01, including zero and negatives, count as not yet known. Below that:
            // under 60 s gives "less than a minute", under 180 s "a few minutes", and under 3600 s
            // whole minutes. For example, 150 gives "a few minutes" and 600 gives "10 minutes".
            if (fSeconds < 0.01)
                return Ash_Lang2.Interop.Lang._("MovieStudio.classes.Valueconveter.SecondsToDisplayTimeConverter.estimating", "estimating...");
            else if (fSeconds < 60.0)
                return Ash_Lang2.Interop.Lang._("MovieStudio.classes.Valueconveter.SecondsToDisplayTimeConverter.lessThanAMinute", "less than a minute");
            else if (fSeconds < 180.0)
                return Ash_Lang2.Interop.Lang._("MovieStudio.classes.Valueconveter.SecondsToDisplayTimeConverter.fewMinute", "a few minutes");
            else if (fSeconds < 3600.0)    // 1 hour
            {
                // The minute count is truncated, so 3599 s gives 59 minutes.
                int iMinutes = (int)(fSeconds / 60);
                return Ash_Lang2.Interop.Lang._("MovieStudio.classes.Valueconveter.SecondsToDisplayTimeConverter.minutes", "%MINUTES% minutes")
                    .Replace("%MINUTES%", iMinutes.ToString());
            }
            else
            {
                // Hours and leftover minutes are both truncated: 3720 s gives 1 hour and 2
                // minutes. 3660 s leaves exactly one minute, which picks the singular template.
                int iHours = (int)(fSeconds / 60 / 60);
                int iMinutes = (int)((fSeconds - iHours * 60 * 60) / 60);

                string sString = string.Empty;
                if (iMinutes == 1)
                    sString = Ash_Lang2.Interop.Lang._("MovieStudio.classes.Valueconveter.SecondsToDisplayTimeConverter.hoursminute", "%HOURS% hours and a minute");
                else
                    sString = Ash_Lang2.Interop.Lang._("MovieStudio.classes.Valueconveter.SecondsToDisplayTimeConverter.hoursminutes", "%HOURS% hours and %MINUTES% minutes");

                return sString.Replace("%HOURS%", iHours.ToString())
                    .Replace("%MINUTES%", iMinutes.ToString());
            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Picks the icon for a view style from application resources. Null or a non-ViewStyle value
    /// shows the detailed-view icon, while a ViewStyle value outside the four cases yields null.
    /// </summary>
    public class ViewStyleToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return utils.getImageSourceFromResourceFile("/Resources/icon_viewstyle_detailed_view.png", false);
            }

            Type valtype = value.GetType();
            if (valtype != typeof(VideoDataViewStyle.ViewStyle))
            {
                return utils.getImageSourceFromResourceFile("/Resources/icon_viewstyle_detailed_view.png", false);
            }

            VideoDataViewStyle.ViewStyle style = (VideoDataViewStyle.ViewStyle)value;
            switch (style)
            {
                case VideoDataViewStyle.ViewStyle.vs_detailed:
                    return utils.getImageSourceFromResourceFile("/Resources/icon_viewstyle_detailed_view.png", false);

                case VideoDataViewStyle.ViewStyle.vs_largeitem:
                    return utils.getImageSourceFromResourceFile("/Resources/icon_viewstyle_large_items.png", false);

                case VideoDataViewStyle.ViewStyle.vs_list:
                    return utils.getImageSourceFromResourceFile("/Resources/icon_viewstyle_list_view.png", false);

                case VideoDataViewStyle.ViewStyle.vs_smallitem:
                    return utils.getImageSourceFromResourceFile("/Resources/icon_viewstyle_small_items.png", false);

                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}

/*
 * Contract for a wizard's navigation bar: click events for next, previous, abort and help, the
 * help topic, its visibility, each button's enabled state and the next and previous captions.
 */
using System.Windows;

namespace Common
{
  public interface INavigationControl
  {
    event RoutedEventHandler NextClick;

    event RoutedEventHandler PrevClick;

    event RoutedEventHandler AbortClick;

    event Common.Wizard.Delegates.HelpClickHandler HelpClick;

    string HelpTopic { get;set;}

    Visibility Visibility { get;set;}

    bool NextButtonEnabled { get; set; }

    bool PreviousButtonEnabled { get; set; }

    bool HelpButtonEnabled { get; set; }

    bool AbortButtonEnabled { get; set; }

    string PreviousButtonText { get; set; }

    string NextButtonText { get; set; }

  }
}

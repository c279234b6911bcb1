/*
 * Contract for a wizard shell: it exposes the current page, steps forward and back, shows or hides
 * the navigation control and title with optional animation, and raises help, abort and finish
 * events.
 */
using System.Windows.Controls;
using System.Windows;

namespace Common.Wizard.Interfaces
{
  public interface IWizard
  {
    event Delegates.HelpClickHandler HelpClick;
    event Delegates.AbortClickHandler AbortClick;
    IWizardPage CurrentPage
    {
        get;
        set;
    }

    void NextPage();

    void PreviousPage();

    void HideNavigationControl(bool animate);
    void ShowNavigationControl(bool animate);
    void HideTitle(bool animate);
    void ShowTitle(bool animate);

    System.Windows.Controls.ContentControl Title { get; set; }
    INavigationControl NavigationControl { get ;set; }
    event RoutedEventHandler FinishClick;
  }
}

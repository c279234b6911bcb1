/*
 * Contract for a wizard page: Next and Prev link neighbouring pages, and the hooks let a page
 * refuse leaving and react to transitions.
 */
namespace Common
{
  public interface IWizardPage
  {
    #region navigation members

    IWizardPage Next
    {
      set;
      get;
    }

    IWizardPage Prev
    {
      set;
      get;
    }

    bool CanLeavePage(bool nextPage);

    void OnEnter(bool nextPage);

    void OnEntered(bool nextPage);

    void OnLeave(bool nextPage);

    string HelpTopic { get; }

    #endregion
  }
}

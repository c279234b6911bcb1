/*
 * Declares the handler signatures for wizard help and abort events.
 */
namespace Common.Wizard
{
    public class Delegates
    {
        public delegate void HelpClickHandler(object sender, string sHelpTopic);
        public delegate void AbortClickHandler(object sender, IWizardPage currentPage);
    }
}

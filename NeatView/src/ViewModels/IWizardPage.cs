namespace NeatView.ViewModels
{
    /// <summary>
    /// A page of a wizard.
    /// </summary>
    public interface IWizardPage
    {
    }
}

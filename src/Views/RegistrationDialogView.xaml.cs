namespace Maps.UI.Views
{
    /// <summary>
    /// The user registration dialog
    /// </summary>
    public partial class RegistrationDialogView
    {
        public RegistrationDialogView()
        {
            // The form and its validation are declared in the XAML.
            InitializeComponent();
        }
    }
}

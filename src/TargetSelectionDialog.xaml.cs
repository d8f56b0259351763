/*
 * Dialog that lists license targets as radio buttons and hides the web-site and HTML choices
 * unless matching licenses exist. When OK is clicked, it stores the checked button's Tag as the
 * selected target.
 */
using System.Linq;
using System.Windows;

namespace DalvoZa.Tools.Licensing.LicenseManager
{
	public partial class TargetSelectionDialog : Window
	{
		public TargetSelectionDialog()
		{
			InitializeComponent();
		}

		public string SelectedTarget { get; private set; }

		public void InitializeAvailableTargets(bool hasAspNetLicenses, bool hasHtmlLicenses)
		{
			VisualStudioWebSiteRadioButton.Visibility = hasAspNetLicenses ? Visibility.Visible : Visibility.Collapsed;
			HtmlRadioButton.Visibility = hasHtmlLicenses ? Visibility.Visible : Visibility.Collapsed;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			var radioButtons = new[] { VisualStudioRadioButton, VisualStudioWebSiteRadioButton, HtmlRadioButton };
			// First throws if no button is checked, and a Tag that is not a string leaves
			// SelectedTarget null.
			SelectedTarget = radioButtons.First(radioButton => radioButton.IsChecked == true).Tag as string;
			DialogResult = true;
		}
	}
}

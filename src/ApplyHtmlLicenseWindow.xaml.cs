/*
 * Window that exposes its licensing-code text box as a string property, so callers can read or
 * prefill the code.
 */
using System.Windows;

namespace DalvoZa.Tools.Licensing.LicenseManager
{
	public partial class ApplyHtmlLicenseWindow : Window
	{
		public ApplyHtmlLicenseWindow()
		{
			InitializeComponent();
		}

		public string LicensingCode
		{
			get { return LicensingCodeTextBox.Text; }
			set { LicensingCodeTextBox.Text = value; }
		}
	}
}

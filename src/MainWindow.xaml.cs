/*
 * Drives a license manager window. One path lets the user pick a license XML file, validates it
 * for a set of types, and copies it as one .lic file per type into the parent of the current
 * directory. A second path applies those stored licenses to a C# or VB project, to a Web site
 * folder, or to generated HTML licensing script. Each hyperlink's Tag holds a string array: the
 * first entry is a usage name and the others carry comma-separated type, assembly and attribute
 * data. Apply reads the .lic files that install wrote, and install can chain straight into apply.
 * The remaining private methods build the HTML license string from the license XML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Linq;

namespace DalvoZa.Tools.Licensing.LicenseManager
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Unix epoch with unspecified kind, the base from which GetEndDateValue counts
		/// milliseconds.
		/// </summary>
		static readonly DateTime originDateTime = new DateTime(1970, 1, 1);

		public MainWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Opens the address stored as a string in the clicked hyperlink's Tag with the system's
		/// default handler; a sender that is not a Hyperlink, or a Tag that is not a string, does
		/// nothing.
		/// </summary>
		private void PurchaseHyperlink_Click(object sender, RoutedEventArgs e)
		{
			Hyperlink hyperlink = sender as Hyperlink;
			if (hyperlink == null)
				return;
			string uri = hyperlink.Tag as string;
			if (uri == null)
				return;
			Process.Start(uri);
		}

		/// <summary>
		/// Lets the user pick a license file and validates it against the types listed in the
		/// hyperlink's Tag. It then stores a copy for each covered type and reports the outcome;
		/// for component products it can continue straight into apply.
		/// </summary>
		private void InstallationHyperlink_Click(object sender, RoutedEventArgs e)
		{
			Hyperlink hyperlink = sender as Hyperlink;
			if (hyperlink == null)
				return;
			var localNames = hyperlink.Tag as string[];
			if (localNames == null || localNames.Length < 1)
				return;
			// The first Tag entry only names the usage and feeds the file dialog filter; every
			// later entry describes one licensed type.
			var usageName = localNames[0];
			var typeNamesAssemblyAttributes = new List<KeyValuePair<string, string>>();
			// Each entry splits at its first two commas: "N.Grid,N.Asm,a=1,b=2" gives type
			// "N.Grid" and attribute data "a=1,b=2", and the assembly name between them is dropped
			// here. An entry without commas yields the whole string as type name and empty
			// attribute data.
			for (var index  = 1; index < localNames.Length; index++)
			{
				var localName = localNames[index];
				var commaIndex = localName.IndexOf(',');
				var typeName = commaIndex >= 0 ? localName.Substring(0, commaIndex) : localName;
				var assemblyAttributes = commaIndex >= 0 ? localName.Substring(commaIndex + 1) : string.Empty;
				commaIndex = assemblyAttributes.IndexOf(',');
				var attributesData = commaIndex >= 0 ? assemblyAttributes.Substring(commaIndex + 1) : string.Empty;
				typeNamesAssemblyAttributes.Add(new KeyValuePair<string, string>(typeName, attributesData));
			}
			// The first filter entry matches only files for this usage name; the second accepts
			// any usage's license file by wildcard.
			var dialog = new Microsoft.Win32.OpenFileDialog 
			{ 
				Title = "License File Selection",
				Filter = string.Format("DalvoZa {0} Usage License Files|DalvoZa {0} License.xml|All DalvoZa Product Usage License Files|DalvoZa * License.xml", usageName) ,
				RestoreDirectory = true
			};
			if (dialog.ShowDialog() != true)
				return;
			string licenseContent;
			// Reads the whole selected file as text; the same string is later written unchanged
			// into each .lic file.
			using (var reader = new StreamReader(dialog.OpenFile()))
				licenseContent = reader.ReadToEnd();

			KeyValuePair<string, string>[] invalidAssemblyAttributes;
			DateTime? allowedMaxBuildDateTime;
			// Validates against all requested type and attribute pairs at once. On success,
			// invalidAssemblyAttributes lists the pairs the license does not cover, and
			// allowedMaxBuildDateTime, when set, limits which builds may be used.
			var hasValidLicense = ComponentModel.Licensing.LicenseValidator.ValidateLicense(licenseContent, typeNamesAssemblyAttributes.ToArray(), false, out invalidAssemblyAttributes, out allowedMaxBuildDateTime);
			if (!hasValidLicense)
			{
				MessageBox.Show(this, "The selected file is not a valid DalvoZa license file. Please use the Purchase License page of the DalvoZa Web site to purchase a valid license file for this product.", "License Validation Status", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			// Pairs are value types compared by key and value, so Remove drops each entry equal to
			// an invalid pair; a null invalid list leaves every pair available.
			var availableAssemblyAttributes = new List<KeyValuePair<string, string>>(typeNamesAssemblyAttributes);
			if (invalidAssemblyAttributes != null)
			{
				foreach (var invalidAssemblyAttribute in invalidAssemblyAttributes)
					availableAssemblyAttributes.Remove(invalidAssemblyAttribute);
				// Partial coverage lets the user choose to continue; zero coverage stops the
				// install before any file is written.
				if (availableAssemblyAttributes.Count > 0)
				{
					if (MessageBox.Show(this, "The selected file is valid, but it does not include appropriate information regarding all of the assemblies and types contained within this product. You may have tried to install the license file associated to a different product or product edition that contains only a subset of the assemblies and types of the licensing product, and/or new types may have been added by DalvoZa to the more recent versions or builds of the product. You may use the Request Support page of the DalvoZa Web site to get more information regarding the current situation, or the Purchase License page of the DalvoZa Web site if you would like to request an updated license file for this product (such as by ordering a product upgrade).\n\nThe current license file may be installed for this product on your computer, enabling you to use some of the contained assemblies and types, tough. Do you want to continue?", "License Validation Status", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
						return;
				}
				else
				{
					MessageBox.Show(this, "The selected file is valid, but it does not include appropriate information regarding any of the assemblies and types contained within this product. You may have tried to install the license file associated to a different product that contains none of the assemblies and types of the licensing product. Please use the Request Support page of the DalvoZa Web site to get more information regarding the current situation, or use the Purchase License page of the DalvoZa Web site to purchase a valid license file for this product.\n\nThe current license file cannot be installed for this product on your computer.", "License Validation Status", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}
			// The build-date limit is only reported; installation continues after the message.
			if (allowedMaxBuildDateTime != null)
			{
				MessageBox.Show(this, string.Format("The selected file is valid, but it is supported only by product builds released until {0:d}. A license renewal would be required to be able to use the most recent builds available on DalvoZa Web site.\n\nYou do not need to renew your license if you continue to use the initial product build or one released until the specified date.", allowedMaxBuildDateTime.Value), "License Validation Status", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			try
			{
				// Writes one copy of the license per covered type to "..\Type.lic", relative to
				// the process's current directory, overwriting any earlier copy;
				// ApplyHyperlink_Click later reads these same paths. A failure part way through
				// leaves the earlier files written and shows the exception message.
				foreach (var validTypeNameAssembly in availableAssemblyAttributes)
				{
					var validTypeName = validTypeNameAssembly.Key;
					using (var writer = new StreamWriter(string.Format("..\\{0}.lic", validTypeName)))
						writer.Write(licenseContent);
				}
				// The window's Tag marks a component product when it is an XmlAttribute with value
				// "Component"; only then is the user offered to apply the license right away.
				var tag = Tag as XmlAttribute;
				var isComponent = tag != null && tag.Value == "Component";
				if (isComponent)
				{
					if (MessageBox.Show(this, "The license file has been successfully installed on the computer.\n\nYou may apply the installed license to your application project files using the Apply link available within the Usage section of this tool.\n\nAlternatively, as the license file is persisted in the product installation folder, you may also postpone this operation for a future time (you may reopen this tool from the Start menu later).\n\nDo you want to apply the license to an application project now?", "License Installation Status", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
						ApplyHyperlink_Click(sender, e);
				}
				else
					MessageBox.Show(this, "The license file has been successfully installed on the computer.", "License Installation Status", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception exception)
			{
				MessageBox.Show(this, string.Format("The license file could not be installed on the computer: {0}", exception.Message), "License Installation Status", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Loads each stored type license and settles on a target: project, Web site or HTML
		/// script. It then checks the project kind, validates the matching licenses, edits the
		/// project and writes the license files. Every file and XML failure after the project is
		/// chosen ends in one error message.
		/// </summary>
		private void ApplyHyperlink_Click(object sender, RoutedEventArgs e)
		{
			Hyperlink hyperlink = sender as Hyperlink;
			if (hyperlink == null)
				return;
			var localNames = hyperlink.Tag as string[];
			if (localNames == null || localNames.Length < 1)
				return;
			// Same Tag parsing as the install handler, but here the assembly name is kept:
			// "N.Grid,N.Asm,a=1" becomes ("N.Grid", ("N.Asm", "a=1")).
			var typeNameAssemblyAttributes = new List<KeyValuePair<string, KeyValuePair<string, string>>>();
			for (var index = 1; index < localNames.Length; index++)
			{
				var localName = localNames[index];
				var commaIndex = localName.IndexOf(',');
				var typeName = commaIndex >= 0 ? localName.Substring(0, commaIndex) : localName;
				var assemblyAttributes = commaIndex >= 0 ? localName.Substring(commaIndex + 1) : string.Empty;
				commaIndex = assemblyAttributes.IndexOf(',');
				var assemblyName = commaIndex >= 0 ? assemblyAttributes.Substring(0, commaIndex) : assemblyAttributes;
				var attributesData = commaIndex >= 0 ? assemblyAttributes.Substring(commaIndex + 1) : string.Empty;
				typeNameAssemblyAttributes.Add(new KeyValuePair<string, KeyValuePair<string, string>>(typeName, new KeyValuePair<string, string>(assemblyName, attributesData)));
			}
			
			var licenses = new Dictionary<KeyValuePair<string, KeyValuePair<string, string>>, string>();
			var invalidTypeNamesAssemblyAttributes = new List<KeyValuePair<string, KeyValuePair<string, string>>>();
			// A missing or unreadable "..\Type.lic" puts the entry in the invalid list. A
			// duplicate Tag entry also lands there, because Dictionary.Add throws for the repeated
			// key and the catch absorbs it.
			foreach (var typeNameAssemblyAttribute in typeNameAssemblyAttributes)
			{
				var typeName = typeNameAssemblyAttribute.Key;
				try
				{
					using (var reader = new StreamReader(string.Format("..\\{0}.lic", typeName)))
						licenses.Add(typeNameAssemblyAttribute, reader.ReadToEnd());
				}
				catch
				{
					invalidTypeNamesAssemblyAttributes.Add(typeNameAssemblyAttribute);
				}
			}
			if (invalidTypeNamesAssemblyAttributes.Count > 0)
			{
				if (licenses.Count > 0)
				{
					// The partial-coverage warning is skipped when the sender's CommandParameter
					// reads "Install". A call chained from install with a hyperlink carrying that
					// parameter therefore does not ask again.
					if (hyperlink.CommandParameter.ToString() != "Install")
					{
						if (MessageBox.Show(this, "The installed license file does not include appropriate information regarding all of the assemblies and types contained within this product. You may have tried to install the license file associated to a different product or product edition that contains only a subset of the assemblies and types of the licensing product, and/or new types may have been added by DalvoZa to the more recent versions or builds of the product. You may use the Request Support page of the DalvoZa Web site to get more information regarding the current situation, or the Purchase License page of the DalvoZa Web site if you would like to request an updated license file for this product (such as by ordering a product upgrade).\n\nThe installed license file may be applied to an application project, enabling you to use some of the contained assemblies and types, tough. Do you want to continue?", "License Validation Status", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
							return;
					}
				}
				else
				{
					MessageBox.Show(this, "You have not installed the appropriate product license file, or the installed license file does not include appropriate information regarding any of the assemblies and types contained within this product. You may have tried to install the license file associated to a different product that contains none of the assemblies and types of the licensing product. Please use the Request Support page of the DalvoZa Web site to get more information regarding the current situation, or use the Purchase License page of the DalvoZa Web site to purchase a new valid license file for this product. The installed license file cannot be applied to a project file.", "License Validation Status", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}
			// Assembly names decide the license kind: a case-sensitive substring "HTML" or "ASP"
			// selects those flows.
			var htmlLicenses = licenses.Where(license => license.Key.Value.Key.Contains("HTML"));
			var hasHtmlLicenses = htmlLicenses.Any();
			// True only when at least one license exists and every one is HTML; then the target
			// dialog is bypassed and HTML is chosen directly.
			var hasAllHtmlLicenses = licenses.Any() && licenses.All(license => license.Key.Value.Key.Contains("HTML"));
			var aspNetLicenses = licenses.Where(license => license.Key.Value.Key.Contains("ASP"));
			var hasAspNetLicenses = aspNetLicenses.Any();
			const string licensingCodeTemplate = "DalvoZa.Licensing.setLicense(\"{0}\", \"{1}\");";
			var isWebSite = false;
			if (hasHtmlLicenses || hasAspNetLicenses)
			{
				var targetMode = "VisualStudio";
				if (!hasAllHtmlLicenses)
				{
					// The dialog is told which kinds exist so it can offer targets, and cancelling
					// it ends apply. Its SelectedTarget is compared below with
					// "VisualStudioWebSite" and "HTML"; any other value continues as an ordinary
					// project.
					var targetSelectionDialog = new TargetSelectionDialog { Owner = this };
					targetSelectionDialog.InitializeAvailableTargets(hasAspNetLicenses, hasHtmlLicenses);
					if (targetSelectionDialog.ShowDialog() != true)
						return;
					targetMode = targetSelectionDialog.SelectedTarget;
				}
				else
					targetMode = "HTML";
				if (targetMode == "VisualStudioWebSite")
					isWebSite = true;
				else if (targetMode == "HTML")
				{
					// Each HTML license becomes one setLicense line with the type name and the
					// string from GetHtmlLicense. The lines go to a non-modal window, and no
					// project is opened.
					var typeLicenses = htmlLicenses.Select(l => new { Type = l.Key.Key, Content = GetHtmlLicense(l.Value, l.Key.Key) });
					var htmlLicensingCode = string.Join("\n", typeLicenses.Select(l => string.Format(licensingCodeTemplate, l.Type, l.Content)).ToArray());
					var applyHtmlLicenseWindow = new ApplyHtmlLicenseWindow { Owner = this };
					applyHtmlLicenseWindow.LicensingCode = htmlLicensingCode;
					applyHtmlLicenseWindow.Show();
					return;
				}
			}
			// Web site mode picks Web.config, whose folder receives Licenses.licx; otherwise a
			// .csproj or .vbproj is loaded as XML.
			var fileDialog = new Microsoft.Win32.OpenFileDialog {
				Title = "Project File Selection",
				Filter = !isWebSite ? "C# Project Files|*.csproj|Visual Basic .NET Project Files|*.vbproj|All Files|*.*" : "Web Site Configuration Files|Web.config|All Files|*.*",
				RestoreDirectory = true
			};
			if (fileDialog.ShowDialog() != true)
				return;

			try
			{
				var filename = fileDialog.FileName;
				var folderPath = Path.GetDirectoryName(filename);
				string projectFilesNamespace = null;
				XElement projectElement = null;
				IEnumerable<XElement> projectProperties = null;
				XDocument projectConfigurationDocument = null;
                bool isSilverlight = false, isWinRT = false;
				if (!isWebSite)
				{
					// Whitespace is preserved so the saved project keeps its layout apart from the
					// added elements.
					using (var reader = new StreamReader(fileDialog.OpenFile()))
						projectConfigurationDocument = XDocument.Load(reader, LoadOptions.PreserveWhitespace);

					projectFilesNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";
					// Elements are looked up in the MSBuild 2003 namespace; a project without it
					// has no Project element, so First throws and the outer catch reports it.
					projectElement = projectConfigurationDocument.Descendants(XName.Get("Project", projectFilesNamespace)).First();
					projectProperties = projectElement.Descendants(XName.Get("PropertyGroup", projectFilesNamespace));

					// SingleOrDefault throws if the identifier appears more than once, which also
					// reaches the outer catch.
					var targetFrameworkIdentifierElement = projectProperties.Descendants(XName.Get("TargetFrameworkIdentifier", projectFilesNamespace)).SingleOrDefault();
					isSilverlight = targetFrameworkIdentifierElement != null && targetFrameworkIdentifierElement.Value == "Silverlight";

					if (!isSilverlight)
					{
						var outputTypeElement = projectProperties.Descendants(XName.Get("OutputType", projectFilesNamespace)).SingleOrDefault();
						// The && chain forms the condition of the ternary. An OutputType ending in
						// "exe" (Exe, WinExe, AppContainerExe) counts as an application; any other
						// or missing type falls back to whether ASP licenses exist.
						var isApplication = outputTypeElement != null && outputTypeElement.Value != null && outputTypeElement.Value.ToLowerInvariant().EndsWith("exe") ? true : hasAspNetLicenses;
                        // AppContainerExe marks a WinRT app; it also passes the "exe" test above.
                        isWinRT = outputTypeElement != null && outputTypeElement.Value != null && outputTypeElement.Value.ToLowerInvariant().EndsWith("appcontainerexe");

						if (!isApplication)
						{
							MessageBox.Show(this, "The project type you have selected is not an application (executable) project. The license should be applied only to the application projects within your solution, although you may access and use the licensed components within custom library projects in the same solution.", "Apply License to Project Status", MessageBoxButton.OK, MessageBoxImage.Error);
							return;
						}
					}
					else
					{
						// Silverlight projects count as applications only when
						// SilverlightApplication is "true", compared case-insensitively.
						var isSilverlightApplicationElement = projectProperties.Descendants(XName.Get("SilverlightApplication", projectFilesNamespace)).SingleOrDefault();
						var isApplication = isSilverlightApplicationElement != null && isSilverlightApplicationElement.Value != null && isSilverlightApplicationElement.Value.ToLowerInvariant() == "true";

						if (!isApplication)
						{
							MessageBox.Show(this, "The project type you have selected is not an application (executable) project. The license should be applied only to the application projects within your solution, although you may access and use the licensed components within custom library projects in the same solution.", "Apply License to Project Status", MessageBoxButton.OK, MessageBoxImage.Error);
							return;
						}
					}
				}

				// Keeps non-HTML licenses whose assembly names contain "Silverlight" or "WinRT"
				// exactly when the project is of that kind. For a plain desktop project, "N.Grid"
				// matches but "N.Silverlight.Grid" does not. The query is lazy and re-runs at each
				// use below; the result stays the same because licenses is not changed after this
				// point.
				var matchingLicenses = licenses.Keys.Where(tna => !tna.Value.Key.Contains("HTML") && tna.Value.Key.Contains("Silverlight") == isSilverlight && tna.Value.Key.Contains("WinRT") == isWinRT);
				if (!matchingLicenses.Any())
				{
					MessageBox.Show(this, "The project type you have selected cannot reference any assemblies and types contained within this product. You may have tried to install the license file associated to a different product that contains none of the assemblies and types of the licensing product. Please use the Request Support page of the DalvoZa Web site to get more information regarding the current situation, or use the Purchase License page of the DalvoZa Web site to purchase a new valid license file for this product. The installed license file cannot be applied to this project file type.", "License Validation Status", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				var hasValidLicense = true;
				// Each license is checked alone for its own type and attribute data; once one
				// fails, && short-circuits and the rest are not validated.
				foreach (var typeNameAssembly in matchingLicenses)
				{
					var licenseContent = licenses[typeNameAssembly];
					hasValidLicense = hasValidLicense && ComponentModel.Licensing.LicenseValidator.ValidateLicense(licenseContent, new[] { new KeyValuePair<string, string>(typeNameAssembly.Key, typeNameAssembly.Value.Value) });
				}
				if (!hasValidLicense)
				{
					MessageBox.Show(this, "The installed license file is not a valid DalvoZa license file. Please use the Purchase License page of the DalvoZa Web site to purchase a valid license file for this product.", "License Validation Status", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			
				string compileTimeLicenseLocation = null;
				// Desktop, ASP.NET and Web site targets use a .licx file; Silverlight and WinRT
				// get per-type license files added as project items in the else branch.
				if (!isSilverlight && !isWinRT)
				{
					if (!isWebSite)
					{
						foreach (var typeNameAssembly in matchingLicenses)
						{
							// A reference matches when Include equals the assembly name or begins
							// with "name," (a strong-name form), compared in lower case.
							var elements = from element in projectElement.Descendants(XName.Get("ItemGroup", projectFilesNamespace)).Descendants(XName.Get("Reference", projectFilesNamespace))
										   where element.Attribute("Include") != null && element.Attribute("Include").Value != null && (element.Attribute("Include").Value.ToLowerInvariant() == typeNameAssembly.Value.Key.ToLowerInvariant() || element.Attribute("Include").Value.ToLowerInvariant().StartsWith(String.Format("{0},", typeNameAssembly.Value.Key.ToLowerInvariant())))
										   select element;
							var referenceElement = elements.FirstOrDefault();
							if (referenceElement == null)
							{
								// A missing reference is added with SpecificVersion False and a
								// HintPath to the DLL in the parent of the current directory, the
								// same folder that holds the .lic files.
								referenceElement = new XElement(XName.Get("Reference", projectFilesNamespace), new object[] { 
									new XAttribute("Include", typeNameAssembly.Value.Key),
									new XElement(XName.Get("SpecificVersion", projectFilesNamespace), "False"),
									new XElement(XName.Get("HintPath", projectFilesNamespace), Path.Combine(Path.GetDirectoryName(Environment.CurrentDirectory), String.Format("{0}.dll", typeNameAssembly.Value.Key)))
								});
								// The new reference goes into the first ItemGroup. If there is
								// none, a new group follows the last PropertyGroup, or becomes the
								// first child when no PropertyGroup exists.
								var itemGroupElement = projectElement.Descendants(XName.Get("ItemGroup", projectFilesNamespace)).FirstOrDefault();
								if (itemGroupElement == null)
								{
									itemGroupElement = new XElement(XName.Get("ItemGroup", projectFilesNamespace));
									var lastPropertyElement = projectProperties.LastOrDefault();
									if (lastPropertyElement != null)
										lastPropertyElement.AddAfterSelf(itemGroupElement);
									else
										projectElement.AddFirst(itemGroupElement);
								}
								itemGroupElement.Add(referenceElement);
							}
						}

						// An existing EmbeddedResource ending in ".licx" is reused, and more than
						// one makes SingleOrDefault throw. If none exists,
						// Properties\Licenses.licx is added with an AppDesigner item in a new
						// ItemGroup at the end.
						var licenseFileEntryElement = projectElement.Descendants(XName.Get("ItemGroup", projectFilesNamespace)).Descendants(XName.Get("EmbeddedResource", projectFilesNamespace)).Where(element => element.Attribute("Include") != null && element.Attribute("Include").Value != null && element.Attribute("Include").Value.EndsWith(".licx")).SingleOrDefault();
						if (licenseFileEntryElement == null)
						{
							licenseFileEntryElement = new XElement(XName.Get("EmbeddedResource", projectFilesNamespace), new XAttribute("Include", "Properties\\Licenses.licx"));
							var itemGroupElement = new XElement(XName.Get("ItemGroup", projectFilesNamespace), new object[] { licenseFileEntryElement, new XElement(XName.Get("AppDesigner", projectFilesNamespace), new XAttribute("Include", "Properties\\")) });
							projectElement.Add(itemGroupElement);
						}
						// The Include path is resolved against the project folder, and its
						// directory is created so the append below can create the file.
						compileTimeLicenseLocation = Path.Combine(folderPath, licenseFileEntryElement.Attribute("Include").Value);
						var licensesPath = Path.GetDirectoryName(compileTimeLicenseLocation);
						if (!Directory.Exists(licensesPath))
							Directory.CreateDirectory(licensesPath);
					}
					else
						compileTimeLicenseLocation = Path.Combine(folderPath, "Licenses.licx");

					// Existing lines are loaded to avoid duplicate entries before the file is
					// reopened in append mode.
					var licenseFileEntries = new List<string>();
					if (File.Exists(compileTimeLicenseLocation))
					{
						using (var reader = new StreamReader(compileTimeLicenseLocation))
						{
							while (!reader.EndOfStream)
								licenseFileEntries.Add(reader.ReadLine());
						}
					}
					using (var writer = new StreamWriter(compileTimeLicenseLocation, true))
					{
						foreach (var typeNameAssembly in matchingLicenses)
						{
							// An entry "Type, Assembly" is skipped when the file already has it,
							// with or without the space after the comma. Each new entry is
							// preceded by a line break so it never joins a last line that lacks
							// one.
							if (!licenseFileEntries.Contains(string.Format("{0}, {1}", typeNameAssembly.Key, typeNameAssembly.Value.Key)))
							{
								if (!licenseFileEntries.Contains(string.Format("{0},{1}", typeNameAssembly.Key, typeNameAssembly.Value.Key)))
								{
									writer.WriteLine();
									writer.Write("{0}, {1}", typeNameAssembly.Key, typeNameAssembly.Value.Key);
								}
							}
						}
					}

					// Also copies licenses next to matching DLLs in the lib folders of matching
					// packages in a "packages" folder beside the project's folder. Any failure,
					// including a missing packages folder, is silently ignored at each level.
					try
					{
						var packagesPath = Path.Combine(folderPath, "..", "packages");
						var packages = Directory.GetDirectories(packagesPath, "DalvoZa.*");
						var packagesLibraryDirectories = packages.Select(p => Path.Combine(p, "lib")).ToArray();
						foreach (var packageLibraryDirectory in packagesLibraryDirectories)
						{
							try
							{
								var directories = Directory.GetDirectories(packageLibraryDirectory);
								foreach (var directory in directories)
								{
									// Every subfolder of a package's lib folder is checked for the
									// assembly's DLL, and a Type.lic is written beside each one
									// found.
									foreach (var typeNameAssembly in matchingLicenses.Where(tna => !tna.Value.Key.Contains("HTML")))
									{
										var assemblyPath = Path.Combine(directory, string.Format("{0}.dll", typeNameAssembly.Value.Key));
										if (File.Exists(assemblyPath))
										{
											var content = licenses[typeNameAssembly];
											try
											{
												// The license text is parsed with external
												// resolution turned off. If it has License/Details
												// and Security/Signature, the content is replaced by
												// the document re-serialized through XmlTextWriter;
												// any parse or lookup failure keeps the original
												// text.
												var document = new XmlDocument();
												document.XmlResolver = null;
												document.LoadXml(content);
												var documentElement = document.SelectSingleNode(string.Format("/{0}", "License"));
												var detailsElement = documentElement.SelectSingleNode(string.Format("{0}", "Details"));
												var details = detailsElement.InnerXml;
												var securityElement = documentElement.SelectSingleNode(string.Format("{0}", "Security"));
												var signatureElement = securityElement.SelectSingleNode(string.Format("{0}", "Signature"));
												if (signatureElement != null)
												{
													using (var writer = new StringWriter())
													{
														var xmlWriter = new XmlTextWriter(writer);
														document.WriteTo(xmlWriter);
														content = writer.ToString();
													}
												}
											}
											catch
											{
											}
											var path = Path.Combine(directory, string.Format("{0}.lic", typeNameAssembly.Key));
											var contentIsIdentical = false;
											// The file is rewritten only when its text differs, so
											// unchanged licenses leave existing files untouched.
											if (File.Exists(path))
											{
												using (var reader = new StreamReader(path))
												{
													if (reader.ReadToEnd() == content)
														contentIsIdentical = true;
												}
											}
											if (!contentIsIdentical)
											{
												using (var writer = new StreamWriter(path))
													writer.Write(content);
											}
										}
									}
								}
							}
							catch
							{
							}
						}
					}
					catch
					{
					}

					// ASP.NET licenses are also written as Type.lic into the project's bin folder,
					// which is created if needed; compileTimeLicenseLocation is reused to hold
					// that folder.
					if (hasAspNetLicenses)
                    {
						compileTimeLicenseLocation = Path.Combine(folderPath, "bin");
						if (!Directory.Exists(compileTimeLicenseLocation))
							Directory.CreateDirectory(compileTimeLicenseLocation);

						foreach (var typeNameAssembly in matchingLicenses.Where(tna => tna.Value.Key.Contains("ASP")))
						{
							var content = licenses[typeNameAssembly];
							// Same re-serialization as for package folders, with the original text
							// kept on any failure.
							try
							{
								var document = new XmlDocument();
								document.XmlResolver = null;
								document.LoadXml(content);
								var documentElement = document.SelectSingleNode(string.Format("/{0}", "License"));
								var detailsElement = documentElement.SelectSingleNode(string.Format("{0}", "Details"));
								var details = detailsElement.InnerXml;
								var securityElement = documentElement.SelectSingleNode(string.Format("{0}", "Security"));
								var signatureElement = securityElement.SelectSingleNode(string.Format("{0}", "Signature"));
								if (signatureElement != null)
								{
									using (var writer = new StringWriter())
									{
										var xmlWriter = new XmlTextWriter(writer);
										document.WriteTo(xmlWriter);
										content = writer.ToString();
									}
								}
							}
							catch
							{
							}

							var path = Path.Combine(compileTimeLicenseLocation, string.Format("{0}.lic", typeNameAssembly.Key));
							var contentIsIdentical = false;
							if (File.Exists(path))
							{
								using (var reader = new StreamReader(path))
								{
									if (reader.ReadToEnd() == content)
										contentIsIdentical = true;
								}
							}
							if (!contentIsIdentical)
							{
								using (var writer = new StreamWriter(path))
									writer.Write(content);
							}
						}
                    }
				}
				else
				{
					// A Resource item (Silverlight) or Content item (WinRT) is looked up with
					// Include exactly "Type.lic". When none is found, a new item under a licenses
					// subfolder is added in its own ItemGroup.
					foreach (var typeNameAssembly in matchingLicenses)
					{
						var contentElements = from element in projectElement.Descendants(XName.Get("ItemGroup", projectFilesNamespace)).Descendants(XName.Get(isSilverlight ? "Resource" : "Content", projectFilesNamespace))
												where element.Attribute("Include") != null && element.Attribute("Include").Value == String.Format("{0}.lic", typeNameAssembly.Key)
												select element;
						var resourceElement = contentElements.SingleOrDefault();
						if (resourceElement == null)
						{
							resourceElement = new XElement(XName.Get(isSilverlight ? "Resource" : "Content", projectFilesNamespace), new XAttribute("Include", String.Format("DalvoZa.Licenses\\{0}.lic", typeNameAssembly.Key)));
							var itemGroupElement = new XElement(XName.Get("ItemGroup", projectFilesNamespace), resourceElement);
							projectElement.Add(itemGroupElement);
						}
						// The item's Include path, resolved against the project folder, is where
						// the license text is written.
						compileTimeLicenseLocation = Path.Combine(folderPath, resourceElement.Attribute("Include").Value);
						var licensesPath = Path.GetDirectoryName(compileTimeLicenseLocation);
						if (!Directory.Exists(licensesPath))
							Directory.CreateDirectory(licensesPath);

						var content = licenses[typeNameAssembly];
						// Same re-serialization and compare-before-write steps as in the .licx
						// branch.
						try
						{
							var document = new XmlDocument();
							document.XmlResolver = null;
							document.LoadXml(content);
							var documentElement = document.SelectSingleNode(string.Format("/{0}", "License"));
							var detailsElement = documentElement.SelectSingleNode(string.Format("{0}", "Details"));
							var details = detailsElement.InnerXml;
							var securityElement = documentElement.SelectSingleNode(string.Format("{0}", "Security"));
							var signatureElement = securityElement.SelectSingleNode(string.Format("{0}", "Signature"));
							if (signatureElement != null)
							{
								using (var writer = new StringWriter())
								{
									var xmlWriter = new XmlTextWriter(writer);
									document.WriteTo(xmlWriter);
									content = writer.ToString();
								}
							}
						}
						catch
						{
						}
		
						var contentIsIdentical = false;
						if (File.Exists(compileTimeLicenseLocation))
						{
							using (var reader = new StreamReader(compileTimeLicenseLocation))
							{
								if (reader.ReadToEnd() == content)
									contentIsIdentical = true;
							}
						}
						if (!contentIsIdentical)
						{
							using (var writer = new StreamWriter(compileTimeLicenseLocation))
								writer.Write(content);
						}
					}
				}

				// Web site mode loads no project document, so nothing is saved. Project changes
				// are written only after every license file step has succeeded.
				if (projectConfigurationDocument != null)
					projectConfigurationDocument.Save(filename);

                // Web sites get an extra note because their Licenses.licx must be compiled from
                // Visual Studio by hand.
                MessageBox.Show(this, string.Format("The installed license file has been successfully applied to the specified project.{0}", isWebSite ? "\n\nIn order to compile the licenses applied to your Web site, select Build Runtime Licenses command from the context menu of Licenses.licx file (included within the root folder of the Web site) in Visual Studio Solution Explorer. (Note that you may need to refresh the root folder of the Web site in Solution Explorer to get the Licenses.licx file displayed in the user interface, if it has been created during the current apply license process.)" : string.Empty), "Apply License to Project Status", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception exception)
			{
				MessageBox.Show(this, string.Format("The installed license file could not be applied to the specified project: {0}", exception.Message), "Apply License to Project Status", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Produces "Name:ID:Order:EndMillis:HASH" from the license XML's Details element. HASH
		/// comes from GetHtmlLicenseHashCode over the product, end value and controlType joined by
		/// colons. For name "N", ID "ab12-x" and order "o9-1", the product part is "N:AB12:O9".
		/// Missing License or Details elements make the lookups throw to the caller.
		/// </summary>
		private string GetHtmlLicense(string xmlContent, string controlType)
        {
            var document = XDocument.Parse(xmlContent);
            var detailsElement = document.Element("License").Element("Details");
            var usageElement = detailsElement.Element("Usage");
            string product;
            try
            {
				// If any element under LicensedTo or OrderID is missing, the lookup throws and the
				// whole Usage text is used as the product part instead.
				product = usageElement.Element("LicensedTo").Element("Name").Value + ":" + GetHtmlLicenseID(usageElement.Element("LicensedTo").Element("ID").Value) + ":" + GetHtmlLicenseID(usageElement.Element("OrderID").Value);
            }
            catch(Exception)
            {
                product = usageElement.Value;
            }
            string endDateValue;
            try
            {
                // The date is parsed with the invariant culture; a missing or unparsable
                // ValidWithBuildsReleasedUntil falls back to a fixed date.
                endDateValue = GetEndDateValue(DateTime.Parse(detailsElement.Element("ValidWithBuildsReleasedUntil").Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
				endDateValue = GetEndDateValue(new DateTime(2013, 12, 31));
            }
            return string.Format("{0}:{1}:{2}", product, endDateValue, GetHtmlLicenseHashCode(string.Format("{0}:{1}:{2}", product, endDateValue, controlType)));
        }

		/// <summary>
		/// Returns milliseconds from the epoch to the start of the day after dateTime, as invariant
		/// digits. ToUniversalTime treats unspecified-kind input as local time, so the result
		/// depends on the machine's zone. With zero UTC offset, an input equal to the epoch gives
		/// "86400000".
		/// </summary>
		private string GetEndDateValue(DateTime dateTime)
		{
			return ((long)(dateTime.AddDays(1).ToUniversalTime() - originDateTime).TotalMilliseconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Keeps the part before the first dash, upper-cased: "ab12-cd-3" gives "AB12"; an ID
		/// without a dash is only upper-cased.
		/// </summary>
		private string GetHtmlLicenseID(string id)
		{
			var dashIndex = id.IndexOf('-');
			if (dashIndex >= 0)
				id = id.Substring(0, dashIndex);
			return id.ToUpperInvariant();
		}

		/// <summary>
		/// Computes a rolling hash over UTF-16 code units. Shifting left five and subtracting once
		/// multiplies by 31, and int overflow wraps in the default unchecked context. For "ab": 97,
		/// then 97*31+98 = 3105, returned as hex "C21".
		/// </summary>
		private string GetHtmlLicenseHashCode(string value)
		{
			var hash = 0;
			for (var i = 0; i < value.Length; i++)
			{
				var c = value[i];
				hash = ((hash << 5) - hash) + c;
				hash = hash & hash;
			}
			long result = hash;
			if (result < 0)
				result = (long)(Math.Pow(2, 32) - result);
			return result.ToString("X");
		}

		/// <summary>
		/// Opens the fixed support address with the system's default handler.
		/// </summary>
		private void SupportHyperlink_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("http://vendor.example/Support.aspx");
		}
	}
}

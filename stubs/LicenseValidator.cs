// Stand-in for the maker's licensing library (DalvoZa.ComponentModel.Licensing), which is not to be had here.
// A license file is valid only when it carries the maker's signature, and the maker's signing key is not to be had
// either, nor may one be made: so this stand-in can accept no license and refuses every one. The license check
// of the License Manager stays in force.
using System;
using System.Collections.Generic;

namespace DalvoZa.ComponentModel.Licensing
{
	public static class LicenseValidator
	{
		public static bool ValidateLicense(string licenseContent, KeyValuePair<string, string>[] typeNamesAssemblyAttributes, bool isRuntime, out KeyValuePair<string, string>[] invalidAssemblyAttributes, out DateTime? allowedMaxBuildDateTime)
		{
			invalidAssemblyAttributes = null;
			allowedMaxBuildDateTime = null;
			return false;
		}

		public static bool ValidateLicense(string licenseContent, KeyValuePair<string, string>[] typeNamesAssemblyAttributes)
		{
			return false;
		}
	}
}

using System.Reflection;

namespace MiveRel
{
	internal class AssemblyDataConstants
	{
		public const string AssemblyDescription = ""; 
		public const string AssemblyProduct = "*TODO:"; 
		public const string AssemblyTitle = "*TODO:"; 
	}
	
	internal class ProductBuildInfo
	{
		public const string AssemblyVersion = "1.8.266.277"; 
		public const string AssemblyCompany = "MiveRel Software Inc."; 
		public const string AssemblyCopyright = "© MiveRel Software Inc. All rights reserved."; 
		public const string AssemblyFileVersion = "1.8.266.277"; 
		public const string AssemblyInformationalVersion = "1.8.266.277";
		public const string AssemblyConfiguration = "Release";
	}
}

using System.Xml.Linq;

public sealed partial class LicenseStore
{
	private sealed partial class ValueFilter
	{
		/// <summary>
		/// A Feature element whose Name equals ExpectedValue.
		/// </summary>
		public bool Matches(XElement element)
		{
			return element.Name == "Feature" && (string)element.Element("Name") == ExpectedValue;
		}
	}
}

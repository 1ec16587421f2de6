public sealed partial class ValueSetting : IProductInfo
{
	// Data
	private string m_name;
	private string m_value;

	// Functions
	public ValueSetting(string name)
	{
		m_name = name;
		// The name-only form stores an empty string, never null.
		m_value = string.Empty;
	}

	public ValueSetting(string name, int value)
	{
		m_name = name;
		m_value = value.ToString();
	}

	public ValueSetting(string name, string value)
	{
		m_name = name;
		m_value = value;
	}
}

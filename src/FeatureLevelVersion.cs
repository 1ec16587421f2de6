public sealed partial class FeatureLevel
{
	// Functions
	public int GetFeatureLevelMajor()
	{
		return m_featureLevelMajor;
	}

	public void SetFeatureLevelMajor(int value)
	{
		m_featureLevelMajor = value;
	}

	public int GetFeatureLevelMinor()
	{
		return m_featureLevelMinor;
	}

	public void SetFeatureLevelMinor(int value)
	{
		m_featureLevelMinor = value;
	}

	public string Name()
	{
		// A constant name that, together with Value, forms one name and value pair.
		return "FeatureLevel";
	}

	/// <summary>
	/// "major.minor", as dxinfo writes it: 11.0 gives "11.0".
	/// </summary>
	public string Value()
	{
		// Both parts use the invariant culture, so the text is the same on any machine locale;
		// major 10 and minor 1 give "10.1".
		return m_featureLevelMajor.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + m_featureLevelMinor.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
}

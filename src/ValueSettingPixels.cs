using System.Globalization;

public sealed partial class ValueSetting
{
	// Functions
	public string Name()
	{
		return m_name;
	}

	public string Value()
	{
		return m_value;
	}

	/// <summary>
	/// The value read as a pixel count; a value that is not a number counts as 0.
	/// </summary>
	public int Pixels()
	{
		int pixels;
		int.TryParse(m_value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pixels);
		return pixels;
	}

	public string PixelString()
	{
		return Pixels().ToString(CultureInfo.InvariantCulture);
	}
}

public sealed partial class Preset
{
	/// <summary>
	/// findPreset and listPresets walk every level and skip those whose Preset value is empty.
	/// </summary>
	public enum PresetLevel
	{
		None,
		Custom,
		Basic,
		Performance,
		Extreme,
		Extreme_v2
	}
}

public sealed partial class FeatureLevel : IProductInfo
{
	// Functions
	public FeatureLevel()
	{
		// Level 0.0 sorts after every real level in both adapter comparers.
		SetFeatureLevelMajor(0);
		SetFeatureLevelMinor(0);
	}

	public FeatureLevel(int level, int subLevel)
	{
		SetFeatureLevelMajor(level);
		SetFeatureLevelMinor(subLevel);
	}

	public override string ToString()
	{
		return Value();
	}

	// Data
	private int m_featureLevelMajor;
	private int m_featureLevelMinor;
}

/// <summary>
/// OptionA to OptionG are independent flags, and nothing here keeps more than one from being set.
/// </summary>
public sealed class ExclusiveOptions
{
	public bool OptionA;
	public bool OptionB;
	public bool OptionC;
	public bool OptionD;
	public bool OptionE;
	public bool OptionF;
	public bool OptionG;

	/**
	 * Constructor
	 */
	public ExclusiveOptions()
	{
		// Fields default to false anyway; every option starts unset.
		OptionA = false;
		OptionB = false;
		OptionC = false;
		OptionD = false;
		OptionE = false;
		OptionF = false;
		OptionG = false;
	}
	
	/**
	 * Should be only one option
	 */
	public bool HasExactlyOneOption()
	{
		int count = 0;
		
		count = 0 + (OptionA ? 1 : 0);
		count += OptionB ? 1 : 0;
		count += OptionC ? 1 : 0;
		count += OptionD ? 1 : 0;
		count += OptionE ? 1 : 0;
		count += OptionF ? 1 : 0;
		count += OptionG ? 1 : 0;
		
		// False both when nothing is set and when two or more are set.
		return count == 1;
	}
	
	/**
	 * Whether any option is set.
	 */
	public bool HasAnyOption()
	{
		return OptionA || OptionB || OptionC || OptionD || OptionE || OptionF || OptionG;
	}
}

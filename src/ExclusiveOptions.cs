/// <summary>
/// One flag per test set. The flags are independent, and nothing here keeps more than one from
/// being set.
/// </summary>
public sealed class ExclusiveOptions
{
	public bool GraphicsTest1;
	public bool GraphicsTest2;
	public bool GraphicsTest3;
	public bool GraphicsTest4;
	public bool PhysicsTest;
	public bool CombinedTest;
	public bool Demo;

	/**
	 * Constructor
	 */
	public ExclusiveOptions()
	{
		// Fields default to false anyway; every option starts unset.
		GraphicsTest1 = false;
		GraphicsTest2 = false;
		GraphicsTest3 = false;
		GraphicsTest4 = false;
		PhysicsTest = false;
		CombinedTest = false;
		Demo = false;
	}
	
	/**
	 * Should be only one option
	 */
	public bool HasExactlyOneOption()
	{
		int count = 0;
		
		count = 0 + (GraphicsTest1 ? 1 : 0);
		count += GraphicsTest2 ? 1 : 0;
		count += GraphicsTest3 ? 1 : 0;
		count += GraphicsTest4 ? 1 : 0;
		count += PhysicsTest ? 1 : 0;
		count += CombinedTest ? 1 : 0;
		count += Demo ? 1 : 0;
		
		// False both when nothing is set and when two or more are set.
		return count == 1;
	}
	
	/**
	 * Whether any option is set.
	 */
	public bool HasAnyOption()
	{
		return GraphicsTest1 || GraphicsTest2 || GraphicsTest3 || GraphicsTest4 || PhysicsTest || CombinedTest || Demo;
	}
}

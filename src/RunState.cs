sealed class RunState
{
	// Functions
	public RunState()
	{
	}

	// Data
	private uint m_bmInstanceId;
	/// <summary>
	/// Starts true; nothing in this class ever changes it.
	/// </summary>
	private bool m_isDebug = true;
}

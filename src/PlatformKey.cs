/// <summary>
/// Holds only the "platform" key name, the same text as ConfigKeys.Platform.
/// </summary>
public sealed class PlatformKey
{
    public PlatformKey() { }

    public static string Platform = "platform";
}

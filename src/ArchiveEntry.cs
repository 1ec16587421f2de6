/// <summary>
/// Plain data record for one archive entry: its name, size and offset.
/// </summary>
internal sealed class ArchiveEntry
{
    public string Name;
    public uint Size;
    public long Offset;
}

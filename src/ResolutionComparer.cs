/*
 * Treats resolutions as equal when pixel widths and heights match; the XOR hash gives 1920x1080
 * and 1080x1920 the same hash though they differ.
 */
using System.Collections.Generic;

public sealed class ResolutionComparer : IEqualityComparer<Resolution>
{
    public ResolutionComparer() : base()
    {
    }

    public bool Equals(Resolution r1, Resolution r2)
    {
        return r1.Width().Pixels() == r2.Width().Pixels() && r1.Height().Pixels() == r2.Height().Pixels();
    }

    public int GetHashCode(Resolution key)
    {
        int w = key.Width().Pixels();
        int h = key.Height().Pixels();

        return w.GetHashCode() ^ h.GetHashCode();
    }
}

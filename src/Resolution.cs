/// <summary>
/// Holds a width and height as ValueSetting objects under the screen-size keys, and ToString
/// formats them as "W x H" with aspect-ratio and common-mode suffixes.
/// </summary>
public sealed class Resolution
{
    private ValueSetting width;
    private ValueSetting height;

    public Resolution(int w, int h)
    {
        Width(new ValueSetting(SettingKeys.ScreenWidthKey, w));
        Height(new ValueSetting(SettingKeys.ScreenHeightKey, h));
    }

    public ValueSetting Width()
    {
        return width;
    }

    public void Width(ValueSetting value)
    {
        width = value;
    }

    public ValueSetting Height()
    {
        return height;
    }

    public void Height(ValueSetting value)
    {
        height = value;
    }

    public override string ToString()
    {
        string ratio = Width().PixelString() + " x " + Height().PixelString();
        int w = Width().Pixels();
        int h = Height().Pixels();
        // Ratios are tested by cross-multiplying, so 1920 x 1200 gives 1200*16 == 1920*10 and
        // appends "(16:10)"; only the first matching ratio is added.
        if (h * 16 == w * 10) ratio += " (16:10)"; else if (h * 16 == w * 9) ratio += " (16:9)"; else if (h * 4 == w * 3) ratio += " (4:3)"; else if (h * 5 == w * 4) ratio += " (5:4)";
        if (w == 1920 && h == 1080) ratio += " (1080p)";
        else if (w == 1280 && h == 720) ratio += " (720p)";
        return ratio;
    }
}

using System.Linq;
using Xunit;

public class AdapterTests
{
    /// <summary>
    /// Initialize adds to one list for the process, so this is the only test that calls it.
    /// </summary>
    [Fact]
    public void ProbeListsTheUsableAdaptersWithTheirResolutions()
    {
        GraphicsAdapter.Initialize();

        GraphicsAdapter adapter = GraphicsAdapter.GetInstances().Single();
        Assert.Equal(1, adapter.GetIndex());
        Assert.Equal("Stand-in Adapter 11.0", adapter.GetDescription());
        Assert.Equal("11.0", adapter.GetFeatureLevel().ToString());
        Assert.Equal(2L | (1L << 32), adapter.GetAdapterLuid());
        Assert.Equal(new[] { "800x600", "1280x720", "1920x1080", "1024x600" }.OrderBy(r => r),
            adapter.GetResolutions().Select(r => r.Width().PixelString() + "x" + r.Height().PixelString()).OrderBy(r => r));
        Assert.Same(adapter, GraphicsAdapter.GetBestInstance());
    }
}

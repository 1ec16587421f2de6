// Stand-in for the graphics device probe that GraphicsAdapter.Initialize starts as dxinfo.exe. It
// prints a fixed GraphicsDeviceCaps document in the shape GraphicsAdapter reads: an adapter at
// feature level 10.1, one at 11.0 with one output and a few modes ("width,height"), and a
// render-only adapter with no output. The LUID is "low,high".
using System;

internal static class DxInfo
{
    private static void Main()
    {
        Console.WriteLine("<GraphicsDeviceCaps>");
        Adapter("Stand-in Adapter 10.1", "4098", "10.1", "1,0", "1024,768");
        Adapter("Stand-in Adapter 11.0", "4318", "11.0", "2,1", "800,600", "1280,720", "1920,1080", "1920,1080");
        Adapter("Stand-in Render Adapter", "5140", "11.0", "3,0");
        Console.WriteLine("</GraphicsDeviceCaps>");
    }

    private static void Adapter(string description, string vendor, string level, string luid, params string[] modes)
    {
        Console.WriteLine("  <Adapter>");
        Console.WriteLine("    <Description>{0}</Description>", description);
        Console.WriteLine("    <VendorId>{0}</VendorId>", vendor);
        Console.WriteLine("    <DeviceId>{0}</DeviceId>", 100 + level.Length);
        Console.WriteLine("    <SubSysId>0</SubSysId>");
        Console.WriteLine("    <Revision>1</Revision>");
        Console.WriteLine("    <DedicatedVideoMemory>268435456</DedicatedVideoMemory>");
        Console.WriteLine("    <DedicatedSystemMemory>0</DedicatedSystemMemory>");
        Console.WriteLine("    <SharedSystemMemory>536870912</SharedSystemMemory>");
        Console.WriteLine("    <AdapterLuid>{0}</AdapterLuid>", luid);
        Console.WriteLine("    <DxFeatureLevel>{0}</DxFeatureLevel>", level);
        if (modes.Length > 0)
        {
            Console.WriteLine("    <Output>");
            foreach (string mode in modes)
            {
                Console.WriteLine("      <Mode>{0}</Mode>", mode);
            }
            Console.WriteLine("    </Output>");
        }
        Console.WriteLine("  </Adapter>");
    }
}

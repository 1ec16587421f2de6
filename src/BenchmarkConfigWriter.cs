/*
 * Builds an XML configuration document for a benchmark run: a "benchmark" root holding a
 * "settings" list of name/value rows taken from RenderSettings, then a "sets" list with one entry
 * per selected test. BuildDocument creates the declaration and the root, then calls AppendSettings
 * and _AppendSets in that order. Every row is written by one of the _Create overloads, each of
 * which appends a "setting" element with "name" and "value" children. Numbers are formatted with
 * the invariant culture and booleans become "1" or "0". _CreateSet builds the nested
 * set/workloads/workload structure and returns the workload's "settings" element so each test can
 * add its own rows there.
 */
using System;
using System.Xml;

public sealed class BenchmarkConfigWriter
{
    public BenchmarkConfigWriter()
    {
    }

    public XmlDocument BuildDocument(RenderSettings p_settings, ExclusiveOptions p_options, IValueBag p_values)
    {
        XmlDocument l_doc = new XmlDocument();

        // The declaration is appended before the root element, so it comes first in the serialized
        // output.
        l_doc.AppendChild(l_doc.CreateXmlDeclaration("1.0", "utf-8", null));
        // This overload appends straight to the document, which accepts only one element child, so
        // the root can be created this way only once per document.
        XmlElement l_root = _CreateElement(l_doc, "benchmark");
        // p_values must not be null, because GetGuid() is called on it. AppendSettings tolerates a null
        // p_options, but _AppendSets reads it directly, so BuildDocument needs a non-null
        // p_options.
        AppendSettings(l_root, p_settings, p_options, p_values);
        // Sets are appended after the settings, so "sets" follows "settings" inside the root.
        _AppendSets(l_root, p_options, p_settings);

        return l_doc;
    }

    /// <summary>
    /// Each row pairs a SettingKeys name with the RenderSettings field of the same name.
    /// </summary>
    public XmlElement AppendSettings(XmlElement p_parent, RenderSettings p_settings, ExclusiveOptions p_options, IValueBag p_values)
    {
        // Rows are appended in the order of the calls below, and that is the order they have in
        // the output.
        XmlElement l_node = _CreateElement(p_parent, "settings");
        _Create(l_node, SettingKeys.EditionKey, p_settings.Edition, false);
        _Create(l_node, SettingKeys.DxgiAdapterLuidKey, p_settings.DxgiAdapterLuid);
        // Width() and Height() go to the overload that takes an IProductInfo, so these rows take
        // their name from the object's Name() and not from a SettingKeys constant.
        _Create(l_node, p_settings.Resolution.Width());
        _Create(l_node, p_settings.Resolution.Height());
        _Create(l_node, SettingKeys.ScalingModeKey, p_settings.ScalingMode, false);
        // The overload is chosen by each field's type: a float 1.5 is written "1.5" even under a
        // culture that uses a decimal comma, and a bool true is written "1".
        _Create(l_node, SettingKeys.MsaaSampleCountKey, p_settings.MsaaSampleCount);
        _Create(l_node, SettingKeys.TextureFilteringModeKey, p_settings.TextureFilteringMode, false);
        _Create(l_node, SettingKeys.MaxAfAnisotropyKey, p_settings.MaxAfAnisotropy);
        _Create(l_node, SettingKeys.GlobalTessellationFactorKey, p_settings.GlobalTessellationFactor);
        _Create(l_node, SettingKeys.MaxTessellationFactorKey, p_settings.MaxTessellationFactor);
        _Create(l_node, SettingKeys.MaxShadowMapSizeKey, p_settings.MaxShadowMapSize);
        _Create(l_node, SettingKeys.ShadowCascadeCountKey, p_settings.ShadowCascadeCount);
        _Create(l_node, SettingKeys.SurfaceShadowSampleCountKey, p_settings.SurfaceShadowSampleCount);
        _Create(l_node, SettingKeys.VolumetricSampleCountKey, p_settings.VolumetricSampleCount);
        _Create(l_node, SettingKeys.AmbientOcclusionDirectionCountKey, p_settings.AmbientOcclusionDirectionCount);
        _Create(l_node, SettingKeys.AmbientOcclusionStepCountKey, p_settings.AmbientOcclusionStepCount);
        _Create(l_node, SettingKeys.DepthOfFieldQualityKey, p_settings.DepthOfFieldQuality);
        _Create(l_node, SettingKeys.EnableFrameOutputKey, p_settings.EnableFrameOutput);
        // The frame output file name is the only setting written as CDATA instead of escaped text.
        _Create(l_node, SettingKeys.FrameOutputFileNameKey, p_settings.FrameOutputFileName, true);
        _Create(l_node, SettingKeys.FrameOutputSequenceBeginKey, p_settings.FrameOutputSequenceBegin);
        _Create(l_node, SettingKeys.FrameOutputSequenceEndKey, p_settings.FrameOutputSequenceEnd);
        _Create(l_node, SettingKeys.FrameOutputFixedFpsKey, p_settings.FrameOutputFixedFps);
        _Create(l_node, SettingKeys.UseRefrastKey, p_settings.UseRefrast);

        // When p_options is null, or HasExactlyOneOption returns false, the LoopCount row is left
        // out entirely rather than written with a default value.
        if (p_options != null && p_options.HasExactlyOneOption())
        {
            _Create(l_node, SettingKeys.LoopCountKey, p_settings.LoopCount);
        }

        _Create(l_node, SettingKeys.EnableWindowModeKey, p_settings.EnableWindowMode);
        _Create(l_node, SettingKeys.DebugD3dKey, p_settings.DebugD3d);
        _Create(l_node, SettingKeys.UseOnlyImmediateContextKey, p_settings.UseOnlyImmediateContext);
        _Create(l_node, SettingKeys.EnableDebugLogKey, p_settings.EnableDebugLog);
        _Create(l_node, SettingKeys.GpuCountKey, p_settings.GpuCount);
        _Create(l_node, SettingKeys.DisableCpuPhysicsKey, p_settings.DisableCpuPhysics);
        _Create(l_node, SettingKeys.EnableVerticalSyncKey, p_settings.EnableVerticalSync);
        _Create(l_node, SettingKeys.EnableTripleBufferingKey, p_settings.EnableTripleBuffering);
        _Create(l_node, SettingKeys.EnableWireframeKey, p_settings.EnableWireframe);
        _Create(l_node, SettingKeys.ColorSaturationKey, p_settings.ColorSaturation);
        // A new GUID is made on each call, so two documents built from identical inputs still
        // differ in this row.
        _Create(l_node, SettingKeys.ResultIdKey, Guid.NewGuid().ToString());
        // AppendSettings is public and can be called without BuildDocument, and it dereferences
        // p_values here as well.
        _Create(l_node, SettingKeys.SystemInfoGuidKey, p_values.GetGuid());
        // These two rows always carry the fixed values -1 and 0, whatever the inputs are.
        _Create(l_node, SettingKeys.IpcTimeoutKey, -1);
        _Create(l_node, SettingKeys.EnableOnlineMessagingKey, 0);

        // The returned element is already attached to p_parent.
        return l_node; 
    }

    /// <summary>
    /// Sets are written in the fixed order demo, graphics tests 1 to 4, physics, combined, and each
    /// flag adds at most one set. With no flag set, "sets" stays empty. For example, GraphicsTest1
    /// plus PhysicsTest gives two sets: GraphicsTest1Name with the Workload1 executable, then
    /// PhysicsTestName with Workload2.
    /// </summary>
    private XmlElement _AppendSets(XmlElement p_parent, ExclusiveOptions p_definition, RenderSettings p_settings)
    {
        XmlElement l_node = p_parent.OwnerDocument.CreateElement("sets");
        p_parent.AppendChild(l_node);

        // All four graphics tests run the same executable, and the physics and combined tests
        // share a second one.
        string l_demo_exe = "3DMark11Demo.exe";
        string l_graphics_exe = "3DMark11Workload1.exe";
        string l_physics_combined_exe = "3DMark11Workload2.exe";

        // WindowMessageIdKey is 6 for the demo and 0 to 5 for the tests in the order below.
        if (p_definition.Demo)
        {
            // _CreateSet returns the workload's settings element, so the rows below go inside the
            // workload and not directly under "set".
            XmlElement l_demo = _CreateSet(l_node, SettingKeys.DemoKey, l_demo_exe);
            _Create(l_demo, SettingKeys.ConfigPathKey, "configs/demo.xml", false);
            // The demo is the only set that takes a row from p_settings.
            _Create(l_demo, SettingKeys.EnableAudioKey, p_settings.EnableAudio);
            _Create(l_demo, SettingKeys.WindowMessageIdKey, 6);
        }

        if (p_definition.GraphicsTest1)
        {
            XmlElement l_gt1 = _CreateSet(l_node, SettingKeys.GraphicsTest1Name, l_graphics_exe);
            _Create(l_gt1, SettingKeys.ConfigPathKey, "configs/gametest_1.xml", false);
            _Create(l_gt1, SettingKeys.WindowMessageIdKey, 0);
        }

        if (p_definition.GraphicsTest2)
        {
            XmlElement l_gt2 = _CreateSet(l_node, SettingKeys.GraphicsTest2Name, l_graphics_exe);
            _Create(l_gt2, SettingKeys.ConfigPathKey, "configs/gametest_2.xml", false);
            _Create(l_gt2, SettingKeys.WindowMessageIdKey, 1);
        }

        if (p_definition.GraphicsTest3)
        {
            XmlElement l_gt3 = _CreateSet(l_node, SettingKeys.GraphicsTest3Name, l_graphics_exe);
            _Create(l_gt3, SettingKeys.ConfigPathKey, "configs/gametest_3.xml", false);
            _Create(l_gt3, SettingKeys.WindowMessageIdKey, 2);
        }

        if (p_definition.GraphicsTest4)
        {
            XmlElement l_gt4 = _CreateSet(l_node, SettingKeys.GraphicsTest4Name, l_graphics_exe);
            _Create(l_gt4, SettingKeys.ConfigPathKey, "configs/gametest_4.xml", false);
            _Create(l_gt4, SettingKeys.WindowMessageIdKey, 3);
        }

        if (p_definition.PhysicsTest)
        {
            XmlElement l_gt5 = _CreateSet(l_node, SettingKeys.PhysicsTestName, l_physics_combined_exe);
            _Create(l_gt5, SettingKeys.ConfigPathKey, "configs/gametest_5.xml", false);
            _Create(l_gt5, SettingKeys.WindowMessageIdKey, 4);
        }

        if (p_definition.CombinedTest)
        {
            XmlElement l_gt6 = _CreateSet(l_node, SettingKeys.CombinedTestName, l_physics_combined_exe);
            _Create(l_gt6, SettingKeys.ConfigPathKey, "configs/gametest_6.xml", false);
            _Create(l_gt6, SettingKeys.WindowMessageIdKey, 5);
        }
       
        return l_node;
    }

    private XmlElement _CreateElement(XmlDocument p_doc, string p_name)
    {
        XmlElement l_node = p_doc.CreateElement(p_name);
        p_doc.AppendChild(l_node); 
        return l_node; 
    }

    /// <summary>
    /// The new element is created through the parent's OwnerDocument, so it belongs to the same
    /// document as p_parent.
    /// </summary>
    private XmlElement _CreateElement(XmlElement p_parent, string p_name)
    {
        XmlElement l_node = p_parent.OwnerDocument.CreateElement(p_name);
        p_parent.AppendChild(l_node); 
        return l_node; 
    }

    /// <summary>
    /// Because existing children are cleared first, calling this again replaces the content instead
    /// of adding a second section; the text is stored unescaped inside CDATA.
    /// </summary>
    private void _CData(XmlElement p_node, string p_text)
    {
        _Clear(p_node);
        p_node.AppendChild(p_node.OwnerDocument.CreateCDataSection(p_text));
    }

    /// <summary>
    /// Like _CData, this clears the node first; the text node is escaped when the document is
    /// serialized, so "a&lt;b" is written as "a&amp;lt;b".
    /// </summary>
    private void _Text(XmlElement p_node, string p_text)
    {
        _Clear(p_node);
        p_node.AppendChild(p_node.OwnerDocument.CreateTextNode(p_text));
    }

    /// <summary>
    /// LastChild is read again after every removal, because each removal changes it; the loop ends
    /// when the node has no children left.
    /// </summary>
    private void _Clear(XmlNode p_parent)
    {
        XmlNode l_node = p_parent.LastChild;
        for (; l_node != null; l_node = p_parent.LastChild)
        {
            p_parent.RemoveChild(l_node); 
        }
    }

    /// <summary>
    /// This writes the same structure as the four-argument string overload with p_cdata set to
    /// false.
    /// </summary>
    private void _Create(XmlElement p_parent, string p_name, string p_value)
    {
        XmlElement l_node = _CreateElement(p_parent, "setting");
        XmlElement l_name = _CreateElement(l_node, "name"); 
        _Text(l_name, p_name);
        XmlElement l_value = _CreateElement(l_node, "value"); 
        _Text(l_value, p_value);
    }

    /// <summary>
    /// The int, long, float and double overloads differ only in the parameter type; all of them use
    /// InvariantInfo so the output does not depend on the machine's culture.
    /// </summary>
    private void _Create(XmlElement p_parent, string p_name, int p_value)
    {
        XmlElement l_node = _CreateElement(p_parent, "setting");
        XmlElement l_name = _CreateElement(l_node, "name");
        _Text(l_name, p_name);
        XmlElement l_value = _CreateElement(l_node, "value");
        String value = p_value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        _Text(l_value, value);
    }

    private void _Create(XmlElement p_parent, string p_name, long p_value)
    {
        XmlElement l_node = _CreateElement(p_parent, "setting");
        XmlElement l_name = _CreateElement(l_node, "name");
        _Text(l_name, p_name);
        XmlElement l_value = _CreateElement(l_node, "value");
        String value = p_value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        _Text(l_value, value);
    }

    private void _Create(XmlElement p_parent, string p_name, float p_value)
    {
        XmlElement l_node = _CreateElement(p_parent, "setting");
        XmlElement l_name = _CreateElement(l_node, "name");
        _Text(l_name, p_name);
        XmlElement l_value = _CreateElement(l_node, "value");
        String value = p_value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        _Text(l_value, value);
    }

    private void _Create(XmlElement p_parent, string p_name, double p_value)
    {
        XmlElement l_node = _CreateElement(p_parent, "setting");
        XmlElement l_name = _CreateElement(l_node, "name");
        _Text(l_name, p_name);
        XmlElement l_value = _CreateElement(l_node, "value");
        String value = p_value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
        _Text(l_value, value);
    }

    private void _Create(XmlElement p_parent, string p_name, bool p_value)
    {
        XmlElement l_node = _CreateElement(p_parent, "setting");
        XmlElement l_name = _CreateElement(l_node, "name");
        _Text(l_name, p_name);
        XmlElement l_value = _CreateElement(l_node, "value");
        // Booleans are written as "1" or "0", never as "True" or "False".
        String value = p_value ? "1" : "0";
        _Text(l_value, value);
    }

    /// <summary>
    /// Only when p_cdata is true is the value wrapped in CDATA; otherwise it is stored as ordinary
    /// escaped text.
    /// </summary>
    private void _Create(XmlElement p_parent, string p_name, string p_value, bool p_cdata)
    {
        XmlElement l_node = _CreateElement(p_parent, "setting");
        XmlElement l_name = _CreateElement(l_node, "name");
        _Text(l_name, p_name);
        XmlElement l_value = _CreateElement(l_node, "value");
        if (p_cdata)
            _CData(l_value, p_value);
        else
            _Text(l_value, p_value);
    }

    /// <summary>
    /// Both the name and the value come from the IProductInfo object itself.
    /// </summary>
    private void _Create(XmlElement p_parent, IProductInfo p_setting)
    {
        XmlElement l_node = _CreateElement(p_parent, "setting");
        XmlElement l_name = _CreateElement(l_node, "name");
        _Text(l_name, p_setting.Name());
        XmlElement l_value = _CreateElement(l_node, "value");
        _Text(l_value, p_setting.Value());
    }

    /// <summary>
    /// The set and its single workload share p_id as their name, and p_executable is written under
    /// ConfigKeys.Binary. The method returns the workload's "settings" element, so the caller's
    /// further rows land there and not under "set".
    /// </summary>
    private XmlElement _CreateSet(XmlElement p_parent, string p_id, string p_executable)
    {
        XmlElement l_set = _CreateElement(p_parent, "set");
        XmlElement l_name = _CreateElement(l_set, "name");
        _Text(l_name, p_id);
        XmlElement l_workloads = _CreateElement(l_set, "workloads"); 
        XmlElement l_workload = _CreateElement(l_workloads, "workload"); 
        XmlElement l_workload_name = _CreateElement(l_workload, "name");
        _Text(l_workload_name, p_id);
        XmlElement l_settings = _CreateElement(l_workload, "settings"); 
        // These three rows are written in this order at the start of every set's settings, ahead
        // of any rows the caller adds.
        _Create(l_settings, ConfigKeys.Binary, p_executable, false);
        _Create(l_settings, SettingKeys.SetNameKey, p_id);
        _Create(l_settings, SettingKeys.WorkloadNameKey, p_id);
        return l_settings; 
    }
}

using System;

/// <summary>
/// Literal key and test names shared across the launcher. The fields are static but not readonly,
/// so an assignment anywhere changes the name for every reader.
/// </summary>
public sealed class SettingKeys
{
	// Data
	public static string EditionKey = "edition";
	public static string PresetKey = "preset";
	public static string DxgiAdapterLuidKey = "dxgi_adapter_luid";
	public static string ScreenWidthKey = "screen_width";
	public static string ScreenHeightKey = "screen_height";
	public static string ScalingModeKey = "scaling_mode";
	public static string MsaaSampleCountKey = "msaa_sample_count";
	public static string TextureFilteringModeKey = "texture_filtering_mode";
	public static string MaxAfAnisotropyKey = "max_af_anisotropy";
	public static string GlobalTessellationFactorKey = "global_tessellation_factor";
	public static string MaxTessellationFactorKey = "max_tessellation_factor";
	public static string MaxShadowMapSizeKey = "max_shadow_map_size";
	public static string ShadowCascadeCountKey = "shadow_cascade_count";
	public static string SurfaceShadowSampleCountKey = "surface_shadow_sample_count";
	public static string VolumetricSampleCountKey = "volumetric_sample_count";
	public static string AmbientOcclusionDirectionCountKey = "ambient_occlusion_direction_count";
	public static string AmbientOcclusionStepCountKey = "ambient_occlusion_step_count";
	public static string DepthOfFieldQualityKey = "depth_of_field_quality";
	public static string EnableFrameOutputKey = "enable_frame_output";
	public static string FrameOutputFileNameKey = "frame_output_file_name";
	public static string FrameOutputSequenceBeginKey = "frame_output_sequence_begin";
	public static string FrameOutputSequenceEndKey = "frame_output_sequence_end";
	public static string FrameOutputFixedFpsKey = "frame_output_fixed_fps";
	public static string UseRefrastKey = "use_refrast";
	public static string EnableWindowModeKey = "enable_window_mode";
	public static string DebugD3dKey = "debug_d3d";
	public static string UseOnlyImmediateContextKey = "use_only_immediate_context";
	public static string EnableDebugLogKey = "enable_debug_log";
	public static string GpuCountKey = "gpu_count";
	public static string DisableCpuPhysicsKey = "disable_cpu_physics";
	/// <summary>
	/// These three keys have no underscores, unlike the others; lookups must use these exact
	/// spellings.
	/// </summary>
	public static string IpcTimeoutKey = "ipctimeout";
	public static string EnableOnlineMessagingKey = "enableonlinemessaging";
	public static string ConsoleKey = "console";
	public static string EnableVerticalSyncKey = "enable_vertical_sync";
	public static string EnableTripleBufferingKey = "enable_triple_buffering";
	public static string EnableWireframeKey = "enable_wireframe";
	public static string ColorSaturationKey = "color_saturation";
	/// <summary>
	/// Test names, not setting keys, kept in the same class.
	/// </summary>
	public static string GraphicsTest1Name = "GraphicsTest1";
	public static string GraphicsTest2Name = "GraphicsTest2";
	public static string GraphicsTest3Name = "GraphicsTest3";
	public static string GraphicsTest4Name = "GraphicsTest4";
	public static string PhysicsTestName = "PhysicsTest";
	public static string CombinedTestName = "CombinedTest";
	public static string DemoKey = "demo";
	public static string ConfigPathKey = "config_path";
	public static string EnableAudioKey = "enable_audio";
	public static string LoopCountKey = "loop_count";
	public static string ResultIdKey = "result_id";
	public static string SystemInfoGuidKey = "system_info_guid";
	public static string SetNameKey = "set_name";
	public static string WorkloadNameKey = "workload_name";
	public static string WindowMessageIdKey = "window_message_id";
}

public sealed partial class Preset : IProductInfo
{
	// Functions
	public Preset(PresetLevel value)
	{
		m_preset = value;
	}

	public PresetLevel GetKind()
	{
		return m_preset;
	}

	/// <summary>
	/// Same name for every level; the level shows only in Value().
	/// </summary>
	public string Name()
	{
		return "Preset";
	}

	/// <summary>
	/// Returns the same string as SettingKeys.PresetKey.
	/// </summary>
	public string GetPresetKey()
	{
		return SettingKeys.PresetKey;
	}

	/// <summary>
	/// Maps each level to its lowercase name; any other value, including one cast from an
	/// out-of-range integer, yields an empty string.
	/// </summary>
	public string Value()
	{
		switch (m_preset)
		{
			case PresetLevel.Custom:
				return "custom";			
			case PresetLevel.Basic:
				return "entry";
			case PresetLevel.Performance:
				return "performance";
			case PresetLevel.Extreme:
				return "extreme";
			default:
				return string.Empty;
		}
	}

	// Data
	private PresetLevel m_preset;
}

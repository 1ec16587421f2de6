using System;

public sealed class RenderSettings
{
	public string Edition;
	public Preset Preset;
	
	public long DxgiAdapterLuid;
	public Resolution Resolution;
	public string ScalingMode;
	public int MsaaSampleCount;
	public bool EnableVerticalSync;
	public bool EnableTripleBuffering;
	public bool EnableWireframe;
	public string TextureFilteringMode;
	public int MaxAfAnisotropy;
	public int MipBias;
	public float GlobalTessellationFactor;
	public float MaxTessellationFactor;
	public int MaxShadowMapSize;
	public int ShadowCascadeCount;
	public int SurfaceShadowSampleCount;
	public float VolumetricSampleCount;
	public int AmbientOcclusionDirectionCount;
	public int AmbientOcclusionStepCount;
	public int DepthOfFieldQuality;
	public bool EnableFrameOutput;
	public string FrameOutputFileName;
	public int FrameOutputSequenceBegin;
	public int FrameOutputSequenceEnd;
	public double FrameOutputFixedFps;
	public bool UseRefrast;
	public bool EnableAudio;
	public int LoopCount;
	public float ColorSaturation;
	public bool EnableWindowMode;
	public bool DebugD3d;
	public bool UseOnlyImmediateContext;
	public bool EnableDebugLog;
	public bool DisableCpuPhysics;
	public int GpuCount;
	
	public RenderSettings()
	{
		// Defaults match the Performance preset except MaxAfAnisotropy 16 and EnableWindowMode
		// true.
		Preset = new Preset(Preset.PresetLevel.Custom);
		Edition = "basic";
		DxgiAdapterLuid = 0L;
		Resolution = new Resolution(1280, 720);
		ScalingMode = "centered";
		MsaaSampleCount = 1;
		EnableVerticalSync = false;
		EnableTripleBuffering = false;
		EnableWireframe = false;
		TextureFilteringMode = "trilinear";
		MaxAfAnisotropy = 16;
		MipBias = 2;
		GlobalTessellationFactor = 1f;
		MaxTessellationFactor = 10f;
		MaxShadowMapSize = 2048;
		ShadowCascadeCount = 1;
		SurfaceShadowSampleCount = 16;
		VolumetricSampleCount = 1f;
		AmbientOcclusionDirectionCount = 5;
		AmbientOcclusionStepCount = 4;
		DepthOfFieldQuality = 1;
		EnableAudio = true;
		LoopCount = 1;
		ColorSaturation = 1f;
		EnableFrameOutput = false;
		FrameOutputSequenceBegin = 0;
		FrameOutputSequenceEnd = 0;
		FrameOutputFixedFps = 30.0;
		UseRefrast = false;
		EnableWindowMode = true;
		ColorSaturation = 1f;
		DebugD3d = false;
		UseOnlyImmediateContext = false;
		EnableDebugLog = false;
		DisableCpuPhysics = false;
		GpuCount = 1;
	}
	
	/// <summary>
	/// Presets leave the adapter LUID, scaling mode, frame output, refrast, audio, loop count, debug,
	/// immediate context, CPU physics and GPU count fields as they were.
	/// </summary>
	public void ApplyPreset(Preset value)
	{
		// The preset is stored for any kind, but only Basic, Performance and Extreme overwrite
		// fields; Custom changes nothing else, and Edition is never updated here.
		Preset = value;
		if (value.GetKind() == Preset.PresetLevel.Basic)
		{
			ApplyBasicPreset();
		}
		else if (value.GetKind() == Preset.PresetLevel.Performance)
		{
			ApplyPerformancePreset();
		}
		else if (value.GetKind() == Preset.PresetLevel.Extreme)
		{
			ApplyExtremePreset();
		}
	}
	
	/**
	 * Set presets for basic.
	 */
	private void ApplyBasicPreset()
	{
		Resolution = new Resolution(1024, 600);
		// Every preset turns window mode off, overriding the constructor's true.
		EnableWindowMode = false;
		ColorSaturation = 1f;
		MsaaSampleCount = 1;
		
		TextureFilteringMode = "trilinear";
		MaxAfAnisotropy = 16;
		
		EnableVerticalSync = false;
		EnableTripleBuffering = false;
		EnableWireframe = false;
		
		GlobalTessellationFactor = 1f;
		MaxTessellationFactor = 6f;
		MaxShadowMapSize = 1024;
		ShadowCascadeCount = 0;
		SurfaceShadowSampleCount = 8;
		VolumetricSampleCount = 0.75f;
		AmbientOcclusionDirectionCount = 4;
		AmbientOcclusionStepCount = 3;
		DepthOfFieldQuality = 0;
	}
	
	/**
	 * Set presets for performance.
	 */
	private void ApplyPerformancePreset()
	{
		Resolution = new Resolution(1280, 720);
		EnableWindowMode = false;
		ColorSaturation = 1f;
		MsaaSampleCount = 1;
		
		TextureFilteringMode = "trilinear";
		MaxAfAnisotropy = 1;
		
		EnableVerticalSync = false;
		EnableTripleBuffering = false;
		EnableWireframe = false;
		
		GlobalTessellationFactor = 1f;
		MaxTessellationFactor = 10f;
		MaxShadowMapSize = 2048;
		ShadowCascadeCount = 1;
		SurfaceShadowSampleCount = 16;
		VolumetricSampleCount = 1f;
		AmbientOcclusionDirectionCount = 5;
		AmbientOcclusionStepCount = 4;
		DepthOfFieldQuality = 1;
	}
	
	/**
	 * Set presets for extreme.
	 */
	private void ApplyExtremePreset()
	{
		// Only this preset uses more than one MSAA sample (4) and anisotropic filtering.
		Resolution = new Resolution(1920, 1080);
		EnableWindowMode = false;
		ColorSaturation = 1f;
		MsaaSampleCount = 4;
		
		TextureFilteringMode = "anisotropic";
		MaxAfAnisotropy = 16;
		
		EnableVerticalSync = false;
		EnableTripleBuffering = false;
		EnableWireframe = false;
		
		GlobalTessellationFactor = 1f;
		MaxTessellationFactor = 15f;
		MaxShadowMapSize = 4096;
		ShadowCascadeCount = 2;
		SurfaceShadowSampleCount = 16;
		VolumetricSampleCount = 1f;
		AmbientOcclusionDirectionCount = 6;
		AmbientOcclusionStepCount = 5;
		DepthOfFieldQuality = 2;
	}
	
}

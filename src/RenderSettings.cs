using System;

public sealed class RenderSettings
{
	public string PresetName;
	public Preset Preset;
	
	public long Seed;
	public Resolution Resolution;
	public string Alignment;
	public int SampleCount;
	public bool EnableShadows;
	public bool EnableFog;
	public bool EnableBloom;
	public string FilterMode;
	public int AnisotropyLevel;
	public int MipBias;
	public float Brightness;
	public float Range;
	public int TextureSize;
	public int ShadowQuality;
	public int MaxLodLevel;
	public float Sharpness;
	public int LodStart;
	public int LodEnd;
	public int DetailLevel;
	public bool EnableVsync;
	public string Label;
	public int FrameIndex;
	public int RetryCount;
	public double TargetFrameRate;
	public bool IsPaused;
	public bool EnableAntialiasing;
	public int AntialiasLevel;
	public float Scale;
	public bool UseDynamicScale;
	public bool EnableHdr;
	public bool EnableMotionBlur;
	public bool EnableDepthOfField;
	public bool EnableSsao;
	public int Quality;
	
	public RenderSettings()
	{
		// Defaults match the Performance preset except AnisotropyLevel 16 and UseDynamicScale
		// true.
		Preset = new Preset(Preset.PresetLevel.Custom);
		PresetName = "basic";
		Seed = 0L;
		Resolution = new Resolution(1280, 720);
		Alignment = "centered";
		SampleCount = 1;
		EnableShadows = false;
		EnableFog = false;
		EnableBloom = false;
		FilterMode = "trilinear";
		AnisotropyLevel = 16;
		MipBias = 2;
		Brightness = 1f;
		Range = 10f;
		TextureSize = 2048;
		ShadowQuality = 1;
		MaxLodLevel = 16;
		Sharpness = 1f;
		LodStart = 5;
		LodEnd = 4;
		DetailLevel = 1;
		EnableAntialiasing = true;
		AntialiasLevel = 1;
		Scale = 1f;
		EnableVsync = false;
		FrameIndex = 0;
		RetryCount = 0;
		TargetFrameRate = 30.0;
		IsPaused = false;
		UseDynamicScale = true;
		Scale = 1f;
		EnableHdr = false;
		EnableMotionBlur = false;
		EnableDepthOfField = false;
		EnableSsao = false;
		Quality = 1;
	}
	
	/// <summary>
	/// Presets leave Seed, Alignment, Vsync, antialiasing, frame, HDR, blur, depth-of-field, SSAO
	/// and Quality fields as they were.
	/// </summary>
	public void ApplyPreset(Preset value)
	{
		// The preset is stored for any kind, but only Basic, Performance and Extreme overwrite
		// fields; Custom changes nothing else, and PresetName is never updated here.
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
		// Every preset turns dynamic scaling off, overriding the constructor's true.
		UseDynamicScale = false;
		Scale = 1f;
		SampleCount = 1;
		
		FilterMode = "trilinear";
		AnisotropyLevel = 16;
		
		EnableShadows = false;
		EnableFog = false;
		EnableBloom = false;
		
		Brightness = 1f;
		Range = 6f;
		TextureSize = 1024;
		ShadowQuality = 0;
		MaxLodLevel = 8;
		Sharpness = 0.75f;
		LodStart = 4;
		LodEnd = 3;
		DetailLevel = 0;
	}
	
	/**
	 * Set presets for performance.
	 */
	private void ApplyPerformancePreset()
	{
		Resolution = new Resolution(1280, 720);
		UseDynamicScale = false;
		Scale = 1f;
		SampleCount = 1;
		
		FilterMode = "trilinear";
		AnisotropyLevel = 1;
		
		EnableShadows = false;
		EnableFog = false;
		EnableBloom = false;
		
		Brightness = 1f;
		Range = 10f;
		TextureSize = 2048;
		ShadowQuality = 1;
		MaxLodLevel = 16;
		Sharpness = 1f;
		LodStart = 5;
		LodEnd = 4;
		DetailLevel = 1;
	}
	
	/**
	 * Set presets for extreme.
	 */
	private void ApplyExtremePreset()
	{
		// Only this preset uses more than one sample (4) and anisotropic filtering.
		Resolution = new Resolution(1920, 1080);
		UseDynamicScale = false;
		Scale = 1f;
		SampleCount = 4;
		
		FilterMode = "anisotropic";
		AnisotropyLevel = 16;
		
		EnableShadows = false;
		EnableFog = false;
		EnableBloom = false;
		
		Brightness = 1f;
		Range = 15f;
		TextureSize = 4096;
		ShadowQuality = 2;
		MaxLodLevel = 16;
		Sharpness = 1f;
		LodStart = 6;
		LodEnd = 5;
		DetailLevel = 2;
	}
	
}

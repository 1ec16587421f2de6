using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

/// <summary>
/// One DXGI adapter as reported by dxinfo.exe, plus a static list of the usable adapters filled by
/// Initialize.
/// </summary>
public sealed class GraphicsAdapter
{
	// Data
	private List<Resolution> m_outputs;
	private int m_dxgiAdapterIndex;
	private string m_deviceName;
	private uint m_vendorId;
	private uint m_deviceId;
	private uint m_subsysId;
	private uint m_revision;
	private uint m_dedicatedVideoMemory;
	private uint m_dedicatedSystemMemory;
	private uint m_sharedSystemMemory;
	private long m_adapterLuid;
	private FeatureLevel m_dxFeatureLevel;

	// Functions
	public GraphicsAdapter(int i, XmlNode nodeFromXML)
	{
		this.SetIndex(i);
		this.SetDescription(nodeFromXML.SelectSingleNode("Description").InnerXml);
		this.SetVendorId(Convert.ToUInt32(nodeFromXML.SelectSingleNode("VendorId").InnerXml));
		this.SetDeviceId(Convert.ToUInt32(nodeFromXML.SelectSingleNode("DeviceId").InnerXml));
		this.SetSubSystemId(Convert.ToUInt32(nodeFromXML.SelectSingleNode("SubSysId").InnerXml));
		this.SetRevision(Convert.ToUInt32(nodeFromXML.SelectSingleNode("Revision").InnerXml));
		this.SetDedicatedVideoMemory(Convert.ToUInt32(nodeFromXML.SelectSingleNode("DedicatedVideoMemory").InnerXml));
		this.SetDedicatedSystemMemory(Convert.ToUInt32(nodeFromXML.SelectSingleNode("DedicatedSystemMemory").InnerXml));
		this.SetSharedSystemMemory(Convert.ToUInt32(nodeFromXML.SelectSingleNode("SharedSystemMemory").InnerXml));
		string[] adapterLuidString = nodeFromXML.SelectSingleNode("AdapterLuid").InnerXml.Split(new [] {','});
		this.SetAdapterLuid(Convert.ToUInt32(adapterLuidString[0]) | ((long)Convert.ToUInt32(adapterLuidString[1]) << 32));
		this.SetFeatureLevel(getXmlFeatureLevel(nodeFromXML));
		this.m_outputs = getXmlOutputs(nodeFromXML);

		// Adds three fixed sizes to what the output reports; the comparer keeps each size once.
		// The list then follows the set's enumeration order, not the tool's.
		var uniqueResolutions = new HashSet<Resolution>(this.m_outputs, new ResolutionComparer());

		uniqueResolutions.Add(new Resolution(1920, 1080));
		uniqueResolutions.Add(new Resolution( 1280,  720));
		uniqueResolutions.Add(new Resolution( 1024,  600));

		this.m_outputs.Clear();
		this.m_outputs.AddRange(uniqueResolutions);
	}

	// Data
	private static List<GraphicsAdapter> s_availableAdapters = new List<GraphicsAdapter>();

	// Functions
	public static void Initialize()
	{
		// Call once: each call appends to the shared list without clearing it.
		Process p = new Process();
		p.StartInfo.FileName = "dxinfo.exe";
		p.StartInfo.Arguments = String.Empty;
		p.StartInfo.UseShellExecute = false;
		p.StartInfo.RedirectStandardOutput = true;
		p.StartInfo.CreateNoWindow = true;
		p.Start();
		// Read all output before WaitForExit; waiting first can block both processes once the
		// redirected pipe fills.
		string output = p.StandardOutput.ReadToEnd();

		const string endMarker = "</GraphicsDeviceCaps>";
		// Text after the closing tag is cut off so LoadXml sees one document. Without the marker
		// the whole output is parsed.
		int endMarkerIndex = output.IndexOf(endMarker);
		if (endMarkerIndex > 0)
		{
			output = output.Substring(0, endMarkerIndex + endMarker.Length);
		}

		p.WaitForExit();
		p.Close();
		XmlDocument xDoc = new XmlDocument();
		// No resolver, so DTDs or external entities in the output are not fetched.
		xDoc.XmlResolver = null;
		xDoc.LoadXml(output);
		
		XmlNodeList nodes = xDoc.SelectNodes("//Adapter");
		if (nodes.Count == 0)
		{
			throw new Exception( "No DXGI adapters found." );
		}
		// Counts every Adapter node, skipped ones too, so an index is the node's position in the
		// tool's full list.
		int nodeCounter = 0;
		foreach (XmlNode adapterXmlNode in nodes)
		{
			if (adapterXmlNode.SelectNodes("Output").Count > 0)
			{
				s_availableAdapters.Add(new GraphicsAdapter(nodeCounter, adapterXmlNode));
			}
			nodeCounter++;
		}

		if( s_availableAdapters.Count == 0 )
		{
			throw new Exception( "No DXGI adapters with output found." );
		}

		// Descending feature level, so the loop below always keeps index 0, the highest level,
		// even below 11. Example: 10.1 and 9.3 leave only 10.1.
		s_availableAdapters.Sort(CompareByFeatureLevelDifference);

		//Remove feature levels prior to DX11
		for (int aAdapterIndex = s_availableAdapters.Count - 1; aAdapterIndex > 0; aAdapterIndex--)
		{
			if (s_availableAdapters[aAdapterIndex].GetFeatureLevel().GetFeatureLevelMajor() < 11)
			{
				s_availableAdapters.RemoveAt(aAdapterIndex);
			}
		}

		// sort by adapter index
		s_availableAdapters.Sort(CompareByIndex);
	}

	/// <summary>
	/// Returns the shared list itself; caller changes affect every later lookup.
	/// </summary>
	public static List<GraphicsAdapter> GetInstances()
	{
		if (s_availableAdapters.Count == 0)
		{
			throw new Exception("GraphicsDeviceCaps used before initialization.");
		}
		return s_availableAdapters;
	}
	
	public static GraphicsAdapter GetBestInstance()
	{
		if (s_availableAdapters.Count == 0)
		{
			throw new Exception("GraphicsDeviceCaps not initialized when BestInstance is requested.");
		}

		// Sorts a copy so the shared list keeps index order. List.Sort is not stable, so among
		// equal levels the adapter returned is not fixed.
		List<GraphicsAdapter> result = new List<GraphicsAdapter>( s_availableAdapters );
		result.Sort(CompareByFeatureLevel);
		return result[0];
	}

	public int GetIndex()
	{
		return m_dxgiAdapterIndex;
	}

	private void SetIndex(int value)
	{
		m_dxgiAdapterIndex = value;
	}

	public string GetDescription()
	{
		return m_deviceName;
	}

	private void SetDescription(string value)
	{
		m_deviceName = value;
	}

	public uint GetVendorId()
	{
		return m_vendorId;
	}

	private void SetVendorId(uint value)
	{
		m_vendorId = value;
	}

	public uint GetDeviceId()
	{
		return m_deviceId;
	}

	private void SetDeviceId(uint value)
	{
		m_deviceId = value;
	}

	public uint GetSubSystemId()
	{
		return m_subsysId;
	}

	private void SetSubSystemId(uint value)
	{
		m_subsysId = value;
	}

	public uint GetRevision()
	{
		return m_revision;
	}

	private void SetRevision(uint value)
	{
		m_revision = value;
	}

	public uint GetDedicatedVideoMemory()
	{
		return m_dedicatedVideoMemory;
	}

	private void SetDedicatedVideoMemory(uint value)
	{
		m_dedicatedVideoMemory = value;
	}

	public uint GetDedicatedSystemMemory()
	{
		return m_dedicatedSystemMemory;
	}

	private void SetDedicatedSystemMemory(uint value)
	{
		m_dedicatedSystemMemory = value;
	}

	public uint GetSharedSystemMemory()
	{
		return m_sharedSystemMemory;
	}

	private void SetSharedSystemMemory(uint value)
	{
		m_sharedSystemMemory = value;
	}

	public long GetAdapterLuid()
	{
		return m_adapterLuid;
	}

	private void SetAdapterLuid(long value)
	{
		m_adapterLuid = value;
	}

	public FeatureLevel GetFeatureLevel()
	{
		return m_dxFeatureLevel;
	}

	private void SetFeatureLevel(FeatureLevel value)
	{
		m_dxFeatureLevel = value;
	}

	public List<Resolution> GetResolutions()
	{
		return m_outputs;
	}

	/// <summary>
	/// Expects "major.minor"; "11.0" gives 11 and 0. A missing part throws.
	/// </summary>
	private static FeatureLevel getXmlFeatureLevel(XmlNode node)
	{
		string aFeatureLevelStr = node.SelectSingleNode("DxFeatureLevel").InnerXml;

		string[] featureLevels = aFeatureLevelStr.Split('.');

		return new FeatureLevel(Convert.ToInt32(featureLevels[0]), Convert.ToInt32(featureLevels[1]));
	}

	private static List<Resolution> getXmlOutputs(XmlNode node)
	{
		if (node == null)
		{
			return new List<Resolution>();
		}

		XmlNodeList aOutputList;
		List<Resolution> aList;
		try
		{
			aOutputList = node.SelectNodes("Output");

			if (aOutputList.Count == 0)
			{
				// node has no child nodes named "Output"
				return new List<Resolution>();
			}

			// Only the first Output's modes are used; each Mode holds "width,height".
			XmlNodeList aOutputChildList = aOutputList[0].SelectNodes("Mode");

			var uniqueResolutions = new HashSet<Resolution>(new ResolutionComparer());

			foreach (XmlNode aChild in aOutputChildList)
			{
				string[] aWidthAndHeight = aChild.InnerXml.Split(',');

				uniqueResolutions.Add(new Resolution(Convert.ToInt32(aWidthAndHeight[0]), Convert.ToInt32(aWidthAndHeight[1])));
			}
			
			aList = new List<Resolution>(uniqueResolutions);
		}
		catch (XmlException)
		{
			aList = new List<Resolution>();
		}

		return aList;
	}

	/// <summary>
	/// Descending major, then minor: 11.0 sorts before 10.1.
	/// </summary>
	private static int CompareByFeatureLevelDifference(GraphicsAdapter a, GraphicsAdapter b)
	{
		if (a.GetFeatureLevel().GetFeatureLevelMajor() != b.GetFeatureLevel().GetFeatureLevelMajor())
		{
			return b.GetFeatureLevel().GetFeatureLevelMajor() - a.GetFeatureLevel().GetFeatureLevelMajor();
		}

		if (a.GetFeatureLevel().GetFeatureLevelMinor() != b.GetFeatureLevel().GetFeatureLevelMinor())
		{
			return b.GetFeatureLevel().GetFeatureLevelMinor() - a.GetFeatureLevel().GetFeatureLevelMinor();
		}

		return 0;
	}

	private static int CompareByIndex(GraphicsAdapter a, GraphicsAdapter b)
	{
		return a.GetIndex() - b.GetIndex();
	}

	private static int CompareByFeatureLevel(GraphicsAdapter a, GraphicsAdapter b)
	{
		if (a.GetFeatureLevel().GetFeatureLevelMajor() != b.GetFeatureLevel().GetFeatureLevelMajor())
		{
			if (a.GetFeatureLevel().GetFeatureLevelMajor() < b.GetFeatureLevel().GetFeatureLevelMajor())
			{
				return 1;
			}
			else
			{
				return -1;
			}
		}

		if (a.GetFeatureLevel().GetFeatureLevelMinor() != b.GetFeatureLevel().GetFeatureLevelMinor())
		{
			if (a.GetFeatureLevel().GetFeatureLevelMinor() < b.GetFeatureLevel().GetFeatureLevelMinor())
			{
				return 1;
			}
			else
			{
				return -1;
			}
		}

		return 0;
	}
}

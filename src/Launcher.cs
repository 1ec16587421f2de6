using System;
using System.IO;
using System.Reflection;

internal sealed partial class Launcher
{
	// Functions
	public Launcher(string[] args)
	{
		licenseStore = new LicenseStore();
		resultFile = new ResultFile();
		activeTestIndex = -1;

		m_pRunnerMessageId = 1U;
		m_enablePublicSubmit = true;

		// Runs the adapter probe first; it throws when no adapter with an output is found, so no
		// launcher is built then.
		GraphicsAdapter.Initialize();
		Assembly exe = Assembly.GetExecutingAssembly();
		// The assembly must carry AssemblyFileVersionAttribute; otherwise aAttribute is null and
		// the next line throws.
		AssemblyFileVersionAttribute aAttribute = Attribute.GetCustomAttribute(exe, typeof(AssemblyFileVersionAttribute)) as AssemblyFileVersionAttribute;
		this.m_versionStr = aAttribute.Version;
		this.m_executablePath = Path.GetDirectoryName(Path.GetFullPath(exe.Location));

		m_valueBag = ChecksumFactory.CreateValueBag();
		// Must initialize before GetResultsBinVersion below feeds the result poster.
		m_valueBag.Initialize();
		
		m_resultPoster = new ResultPoster(aAttribute.Version, m_valueBag.GetResultsBinVersion());
		
		this.parseCmdLine(args);
	}

	// Data
	private bool m_build_product_key;
	private string m_build_product_key_product_code;
	private bool m_help;
	private LicenseStore licenseStore;
	private ResultPoster m_resultPoster;
	private IValueBag m_valueBag;
	private ResultFile resultFile;
	private string m_versionStr;
	private string m_executablePath;
	private string m_build_product_key_copies;
	private bool m_list_presets;
	private bool m_show_preset_params;
	private string m_preset_name;
	private bool m_show_workloads;
	private int activeTestIndex;
	private uint m_pRunnerMessageId;
	private bool m_enablePublicSubmit;
	private string m_build_product_key_serial_no;
	private string m_workload_name;
	private string m_setName;
	private bool m_xml_output;
	private bool m_isGraphicTest;
}

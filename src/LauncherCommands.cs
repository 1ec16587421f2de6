/*
 * Parses the launcher's command line and carries out one action: printing usage, listing presets,
 * showing a preset's settings, listing sets and workloads, printing product keys, or running the
 * benchmark. parseCmdLine records only the first problem in m_cmdLineError, and Run checks that
 * before anything else. runBenchmark reads the license, builds render settings from the preset,
 * waits for system info, opens a log session and writes the run configuration. It then drives
 * WorkloadRunner until it is idle, and builds, saves, prints and optionally submits the report.
 * Its outcome becomes the process exit code through Main.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

internal sealed partial class Launcher
{
	// Functions
	public static int Main(string[] args)
	{
		// Exit code 0 when Run returns true and 1 otherwise; the help and listing actions always
		// count as success.
		return new Launcher(args).Run() ? 0 : 1;
	}

	public bool Run()
	{
		// A parse error prints its message and the usage text and fails the run before any flag is
		// looked at.
		if (m_cmdLineError != null)
		{
			Console.WriteLine(m_cmdLineError);
			help();
			return false;
		}
		// Flags are tested in this order and only the first one set acts, so "--help
		// --list-presets" prints only the usage text.
		if (m_help)
		{
			help();
		}
		else if (m_list_presets)
		{
			listPresets();
		}
		else if (m_show_preset_params)
		{
			showPresetParams();
		}
		else if (m_show_workloads)
		{
			showWorkloads();
		}
		else if (m_build_product_key)
		{
			buildProductKeys();
		}
		else
		{
			// The benchmark runs only when no informational flag is set, and only then can Run
			// return false after a clean parse.
			return runBenchmark();
		}
		return true;
	}

	private void parseCmdLine(string[] args)
	{
		// The loop condition stops at the first error, so arguments after a bad one are never
		// read.
		for (int i = 0; i < args.Length && m_cmdLineError == null; i++)
		{
			switch (args[i])
			{
				case "-h":
				case "--help":
					m_help = true;
					break;
				case "--list-presets":
					m_list_presets = true;
					break;
				// --show-preset and --preset write the same name field, so whichever comes later
				// on the line wins.
				case "--show-preset":
					m_show_preset_params = true;
					m_preset_name = optionValue(args, ref i);
					break;
				case "--preset":
					m_preset_name = optionValue(args, ref i);
					break;
				case "--show-workloads":
					m_show_workloads = true;
					break;
				case "--set":
					m_setName = optionValue(args, ref i);
					break;
				case "--workload":
					m_workload_name = optionValue(args, ref i);
					break;
				case "--xml":
					m_xml_output = true;
					break;
				case "--no-submit":
					m_enablePublicSubmit = false;
					break;
				// The three values are taken from the next three arguments in order; they are
				// checked only after the loop ends.
				case "--build-product-key":
					m_build_product_key = true;
					m_build_product_key_product_code = optionValue(args, ref i);
					m_build_product_key_copies = optionValue(args, ref i);
					m_build_product_key_serial_no = optionValue(args, ref i);
					break;
				// Any argument not matched above, including a stray value, is an error.
				default:
					m_cmdLineError = "Unknown option: " + args[i];
					break;
			}
		}

		int copies;
		long serial;
		// Validation runs only after a clean parse, and the else-if chain reports only the first
		// failing check.
		if (m_cmdLineError != null)
			return;
		// Preset names must equal a level's Value() exactly, as findPreset compares with plain
		// string equality.
		if (m_preset_name != null && findPreset(m_preset_name) == null)
			m_cmdLineError = "Unknown preset: " + m_preset_name;
		else if (m_setName != null && !selectSet(new ExclusiveOptions(), m_setName))
			m_cmdLineError = "Unknown set: " + m_setName;
		else if (m_workload_name != null && !selectSet(new ExclusiveOptions(), m_workload_name))
			m_cmdLineError = "Unknown workload: " + m_workload_name;
		else if (m_build_product_key && (m_build_product_key_product_code.Split('-').Length != 2
			|| !int.TryParse(m_build_product_key_copies, NumberStyles.None, CultureInfo.InvariantCulture, out copies)
			|| !long.TryParse(m_build_product_key_serial_no, NumberStyles.None, CultureInfo.InvariantCulture, out serial)))
			m_cmdLineError = "--build-product-key takes PRODUCT-TYPE COPIES SERIAL, such as 3D11-PRO 10 1000";
	}

	/// <summary>
	/// Advances i past the value so the main loop skips it; at the end of the arguments it records
	/// an error and returns an empty string, so callers still get a non-null value.
	/// </summary>
	private string optionValue(string[] args, ref int i)
	{
		if (i + 1 < args.Length)
			return args[++i];
		m_cmdLineError = "Missing value for " + args[i];
		return string.Empty;
	}

	private void help()
	{
		Console.WriteLine("Usage: Launcher.exe [options]");
		Console.WriteLine("Runs the graphics, physics and combined tests, scores them, saves the result and submits it.");
		Console.WriteLine("  -h, --help                 this text");
		Console.WriteLine("  --list-presets             the preset names");
		Console.WriteLine("  --show-preset NAME         the settings a preset writes");
		Console.WriteLine("  --show-workloads           the test sets and their workloads");
		Console.WriteLine("  --preset NAME              the preset to run (performance by default)");
		Console.WriteLine("  --set NAME                 run only this set");
		Console.WriteLine("  --workload NAME            run only the set holding this workload");
		Console.WriteLine("  --xml                      print XML instead of text");
		Console.WriteLine("  --no-submit                keep the result off the result service");
		Console.WriteLine("  --build-product-key PRODUCT-TYPE COPIES SERIAL");
		Console.WriteLine("                             print COPIES product keys for ids from SERIAL on");
	}

	/// <summary>
	/// Tries a Preset for each enum level and returns the first whose Value() equals the name;
	/// levels with an empty Value() never match, and null comes back when nothing does.
	/// </summary>
	private static Preset findPreset(string name)
	{
		foreach (Preset.PresetLevel level in Enum.GetValues(typeof(Preset.PresetLevel)))
		{
			Preset preset = new Preset(level);
			if (preset.Value() != string.Empty && preset.Value() == name)
				return preset;
		}
		return null;
	}

	/// <summary>
	/// Prints the same Value() text that findPreset matches, so every printed name is accepted by
	/// --preset.
	/// </summary>
	private void listPresets()
	{
		foreach (Preset.PresetLevel level in Enum.GetValues(typeof(Preset.PresetLevel)))
		{
			if (new Preset(level).Value() != string.Empty)
				Console.WriteLine(new Preset(level).Value());
		}
	}

	private void showPresetParams()
	{
		// The name was already validated in parseCmdLine, so findPreset finds a preset here; it is
		// applied to fresh default settings.
		RenderSettings settings = new RenderSettings();
		settings.ApplyPreset(findPreset(m_preset_name));
		XmlDocument doc = new XmlDocument();
		XmlElement root = doc.CreateElement("preset");
		doc.AppendChild(root);
		// The writer returns an element of setting rows, each with name and value children; the
		// text form prints each row as "name = value".
		XmlElement rows = new BenchmarkConfigWriter().AppendSettings(root, settings, null, m_valueBag);
		if (m_xml_output)
		{
			Console.WriteLine(XElement.Parse(rows.OuterXml));
			return;
		}
		foreach (XmlNode row in rows.SelectNodes("setting"))
		{
			Console.WriteLine(row["name"].InnerText + " = " + row["value"].InnerText);
		}
	}

	private void showWorkloads()
	{
		ExclusiveOptions all = new ExclusiveOptions();
		// Every set, including the demo, is switched on so the listing covers all of them, unlike
		// chosenSets, whose default leaves the demo out.
		all.GraphicsTest1 = all.GraphicsTest2 = all.GraphicsTest3 = all.GraphicsTest4 = all.PhysicsTest = all.CombinedTest = all.Demo = true;
		XmlDocument doc = new BenchmarkConfigWriter().BuildDocument(new RenderSettings(), all, m_valueBag);
		if (m_xml_output)
		{
			Console.WriteLine(XElement.Parse(doc.SelectSingleNode("/benchmark/sets").OuterXml));
			return;
		}
		foreach (XmlNode set in doc.SelectNodes("/benchmark/sets/set"))
		{
			Console.WriteLine(set["name"].InnerText);
			foreach (XmlNode workload in set.SelectNodes("workloads/workload"))
			{
				// The binary shown is the value of the workload's setting whose name is
				// ConfigKeys.Binary.
				XmlNode binary = workload.SelectSingleNode("settings/setting[name='" + ConfigKeys.Binary + "']/value");
				Console.WriteLine("  " + workload["name"].InnerText + " (" + binary.InnerText + ")");
			}
		}
	}

	private void buildProductKeys()
	{
		// The earlier checks in parseCmdLine make these splits and parses succeed: "3D11-PRO 3
		// 1000" prints the keys for product "3D11", type "PRO", ids 1000, 1001 and 1002.
		string[] codes = m_build_product_key_product_code.Split('-');
		long serial = long.Parse(m_build_product_key_serial_no, CultureInfo.InvariantCulture);
		for (int i = 0; i < int.Parse(m_build_product_key_copies, CultureInfo.InvariantCulture); i++)
		{
			Console.WriteLine(new ProductKey(codes[0], codes[1], serial + i));
		}
	}

	/// <summary>
	/// A set or workload name as BenchmarkConfigWriter writes it; each set's one workload shares its
	/// name.
	/// </summary>
	private static bool selectSet(ExclusiveOptions options, string name)
	{
		// Compares the name with each set constant in turn and sets the one matching flag; an
		// unknown name returns false and leaves the options untouched.
		if (name == SettingKeys.GraphicsTest1Name) options.GraphicsTest1 = true;
		else if (name == SettingKeys.GraphicsTest2Name) options.GraphicsTest2 = true;
		else if (name == SettingKeys.GraphicsTest3Name) options.GraphicsTest3 = true;
		else if (name == SettingKeys.GraphicsTest4Name) options.GraphicsTest4 = true;
		else if (name == SettingKeys.PhysicsTestName) options.PhysicsTest = true;
		else if (name == SettingKeys.CombinedTestName) options.CombinedTest = true;
		else if (name == SettingKeys.DemoKey) options.Demo = true;
		else return false;
		return true;
	}

	private ExclusiveOptions chosenSets()
	{
		// --set and --workload are both applied, so they can select two sets; with neither given,
		// all six tests run but not the demo.
		ExclusiveOptions options = new ExclusiveOptions();
		if (m_setName != null)
			selectSet(options, m_setName);
		if (m_workload_name != null)
			selectSet(options, m_workload_name);
		if (!options.HasAnyOption())
			options.GraphicsTest1 = options.GraphicsTest2 = options.GraphicsTest3 = options.GraphicsTest4 = options.PhysicsTest = options.CombinedTest = true;
		return options;
	}

	/// <summary>
	/// A row in the name and value layout that ConfigStore reads back.
	/// </summary>
	private static XElement setting(string name, string value)
	{
		return new XElement("setting", new XElement("name", name), new XElement("value", value));
	}

	private bool runBenchmark()
	{
		// The license's Edition feature, when present and not empty, replaces the default edition
		// in the settings.
		licenseStore.ReadDocument(licenseStore.ReadProductKey());
		RenderSettings settings = new RenderSettings();
		string edition = licenseStore.FindValue("Edition");
		if (!string.IsNullOrEmpty(edition))
			settings.Edition = edition;
		// Without --preset the run uses the preset whose name is "performance".
		Preset preset = findPreset(m_preset_name ?? "performance");
		settings.ApplyPreset(preset);
		// The adapter's LUID goes into the settings, and the same adapter object goes into the run
		// report later.
		GraphicsAdapter adapter = GraphicsAdapter.GetBestInstance();
		settings.DxgiAdapterLuid = adapter.GetAdapterLuid();

		// Collection runs in the background and is polled every 100 ms until it finishes, because
		// the config writer and the report read m_valueBag.
		m_valueBag.BeginCollect();
		while (m_valueBag.IsCollecting)
			Thread.Sleep(100);

		IReportQueue logger = new Logger();
		logger.Subscribe(delegate(object sender, TextEventArgs e) { Console.WriteLine(e.GetText()); });
		// The log session lives under the local application data folder in Launcher\results,
		// stamped with the local start time in an invariant yyyy-MM-dd_HH-mm-ss form.
		string results = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Launcher", "results");
		logger.BeginSession(results, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture), "run.log", false, 10, new StatusFormatter());

		XElement config = XmlConverter.ToXElement(new BenchmarkConfigWriter().BuildDocument(settings, chosenSets(), m_valueBag));
		// Rows added for this run: the executable folder, which ConfigStore.GetPath uses to
		// resolve relative paths, the log directory as both log paths, and the window message id.
		config.Element("settings").Add(setting(ConfigKeys.BaseBinaryPath, m_executablePath),
			setting(ConfigKeys.BaseLogPath, logger.LogDirectory),
			setting(ConfigKeys.LogPath, logger.LogDirectory),
			setting(ConfigKeys.WindowMessageId, m_pRunnerMessageId.ToString(CultureInfo.InvariantCulture)));

		// The configuration is set before Start; one subscriber prints set progress, the other
		// forwards each status to the log session.
		IEventBus runner = new WorkloadRunner();
		runner.SetConfiguration(config);
		runner.Subscribe(onStatus);
		runner.Subscribe(delegate(object sender, LogSource source) { logger.LogStatus(source); });
		runner.Start();
		// Polled every 100 ms until the runner is no longer busy.
		while (runner.IsBusy)
			Thread.Sleep(100);

		// The report is built from the preset, the runner's result, the scores and the run
		// details, then saved as 3dmark11_result.xml in the log directory.
		BenchmarkReport report = new BenchmarkReport();
		report.Preset(preset);
		report.AppendFragment(runner.GetResult().ToString());
		report.AppendScores(preset);
		report.BuildRunReport(m_versionStr, m_executablePath, InstallStore.ComputeKeyHash(), preset, adapter, m_valueBag, CultureInfo.CurrentCulture.Name, "console");
		report.SaveToFile(Path.Combine(logger.LogDirectory, "3dmark11_result.xml"));

		// The poster is loaded before printing because printScores reads every value from it;
		// --xml prints the transformed document instead.
		m_resultPoster.LoadResult(report.GetDocument(), m_valueBag);
		if (m_xml_output)
		{
			resultFile.ApplyTransform(report.GetDocument());
			Console.WriteLine(XElement.Parse(resultFile.Document().OuterXml));
		}
		else
		{
			printScores();
		}

		// A failed submission is only printed, so it leaves the exit status unchanged; --no-submit
		// skips submitting altogether.
		if (m_enablePublicSubmit)
		{
			try
			{
				m_resultPoster.SubmitToMainServer();
			}
			catch (Exception e)
			{
				Console.WriteLine("Submitting the result failed: " + e.Message);
			}
		}
		logger.EndSession();

		// Success needs at least one status element under config, each with a code attribute of
		// "0"; with none, the run counts as failed.
		return config.Descendants("status").Any() && config.Descendants("status").All(status => (string)status.Attribute("code") == "0");
	}

	private void onStatus(object sender, LogSource source)
	{
		// Only WorkSetBegin events print anything; CurrentSet counts from 1, so set 2 of 6 prints
		// "Test 2 of 6: name".
		if (source.EventType == LogSource.DisplayTarget.WorkSetBegin)
		{
			activeTestIndex = source.CurrentSet - 1;
			m_isGraphicTest = new[] { SettingKeys.GraphicsTest1Name, SettingKeys.GraphicsTest2Name, SettingKeys.GraphicsTest3Name, SettingKeys.GraphicsTest4Name }.Contains(source.WorkSetName);
			Console.WriteLine("Test {0} of {1}: {2}{3}", activeTestIndex + 1, source.WorkSetCount, source.WorkSetName, m_isGraphicTest ? " (graphics)" : string.Empty);
		}
	}

	private void printScores()
	{
		// Every value printed here comes from the result loaded into m_resultPoster in
		// runBenchmark.
		Console.WriteLine("Preset:          " + m_resultPoster.PresetName());
		Console.WriteLine("Score:           " + m_resultPoster.OverallScore());
		Console.WriteLine("Graphics score:  " + m_resultPoster.GraphicsScore());
		Console.WriteLine("Physics score:   " + m_resultPoster.PhysicsScore());
		Console.WriteLine("Combined score:  " + m_resultPoster.CombinedScore());
		Console.WriteLine("Graphics test 1: " + m_resultPoster.GraphicsTest1FPS() + " fps");
		Console.WriteLine("Graphics test 2: " + m_resultPoster.GraphicsTest2FPS() + " fps");
		Console.WriteLine("Graphics test 3: " + m_resultPoster.GraphicsTest3FPS() + " fps");
		Console.WriteLine("Graphics test 4: " + m_resultPoster.GraphicsTest4FPS() + " fps");
		Console.WriteLine("Physics test:    " + m_resultPoster.PhysicsTestFPS() + " fps");
		Console.WriteLine("Combined test:   " + m_resultPoster.CombinedTestFPS() + " fps");
		Console.WriteLine("Processor:       " + m_resultPoster.CpuName());
		Console.WriteLine("Finished:        " + m_resultPoster.FinishTime());
	}

	// Data
	private string m_cmdLineError;
}

// Stand-in for the system-information component that SystemInfoHost and SystemInfoClient wrap (the
// fmsi_interop COM types). It has only the members the two wrappers call and reports this machine
// from /proc, /sys and /etc/os-release. Under Mono the wrappers never reach it: they marshal
// through WPF's Dispatcher.Invoke, which Mono does not implement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace fmsi_interop
{
    public interface IFuturemarkSystemInfo2
    {
        void collect(string options);
        void getXML(out string xml);
        void getXMLStyled(out string xml, string xsltFile);
    }

    public interface IFuturemarkSystemInfo3
    {
        void collect();
        void getUTF8XML(out byte[] xml);
        void getGuid(out string guid);
    }

    public interface IFuturemarkSystemInfoVersion
    {
        void getXMLVersion(out string version);
        void getBinVersion(out string version);
    }

    public interface IFuturemarkSystemInfoMultiGPU
    {
        void getMultiGPUCount(out uint count);
    }

    public interface IFuturemarkSystemInfoQuery
    {
        void getCPUName(out string name);
        void getCPUVendor(out string vendor);
        void getGPUName(out string name);
        void getOS(out string os);
        void getMemory(out ulong bytes);
    }

    public interface IFuturemarkSystemInfoLegacyQuery
    {
        void getCPUMaxClock(uint cpu, uint core, out ulong mhz);
        void getCPUIdleClock(uint cpu, uint core, out ulong mhz);
        void getGPUEngineClock(uint gpu, out ulong mhz);
        void getGPUMemoryClock(uint gpu, out ulong mhz);
        void updateCPU();
        void updateGPU();
        void updateApplications();
        void updateProcesses();
    }

    public interface IFuturemarkSystemInfoQueryStorage
    {
        void getStorageInfo(out string xml);
    }

    public interface IFuturemarkSystemInfoMonitoring
    {
        void beginMonitoring(int level);
        void pauseMonitoring(byte pause);
        void monitoringMark(long id);
        void endMonitoring();
    }

    [Guid("F9C82199-B002-41B4-8B00-0F1ECA89425F")]
    public class FuturemarkSystemInfo : IFuturemarkSystemInfo2, IFuturemarkSystemInfo3, IFuturemarkSystemInfoVersion,
        IFuturemarkSystemInfoMultiGPU, IFuturemarkSystemInfoQuery, IFuturemarkSystemInfoLegacyQuery,
        IFuturemarkSystemInfoQueryStorage, IFuturemarkSystemInfoMonitoring
    {
        private XElement collected = new XElement("SystemInfo");
        private Dictionary<string, string> cpu = new Dictionary<string, string>();
        private List<XElement> monitoring;

        public FuturemarkSystemInfo()
        {
            updateCPU();
        }

        public void collect(string options)
        {
            collect();
        }

        public void collect()
        {
            updateCPU();
            string name, vendor, gpu, os, storage;
            ulong memory, maxClock;
            getCPUName(out name); getCPUVendor(out vendor); getCPUMaxClock(0, 0, out maxClock);
            getGPUName(out gpu); getOS(out os); getMemory(out memory); getStorageInfo(out storage);
            collected = new XElement("SystemInfo",
                new XElement("Guid", Guid.NewGuid().ToString().ToUpperInvariant()),
                new XElement("CPU", new XElement("Name", name), new XElement("Vendor", vendor), new XElement("MaxClock", maxClock)),
                new XElement("GPU", new XElement("Name", gpu)),
                new XElement("OS", os),
                new XElement("Memory", memory),
                XElement.Parse(storage),
                monitoring == null ? null : new XElement("Monitoring", monitoring));
        }

        public void getXML(out string xml) { xml = collected.ToString(); }

        public void getXMLStyled(out string xml, string xsltFile)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(xsltFile);
            StringWriter output = new StringWriter();
            transform.Transform(collected.CreateReader(), null, output);
            xml = output.ToString();
        }

        public void getUTF8XML(out byte[] xml) { xml = Encoding.UTF8.GetBytes(collected.ToString()); }
        public void getGuid(out string guid) { guid = (string)collected.Element("Guid") ?? string.Empty; }
        public void getXMLVersion(out string version) { version = "1.0"; }
        public void getBinVersion(out string version) { version = typeof(FuturemarkSystemInfo).Assembly.GetName().Version.ToString(); }

        public void getMultiGPUCount(out uint count)
        {
            count = (uint)(Directory.Exists("/sys/class/drm") ? Directory.GetDirectories("/sys/class/drm", "card*").Count(d => !Path.GetFileName(d).Contains("-")) : 0);
        }

        public void getCPUName(out string name)
        {
            name = Cpu("model name") ?? ("CPU implementer " + Cpu("CPU implementer") + " part " + Cpu("CPU part"));
        }

        public void getCPUVendor(out string vendor) { vendor = Cpu("vendor_id") ?? Cpu("CPU implementer") ?? string.Empty; }

        public void getGPUName(out string name)
        {
            string uevent = "/sys/class/drm/card0/device/uevent";
            name = File.Exists(uevent) ? File.ReadAllLines(uevent).Where(l => l.StartsWith("PCI_ID=") || l.StartsWith("DRIVER=")).LastOrDefault() ?? string.Empty : string.Empty;
        }

        public void getOS(out string os)
        {
            os = File.ReadAllLines("/etc/os-release").Where(l => l.StartsWith("PRETTY_NAME=")).Select(l => l.Substring(12).Trim('"')).FirstOrDefault() ?? Environment.OSVersion.ToString();
        }

        public void getMemory(out ulong bytes)
        {
            string total = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            bytes = ulong.Parse(total.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        }

        public void getCPUMaxClock(uint cpuIndex, uint core, out ulong mhz) { mhz = Frequency(core, "cpuinfo_max_freq"); }
        public void getCPUIdleClock(uint cpuIndex, uint core, out ulong mhz) { mhz = Frequency(core, "scaling_cur_freq"); }
        public void getGPUEngineClock(uint gpu, out ulong mhz) { mhz = 0; }
        public void getGPUMemoryClock(uint gpu, out ulong mhz) { mhz = 0; }

        /// <summary>
        /// Reads the first processor's block of /proc/cpuinfo.
        /// </summary>
        public void updateCPU()
        {
            cpu = File.ReadAllLines("/proc/cpuinfo").TakeWhile(l => l.Trim() != string.Empty).Where(l => l.Contains(":"))
                .GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim()).ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim());
        }

        public void updateGPU() { }
        public void updateApplications() { }
        public void updateProcesses() { }

        /// <summary>
        /// The disks under /sys/block, with their partitions and where they are mounted.
        /// </summary>
        public void getStorageInfo(out string xml)
        {
            string[] mounts = File.ReadAllLines("/proc/mounts");
            XElement info = new XElement("Storage_Info");
            foreach (string disk in Directory.GetDirectories("/sys/block").Select(Path.GetFileName).Where(d => !d.StartsWith("loop") && !d.StartsWith("ram")))
            {
                string model = "/sys/block/" + disk + "/device/model";
                XElement drive = new XElement("Drive",
                    new XElement("Caption", File.Exists(model) ? File.ReadAllText(model).Trim() : disk),
                    new XElement("DeviceID", "/dev/" + disk));
                foreach (string part in Directory.GetDirectories("/sys/block/" + disk, disk + "*").Select(Path.GetFileName).DefaultIfEmpty(disk))
                {
                    drive.Add(new XElement("Partition", new XElement("DeviceID", "/dev/" + part),
                        mounts.Where(m => m.StartsWith("/dev/" + part + " ")).Select(m => new XElement("LogicalDisk", new XElement("DeviceID", m.Split(' ')[1])))));
                }
                info.Add(drive);
            }
            xml = info.ToString();
        }

        public void beginMonitoring(int level) { monitoring = new List<XElement> { new XElement("Begin", level) }; }
        public void pauseMonitoring(byte pause) { monitoring.Add(new XElement(pause == 1 ? "Pause" : "Resume", DateTime.Now.ToString("o"))); }
        public void monitoringMark(long id) { monitoring.Add(new XElement("Mark", id)); }
        public void endMonitoring() { monitoring.Add(new XElement("End", DateTime.Now.ToString("o"))); }

        private string Cpu(string field)
        {
            string value;
            return cpu.TryGetValue(field, out value) ? value : null;
        }

        private static ulong Frequency(uint core, string file)
        {
            string path = "/sys/devices/system/cpu/cpu" + core + "/cpufreq/" + file;
            return File.Exists(path) ? ulong.Parse(File.ReadAllText(path).Trim()) / 1000 : 0;
        }
    }
}

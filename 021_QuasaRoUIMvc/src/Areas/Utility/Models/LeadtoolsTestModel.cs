/*
 * Collects settings and timing samples for a page that compares ways of reading images: LEADTOOLS
 * and GDI decoding over file, Azure, memory and buffered streams, plus the Azure blob download.
 * ImageStats holds one ValueStats per read method for an image, and each ValueStats keeps raw
 * samples and a mean computed only when needed. LeadtoolsTestModel carries the selected images,
 * which tests to run, the iteration count, collected telemetry and host details: processor clock
 * speed read through WMI and the process working set.
 */
using QuasaRo.Core.Telemetry;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    /// <summary>
    /// Per-image record. Name and FileSize identify the image, and each ValueStats field gathers
    /// the samples for one way of reading or downloading it.
    /// </summary>
    public class ImageStats
    {
        public string Name;
        public long FileSize;
        public ValueStats LeadtoolsReadUsingFileStream = new ValueStats();
        public ValueStats LeadtoolsReadUsingAzureStream = new ValueStats();
        public ValueStats LeadtoolsReadUsingMemoryStreamBuffer = new ValueStats();
        public ValueStats LeadtoolsReadUsingBufferStream = new ValueStats();
        public ValueStats DownloadAzureBlob = new ValueStats();
        public ValueStats LeadtoolsReadImageFromMemory = new ValueStats();
        public ValueStats GdiReadImageFromMemory = new ValueStats();
    }

    public class ValueStats
    {
        private long? _average;
        /// <summary>
        /// The mean is computed on first read and cached in _average until Add clears it. With no
        /// samples it is 0, and the cast truncates toward zero, so samples 3 and 4 give 3.
        /// </summary>
        public long Average
        {
            get
            {
                if (!_average.HasValue)
                {
                    if(_values.Count == 0)
                        _average = 0;
                    else
                        _average = (long)_values.Average();
                }
                return _average.Value;
            }
        }
        public void Add(long val)
        {
            _values.Add(val);
            _average = null;
        }

        private readonly List<long> _values = new List<long>();

    }

    public class LeadtoolsTestModel
    {
        public IList<ITelemetry> Telemetry { get; set; }

        public IList<ImageStats> ImageStats
        {
            get { return _imageStats; }
        }

        public string CpuSpeed { get; }

        /// <summary>
        /// Converts Environment.WorkingSet from bytes to whole megabytes by integer division:
        /// 157,286,400 bytes gives 150 Mb.
        /// </summary>
        public string MemoryWorkingSet => ((int) (System.Environment.WorkingSet/1024/1024)) + " Mb";

        /// <summary>
        /// A fixed list of image file names is offered for selection; SelectedImages starts empty
        /// and holds the chosen subset.
        /// </summary>
        public IList<string> AvailableImages = new List<string>
        {
            "10kb.jpg",
            "50kb.jpg",
            "100kb.jpg",
            "250kb.jpg",
            "500kb.jpg",
            "1Mb.jpg",
            "2Mb.jpg",
            "4Mb.png",
            "5Mb.jpg",
            "10Mb.jpg",
            "20Mb.jpg",
            "lb4701uunv25cwc5f38o.jpg",
            "myBlob.tif"
        };

        public IList<string> SelectedImages { get; set; } = new List<string>();

        public bool TestFileSystem { get; set; }
        public bool TestLeadtoolsMemoryStream { get; set; }
        public bool TestGdiMemoryStream { get; set; }
        public bool TestLeadtoolsAzureStream { get; set; }
        public bool TestLeadtoolsBufferedStream { get; set; }
        public bool EnableNetRead { get; set; }
        public bool EnableNetReadForward { get; set; }
        public bool EnableStreamLog { get; set; }
        public int Iterations { get; set; }
        public bool LeadtoolsLoadComments { get; set; }
        private readonly List<ImageStats> _imageStats = new List<ImageStats>();

        /// <summary>
        /// Iterations starts at 1, so a test runs once unless it is changed. The WMI query returns
        /// one row per processor, and their MaxClockSpeed values are joined, for example "3400MHz,
        /// 3400MHz". On any exception, the exception message is stored in CpuSpeed instead.
        /// </summary>
        public LeadtoolsTestModel()
        {
            Iterations = 1;
            try
            {
                var searcher = new ManagementObjectSearcher("select MaxClockSpeed from Win32_Processor");

                var cpuDesc = "";
                foreach (var item in searcher.Get())
                {
                    if (cpuDesc.Length > 0)
                    {
                        cpuDesc += ", ";
                    }

                    cpuDesc += ((uint)item["MaxClockSpeed"]).ToString() + "MHz";
                    
                }
                CpuSpeed = cpuDesc;
            }
            catch (System.Exception ex)
            {
                CpuSpeed = ex.Message;
            }


        }
    }
}

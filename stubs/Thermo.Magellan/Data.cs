// Plain stand-in for the data types of the Proteome Discoverer host (Thermo.Magellan) that the node
// uses: spectrum descriptors and the workflow's input files.
using System.Collections.Generic;
using Thermo.Magellan.MassSpec;

namespace Thermo.Magellan.BL.Data
{
    /// <summary>
    /// What the host caches of a spectrum: its header and scan event.
    /// </summary>
    public class SpectrumDescriptor
    {
        public SpectrumDescriptor(SpectrumHeader header, ScanEvent scanEvent)
        {
            Header = header;
            ScanEvent = scanEvent;
        }

        public SpectrumHeader Header { get; private set; }
        public ScanEvent ScanEvent { get; private set; }
    }

    public class SpectrumDescriptorCollection : List<SpectrumDescriptor>
    {
    }

    public class SpectrumFile
    {
        public int ID { get; set; }
        public string FullPhysicalFileName { get; set; }
    }
}

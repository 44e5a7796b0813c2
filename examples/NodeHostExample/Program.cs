/*
 * Reads every scan of a raw file into paired descriptor and spectrum lists, sets node parameters
 * from name=value arguments, runs a CachingSpectrumProcessingNode over the spectra with the raw
 * file as its one input file, and writes what the node returns to standard output as MGF.
 * ReadSpectra gives each non-MS1 scan a precursor from ReadPrecursor, tied to the latest MS1 scan
 * before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GARSANO.SpectrumProcessingNode;
using MSFileReaderLib;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.MassSpec;

namespace NodeHostExample
{
    /// <summary>
    /// Does the host's part for the processing node: usage
    /// NodeHostExample &lt;raw file&gt; [&lt;parameter display name&gt;=&lt;value&gt; ...]
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Stamped on every spectrum header and on the SpectrumFile given to Run, which links the
        /// spectra to the raw file.
        /// </summary>
        private const int FileID = 1;

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: NodeHostExample <raw file> [<parameter display name>=<value> ...]");
                return 2;
            }
            string path = Path.GetFullPath(args[0]);
            List<SpectrumDescriptor> descriptors = new List<SpectrumDescriptor>();
            List<MassSpectrum> spectra = new List<MassSpectrum>();
            ReadSpectra(path, descriptors, spectra);

            CachingSpectrumProcessingNode node = new CachingSpectrumProcessingNode();
            // Each argument is split at its first '=': "Tolerance=a=b" sets "Tolerance" to "a=b".
            // An argument with no '=' makes Substring(0, -1) throw ArgumentOutOfRangeException.
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                node.SetParameter(args[i].Substring(0, eq), args[i].Substring(eq + 1));
            }

            SpectrumFile file = new SpectrumFile { ID = FileID, FullPhysicalFileName = path };
            // descriptors[i] must describe spectra[i]; ReadSpectra keeps the two lists in step by
            // adding to both in each pass.
            foreach (MassSpectrum spectrum in node.Run(descriptors, spectra, new[] { file }))
                WriteMgf(spectrum);
            return 0;
        }

        /// <summary>
        /// A descriptor and a spectrum for every scan: centroids from the LABEL lines and, for an
        /// MS2 scan, the precursor from its trailer, tied to the nearest preceding MS1 scan.
        /// </summary>
        private static void ReadSpectra(string path, List<SpectrumDescriptor> descriptors, List<MassSpectrum> spectra)
        {
            MSFileReader_XRawfile reader = new MSFileReader_XRawfile();
            reader.Open(path);
            // lastMs1 starts at -1, so an MS2 scan that comes before any MS1 scan gets -1 as its
            // precursor scan.
            int first = 0, last = 0, lastMs1 = -1;
            reader.GetFirstSpectrumNumber(ref first);
            reader.GetLastSpectrumNumber(ref last);
            for (int scan = first; scan <= last; scan++)
            {
                int msOrder = 0;
                reader.GetMSOrderForScanNum(scan, ref msOrder);
                MassSpectrum spectrum = new MassSpectrum();
                spectrum.Header.SpectrumID = scan;
                spectrum.Header.FileID = FileID;
                spectrum.ScanEvent.MSOrder = (MSOrderType)msOrder;

                object labels = null, flags = null;
                int labelScan = scan;
                reader.GetLabelData(ref labels, ref flags, ref labelScan);
                // The label array has one column per centroid; rows 0, 1, 2 and 5 are read as m/z,
                // intensity, resolution and charge.
                double[,] data = (double[,])labels;
                for (int j = 0; j < data.GetLength(1); j++)
                    spectrum.PeakCentroids.Add(new MassCentroid(data[0, j], data[1, j]) { Resolution = data[2, j], Charge = (short)data[5, j] });

                if (msOrder == 1)
                    lastMs1 = scan;
                else
                    spectrum.Precursor = ReadPrecursor(reader, scan, lastMs1);

                descriptors.Add(new SpectrumDescriptor(spectrum.Header, spectrum.ScanEvent));
                spectra.Add(spectrum);
            }
        }

        private static PrecursorInfo ReadPrecursor(MSFileReader_XRawfile reader, int scan, int ms1Scan)
        {
            object labels = null, values = null;
            int size = 0;
            reader.GetTrailerExtraForScanNum(scan, ref labels, ref values, ref size);
            double mz = 0;
            short charge = 0;
            // A repeated label keeps its last value; a missing one leaves the m/z or charge at 0.
            for (int i = 0; i < size; i++)
            {
                string label = ((string[])labels)[i], value = ((string[])values)[i];
                if (label == "Monoisotopic M/Z")
                    mz = double.Parse(value, CultureInfo.InvariantCulture);
                else if (label == "Charge State")
                    charge = short.Parse(value, CultureInfo.InvariantCulture);
            }
            PrecursorInfo precursor = new PrecursorInfo { Charge = charge };
            precursor.Header.SpectrumID = ms1Scan;
            precursor.MonoisotopicPeakCentroids.Add(new MassCentroid(mz, 0));
            precursor.MeasuredMonoisotopicPeakCentroids.Add(new MassCentroid(mz, 0));
            // The singly charged mass is m/z times charge minus (charge - 1) protons of 1.007276.
            // For example, m/z 500.0 at charge 2 gives 1000.0 - 1.007276 = 998.992724, and charge
            // 1 leaves the m/z unchanged.
            precursor.SinglyChargedMass = new MassValue(mz * charge - (charge - 1) * 1.007276);
            return precursor;
        }

        private static void WriteMgf(MassSpectrum spectrum)
        {
            // Each spectrum written needs a precursor with at least one monoisotopic centroid,
            // since PEPMASS and CHARGE read them without checks.
            int scan = spectrum.Header.SpectrumID;
            Console.WriteLine("BEGIN IONS");
            Console.WriteLine("TITLE=scan " + scan);
            Console.WriteLine("SCANS=" + scan);
            Console.WriteLine("PEPMASS=" + spectrum.Precursor.MonoisotopicPeakCentroids[0].Position.ToString("F5", CultureInfo.InvariantCulture));
            Console.WriteLine("CHARGE=" + spectrum.Precursor.Charge + "+");
            // One line per centroid gives the m/z to four places, the intensity to at most two,
            // then the charge. For example, 445.123456, 1234.5 and 2 give "445.1235 1234.5 2".
            foreach (MassCentroid centroid in spectrum.PeakCentroids)
                Console.WriteLine(centroid.Position.ToString("F4", CultureInfo.InvariantCulture) + " "
                    + centroid.Intensity.ToString("0.##", CultureInfo.InvariantCulture) + " " + centroid.Charge);
            Console.WriteLine("END IONS");
        }
    }
}

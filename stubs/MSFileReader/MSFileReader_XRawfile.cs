// Stand-in for Thermo's COM raw-file reader, which is Windows-only and served by no registry.
// It reads a plain-text raw file (the format is in the README) and answers the calls that the
// project makes, each computed from the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MSFileReaderLib
{
    public class MSFileReader_XRawfile : IXRawfile5
    {
        private class Scan
        {
            public int MSOrder;
            public double RetentionTime;
            public int ScanType;
            public List<double[]> Points = new List<double[]>();
            public List<double[]> Labels = new List<double[]>();
            public List<KeyValuePair<string, string>> Trailer = new List<KeyValuePair<string, string>>();
        }

        private SortedDictionary<int, Scan> scans = new SortedDictionary<int, Scan>();

        private static double Number(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public void Open(string szFileName)
        {
            scans = new SortedDictionary<int, Scan>();
            Scan current = null;
            int lineNumber = 0;
            foreach (string rawLine in File.ReadLines(szFileName))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields[0] == "SCAN")
                {
                    current = new Scan
                    {
                        MSOrder = int.Parse(fields[2], CultureInfo.InvariantCulture),
                        RetentionTime = Number(fields[3]),
                        ScanType = fields.Length > 4 ? int.Parse(fields[4], CultureInfo.InvariantCulture) : 0
                    };
                    scans.Add(int.Parse(fields[1], CultureInfo.InvariantCulture), current);
                }
                else if (current == null)
                    throw new FormatException("Line " + lineNumber + " comes before the first SCAN line.");
                else if (fields[0] == "LABEL")
                    current.Labels.Add(fields.Skip(1).Take(6).Select(Number).ToArray());
                else if (line.Contains(':'))
                {
                    int colon = line.IndexOf(':');
                    current.Trailer.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                }
                else
                    current.Points.Add(new double[] { Number(fields[0]), Number(fields[1]) });
            }
            if (scans.Count > 0 && scans.Keys.Last() - scans.Keys.First() + 1 != scans.Count)
                throw new FormatException("The scan numbers in " + szFileName + " have gaps.");
        }

        public void Close()
        {
            scans = new SortedDictionary<int, Scan>();
        }

        /// <summary>
        /// Empty here. The Thermo reader needs a controller chosen after Open, usually the MS
        /// device as 0 and 1, before any scan calls, but this stub reads scans without one.
        /// </summary>
        public void SetCurrentController(int nControllerType, int nControllerNumber)
        {
        }

        private Scan Get(int scanNumber)
        {
            Scan scan;
            if (!scans.TryGetValue(scanNumber, out scan))
                throw new ArgumentOutOfRangeException("nScanNumber", scanNumber, "No such scan in the raw file.");
            return scan;
        }

        public void GetFirstSpectrumNumber(ref int pnFirstSpectrum)
        {
            pnFirstSpectrum = scans.Count == 0 ? 1 : scans.Keys.First();
        }

        public void GetLastSpectrumNumber(ref int pnLastSpectrum)
        {
            pnLastSpectrum = scans.Count == 0 ? 0 : scans.Keys.Last();
        }

        public void GetMSOrderForScanNum(int nScan, ref int pnMSOrder)
        {
            pnMSOrder = Get(nScan).MSOrder;
        }

        public void RTFromScanNum(int nScanNumber, ref double pdRT)
        {
            pdRT = Get(nScanNumber).RetentionTime;
        }

        public void GetScanTypeForScanNum(int nScan, ref int pnScanType)
        {
            pnScanType = Get(nScan).ScanType;
        }

        private static double[,] ToRows(List<double[]> items, int rows)
        {
            double[,] result = new double[rows, items.Count];
            for (int j = 0; j < items.Count; j++)
                for (int i = 0; i < rows; i++)
                    result[i, j] = items[j][i];
            return result;
        }

        /// <summary>
        /// The filter, cutoff, peak count and centroid arguments are ignored and pvarPeakFlags is
        /// left unset, so every listed point comes back, unlike the Thermo reader, which applies
        /// them.
        /// </summary>
        public void GetMassListFromScanNum(ref int pnScanNumber, string bstrFilter, int nIntensityCutoffType, int nIntensityCutoffValue, int nMaxNumberOfPeaks, int bCentroidResult, ref double pdCentroidPeakWidth, ref object pvarMassList, ref object pvarPeakFlags, ref int pnArraySize)
        {
            List<double[]> points = Get(pnScanNumber).Points;
            pvarMassList = ToRows(points, 2);
            pnArraySize = points.Count;
        }

        public void GetMassListRangeFromScanNum(ref int pnScanNumber, string bstrFilter, int nIntensityCutoffType, int nIntensityCutoffValue, int nMaxNumberOfPeaks, int bCentroidResult, ref double pdCentroidPeakWidth, ref object pvarMassList, ref object pvarPeakFlags, string szMassRange1, ref int pnArraySize)
        {
            int dash = szMassRange1.IndexOf('-', 1);
            double low = Number(szMassRange1.Substring(0, dash));
            double high = Number(szMassRange1.Substring(dash + 1));
            List<double[]> points = Get(pnScanNumber).Points.Where(p => p[0] >= low && p[0] <= high).ToList();
            pvarMassList = ToRows(points, 2);
            pnArraySize = points.Count;
        }

        /// <summary>
        /// pvarFlags stays unset here, whereas the Thermo reader also returns per-peak flags.
        /// </summary>
        public void GetLabelData(ref object pvarLabels, ref object pvarFlags, ref int pnScanNumber)
        {
            pvarLabels = ToRows(Get(pnScanNumber).Labels, 6);
        }

        public void GetScanHeaderInfoForScanNum(int nScanNumber, ref int pnNumPackets, ref double pdStartTime, ref double pdLowMass, ref double pdHighMass, ref double pdTIC, ref double pdBasePeakMass, ref double pdBasePeakIntensity, ref int pnNumChannels, ref int pbUniformTime, ref double pdFrequency)
        {
            Scan scan = Get(nScanNumber);
            pnNumPackets = scan.Points.Count;
            pdStartTime = scan.RetentionTime;
            // The TIC is summed from the listed points, while the Thermo reader returns the value
            // stored in the scan header; pnNumChannels, pbUniformTime and pdFrequency are left
            // unchanged.
            pdTIC = scan.Points.Sum(p => p[1]);
            pdLowMass = scan.Points.Count == 0 ? 0 : scan.Points.Min(p => p[0]);
            pdHighMass = scan.Points.Count == 0 ? 0 : scan.Points.Max(p => p[0]);
            double[] basePeak = scan.Points.OrderByDescending(p => p[1]).FirstOrDefault();
            pdBasePeakMass = basePeak == null ? 0 : basePeak[0];
            pdBasePeakIntensity = basePeak == null ? 0 : basePeak[1];
        }

        public void GetTrailerExtraForScanNum(int nScanNumber, ref object pvarLabels, ref object pvarValues, ref int pnArraySize)
        {
            List<KeyValuePair<string, string>> trailer = Get(nScanNumber).Trailer;
            pvarLabels = trailer.Select(t => t.Key).ToArray();
            pvarValues = trailer.Select(t => t.Value).ToArray();
            pnArraySize = trailer.Count;
        }
    }
}

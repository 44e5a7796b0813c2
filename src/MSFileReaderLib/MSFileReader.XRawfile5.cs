/*
 * Declares IXRawfile5, the widest interface of the raw-file reader chain, adding opening and
 * closing a file, choosing a controller, the scan-number range, retention time per scan, mass
 * lists, scan headers and trailer values. Because the interface is ComImport and each method is
 * InternalCall with MethodCodeType.Runtime, the runtime forwards every call to the underlying COM
 * object, and the DispId values name the dispatch members. Results come back through ref
 * parameters rather than return values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace MSFileReaderLib
{
    [ComImport()]
    [Guid("06F53853-E43C-4F30-9E5F-D1B3668F0C3C")]
    public interface IXRawfile5 : IXRawfile4
    {
        /// <summary>
        /// The file path is marshalled as a BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(1)]
        void Open([MarshalAs(UnmanagedType.BStr)] string szFileName);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(2)]
        void Close();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(34)]
        void SetCurrentController(int nControllerType, int nControllerNumber);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(49)]
        void GetFirstSpectrumNumber(ref int pnFirstSpectrum);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(50)]
        void GetLastSpectrumNumber(ref int pnLastSpectrum);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(70)]
        void RTFromScanNum(int nScanNumber, ref double pdRT);
        /// <summary>
        /// UnmanagedType.Struct marshals the object ref parameters as VARIANTs, so pvarMassList and
        /// pvarPeakFlags come back as boxed values the caller must cast. bCentroidResult is an int,
        /// not a bool.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(73)]
        void GetMassListFromScanNum(ref int pnScanNumber, [MarshalAs(UnmanagedType.BStr)] string bstrFilter, int nIntensityCutoffType, int nIntensityCutoffValue, int nMaxNumberOfPeaks, int bCentroidResult, ref double pdCentroidPeakWidth, [MarshalAs(UnmanagedType.Struct)] ref object pvarMassList, [MarshalAs(UnmanagedType.Struct)] ref object pvarPeakFlags, ref int pnArraySize);
        /// <summary>
        /// Every header value is returned through a ref parameter; pbUniformTime is an int, so
        /// callers test it against zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(79)]
        void GetScanHeaderInfoForScanNum(int nScanNumber, ref int pnNumPackets, ref double pdStartTime, ref double pdLowMass, ref double pdHighMass, ref double pdTIC, ref double pdBasePeakMass, ref double pdBasePeakIntensity, ref int pnNumChannels, ref int pbUniformTime, ref double pdFrequency);
        /// <summary>
        /// Labels and values come back as two VARIANTs, with their element count in pnArraySize.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(86)]
        void GetTrailerExtraForScanNum(int nScanNumber, [MarshalAs(UnmanagedType.Struct)] ref object pvarLabels, [MarshalAs(UnmanagedType.Struct)] ref object pvarValues, ref int pnArraySize);
        /// <summary>
        /// Takes the same parameters as GetMassListFromScanNum plus szMassRange1, which is
        /// marshalled as a wide-character string pointer rather than a BSTR like bstrFilter.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(126)]
        void GetMassListRangeFromScanNum(ref int pnScanNumber, [MarshalAs(UnmanagedType.BStr)] string bstrFilter, int nIntensityCutoffType, int nIntensityCutoffValue, int nMaxNumberOfPeaks, int bCentroidResult, ref double pdCentroidPeakWidth, [MarshalAs(UnmanagedType.Struct)] ref object pvarMassList, [MarshalAs(UnmanagedType.Struct)] ref object pvarPeakFlags, [MarshalAs(UnmanagedType.LPWStr)] string szMassRange1, ref int pnArraySize);
        /// <summary>
        /// Redeclares the base member with the same DispId 137, so a call through an IXRawfile5
        /// reference binds to this declaration.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(137)]
        void GetMSOrderForScanNum(int nScan, ref int pnMSOrder);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(139)]
        void GetScanTypeForScanNum(int nScan, ref int pnScanType);
    }
}

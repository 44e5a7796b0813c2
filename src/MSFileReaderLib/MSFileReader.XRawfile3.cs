/*
 * Declares COM interop interfaces for a raw-file reader. IXRawfile3 has no members and serves only
 * as the base that IXRawfile4 extends. IXRawfile4 adds label-data and MS-order lookups by scan
 * number, which Utils.SquareRootRegression calls.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace MSFileReaderLib
{
    [ComImport()]
    [Guid("19A1E1B0-4B9C-4D4B-B5E1-3A4C2E7F8D03")]
    public interface IXRawfile3
    {
    }

    [ComImport()]
    [Guid("E7CF6760-11CD-4260-B5B0-FCE2AD97547B")]
    public interface IXRawfile4 : IXRawfile3
    {
        /// <summary>
        /// Fills pvarLabels with a variant that Utils casts to double[,] with six rows per peak;
        /// the scan is passed by reference.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(118)]
        void GetLabelData([MarshalAs(UnmanagedType.Struct)] ref object pvarLabels, [MarshalAs(UnmanagedType.Struct)] ref object pvarFlags, ref int pnScanNumber);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(137)]
        void GetMSOrderForScanNum(int nScan, ref int pnMSOrder);
    }
}

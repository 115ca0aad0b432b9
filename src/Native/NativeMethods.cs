/*
 * Declares the Win32 calls and struct layouts for two jobs: listing running processes through a
 * Toolhelp snapshot, and checking a file's Authenticode signature with WinVerifyTrust. To list
 * processes, call CreateToolhelp32Snapshot, then Process32FirstW, then Process32NextW until it
 * returns false, then CloseHandle on the snapshot.
 */
using System.Runtime.InteropServices;

namespace SiegeChecker.Native;

/// <summary>Win32 declarations behind ProcessIntel. Every call is guarded by its caller.</summary>
internal static class NativeMethods
{
    public const uint TH32CS_SNAPPROCESS = 0x2;
    /// <summary>
    /// CreateToolhelp32Snapshot reports failure with this all-ones handle rather than zero, so
    /// check the result against it before using the snapshot.
    /// </summary>
    public static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    // WinVerifyTrust: Authenticode policy, no UI, no revocation round-trip, file subject.
    public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    public const uint WTD_UI_NONE = 2;
    public const uint WTD_REVOKE_NONE = 0;
    public const uint WTD_CHOICE_FILE = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PROCESSENTRY32W
    {
        /// <summary>
        /// dwSize must be set to Marshal.SizeOf of this struct before Process32FirstW, or the call
        /// fails.
        /// </summary>
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        /// <summary>
        /// This field is pointer-sized, so it is IntPtr to keep the later field offsets right in
        /// both 32-bit and 64-bit processes.
        /// </summary>
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        /// <summary>
        /// Because this is an IntPtr, a WINTRUST_FILE_INFO must be marshalled into unmanaged memory
        /// that stays alive through the call; dwUnionChoice set to WTD_CHOICE_FILE tells
        /// WinVerifyTrust to read it.
        /// </summary>
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32W lppe);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32W lppe);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Returns 0 when the signature verifies and an error code otherwise; SetLastError is not set
    /// here, so the return value carries the failure.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    public static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);
}

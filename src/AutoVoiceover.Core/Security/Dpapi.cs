/*
 * Encrypts and decrypts byte arrays with Windows DPAPI through direct crypt32 calls, mixing a
 * caller-supplied string into the key as entropy. Protect and Unprotect both funnel into Run. Run
 * pins the input and entropy buffers, makes the native call with UI suppressed, copies the
 * natively allocated output into a managed array and frees the native copy. Failures, including
 * running on a non-Windows OS, surface as CryptographicUnavailableException.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AutoVoiceover.Core.Security;

/// <summary>DPAPI 不可用（非 Windows 平台或加解密失败）；单独立类型，外壳可映射成给用户看的提示。</summary>
public sealed class CryptographicUnavailableException : Exception
{
    public CryptographicUnavailableException(string message) : base(message) { }
}

/// <summary>直接 P/Invoke crypt32（不引 System.Security.Cryptography.ProtectedData）。</summary>
public static class Dpapi
{
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref DataBlob input, string? description, ref DataBlob entropy,
        nint reserved, nint prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DataBlob input, nint description, ref DataBlob entropy,
        nint reserved, nint prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint handle);

    // CRYPTPROTECT_UI_FORBIDDEN：不弹任何 UI。
    private const int UiForbidden = 0x1;

    public static byte[] Protect(byte[] data, string entropy) => Run(data, entropy, protect: true);
    public static byte[] Unprotect(byte[] data, string entropy) => Run(data, entropy, protect: false);

    /// <summary>
    /// Unprotect must receive the same entropy string that Protect used. Otherwise the native call
    /// fails, and the exception carries the Win32 error code.
    /// </summary>
    private static byte[] Run(byte[] data, string entropy, bool protect)
    {
        if (!OperatingSystem.IsWindows())
            throw new CryptographicUnavailableException(Localization.Loc.L("DPAPI 只在 Windows 上可用"));
        // Entropy is UTF-8 encoded, so the same string always yields the same bytes across calls.
        var entropyBytes = Encoding.UTF8.GetBytes(entropy);
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);            // GC 不得在 P/Invoke 期间挪缓冲区
        var optional = GCHandle.Alloc(entropyBytes, GCHandleType.Pinned);
        try
        {
            var inBlob = new DataBlob { Size = data.Length, Data = input.AddrOfPinnedObject() };
            var entropyBlob = new DataBlob { Size = entropyBytes.Length, Data = optional.AddrOfPinnedObject() };
            // outBlob is declared in the first branch and reused in the second, since only one of
            // the two calls runs.
            var ok = protect
                ? CryptProtectData(ref inBlob, "AutoVoiceover", ref entropyBlob, nint.Zero, nint.Zero, UiForbidden, out var outBlob)
                : CryptUnprotectData(ref inBlob, nint.Zero, ref entropyBlob, nint.Zero, nint.Zero, UiForbidden, out outBlob);
            // GetLastWin32Error is read right after the call because SetLastError=true keeps the
            // error code of the most recent P/Invoke only.
            if (!ok)
                throw new CryptographicUnavailableException(Localization.Loc.Lf("DPAPI {0}失败（Win32 错误 {1}）", protect ? Localization.Loc.L("加密") : Localization.Loc.L("解密"), Marshal.GetLastWin32Error()));
            try
            {
                var result = new byte[outBlob.Size];
                Marshal.Copy(outBlob.Data, result, 0, outBlob.Size);
                return result;
            }
            finally { LocalFree(outBlob.Data); }                          // DPAPI 用 LocalAlloc 分配输出
        }
        finally
        {
            input.Free();
            optional.Free();
        }
    }

    /// <summary>布局必须匹配 Win32 DATA_BLOB（pbData 是指针）。x64 上 Size=int / Data=nint，内嵌 4 字节填充会自动处理。</summary>
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }
}

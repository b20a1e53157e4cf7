/*
 * Calls the advapi32 credential functions. Read, Write and Delete each address the same generic
 * credential by target_name and marshal a CREDENTIAL struct to or from unmanaged memory. A failure
 * is raised as a Win32Exception built from the thread's last error, except that a missing
 * credential reads as null and deletes as a no-op.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using ObbeRex.Backend.Common;

namespace ObbeRex.Frontend.App;

/// <summary>
/// Keeps one token in the Windows Credential Manager, as a generic credential named target_name
/// that persists on this computer for the current user. The token is stored as UTF-8.
/// </summary>
public sealed class WindowsCredentialStore(string target_name) : ICredentialStore
{
    /// <summary>
    /// These are the values of the Win32 constants of the same names.
    /// </summary>
    private const int CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2, ERROR_NOT_FOUND = 1168;

    /// <summary>
    /// Sequential layout with Unicode strings mirrors the native field order, so reordering the
    /// fields would misread the native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags, Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias, UserName;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the failure code right after the call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target_name, int type, int flags, out IntPtr credential);
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target_name, int type, int flags);
    /// <summary>
    /// CredFree releases the buffer CredRead allocated; the finally below calls it on every path
    /// after a successful read.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>Null when nothing is stored under the name.</summary>
    public string? Read()
    {
        if (!CredRead(target_name, CRED_TYPE_GENERIC, 0, out IntPtr stored))
            return Marshal.GetLastWin32Error() == ERROR_NOT_FOUND ? null : throw new Win32Exception();
        try
        {
            CREDENTIAL credential = Marshal.PtrToStructure<CREDENTIAL>(stored);
            // A stored blob of size 0 skips the copy and returns "".
            byte[] blob = new byte[credential.CredentialBlobSize];
            if (blob.Length > 0) Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return Encoding.UTF8.GetString(blob);
        }
        finally { CredFree(stored); }
    }

    /// <summary>Replaces whatever is stored under the name.</summary>
    public void Write(string token)
    {
        byte[] blob = Encoding.UTF8.GetBytes(token);
        // Allocates at least one byte, so an empty token still passes a valid pointer with a size
        // of 0.
        IntPtr buffer = Marshal.AllocHGlobal(Math.Max(1, blob.Length));
        // The buffer is freed once CredWrite returns, whether it succeeded or threw.
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            // Flags and Comment stay 0 and null, and the credential is recorded under the current
            // Windows user name.
            CREDENTIAL credential = new() { Type = CRED_TYPE_GENERIC, TargetName = target_name, CredentialBlobSize = blob.Length, CredentialBlob = buffer, Persist = CRED_PERSIST_LOCAL_MACHINE, UserName = Environment.UserName };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Deleting a name that holds nothing does nothing.</summary>
    public void Delete()
    {
        // Only an error other than not-found throws.
        if (!CredDelete(target_name, CRED_TYPE_GENERIC, 0) && Marshal.GetLastWin32Error() != ERROR_NOT_FOUND) throw new Win32Exception();
    }
}

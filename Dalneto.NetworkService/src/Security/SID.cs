/*
 * Lays out a security identifier header followed by 32-bit sub-authority values. SizeOf returns
 * the bytes needed for a given count, adding four per value beyond the first, so a count of 3
 * gives sizeof(SID) + 8.
 */
namespace Windows.Win32.Security;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal unsafe struct SID
{
    internal byte Revision;

    internal byte SubAuthorityCount;

    internal SID_IDENTIFIER_AUTHORITY IdentifierAuthority;

    internal VariableLengthInlineArray<uint> SubAuthority;

    internal static int SizeOf(int count)
    {
        int size = sizeof(SID);
        if (count > 1)
        {
            size += checked((count - 1) * sizeof(uint));
        }
        else if (count < 0)
        {
            throw new global::System.ArgumentOutOfRangeException();
        }

        return size;
    }
}

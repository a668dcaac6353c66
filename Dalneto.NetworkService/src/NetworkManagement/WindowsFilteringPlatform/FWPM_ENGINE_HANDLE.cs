/*
 * Holds an opaque pointer-sized handle value with address-based equality, a hexadecimal text form,
 * and conversions to and from raw pointers and native integers. Conversions out of the handle (to
 * void* and nint) are implicit, while conversions into it are explicit, so a bare pointer or
 * integer never silently becomes a handle. Nothing here opens or closes the handle, and the
 * default value serves as Null.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal readonly struct FWPM_ENGINE_HANDLE : global::System.IEquatable<FWPM_ENGINE_HANDLE>
{
    internal readonly unsafe void* Value;

    internal unsafe FWPM_ENGINE_HANDLE(void* value)
    {
        Value = value;
    }

    internal unsafe FWPM_ENGINE_HANDLE(nint value)
        : this((void*)value)
    {
    }

    internal unsafe static FWPM_ENGINE_HANDLE Null => default;

    internal unsafe bool IsNull => (nuint)Value == 0;

    public unsafe static implicit operator void*(FWPM_ENGINE_HANDLE value) => value.Value;

    public unsafe static explicit operator FWPM_ENGINE_HANDLE(void* value) => new FWPM_ENGINE_HANDLE(value);

    public static unsafe bool operator ==(FWPM_ENGINE_HANDLE left, FWPM_ENGINE_HANDLE right) => left.Value == right.Value;

    public static bool operator !=(FWPM_ENGINE_HANDLE left, FWPM_ENGINE_HANDLE right) => !(left == right);

    public unsafe bool Equals(FWPM_ENGINE_HANDLE other) => Value == other.Value;

    public override bool Equals(object obj) => obj is FWPM_ENGINE_HANDLE value && Equals(value);

    public unsafe override int GetHashCode() => (int)Value;

    /// <summary>
    /// Formats the address in lowercase hex with no padding, so address 0x1A2B shows as 0x1a2b.
    /// </summary>
    public unsafe override string ToString() => $"0x{(nuint)Value:x}";

    public unsafe static implicit operator nint(FWPM_ENGINE_HANDLE value) => (nint)value.Value;

    public unsafe static explicit operator FWPM_ENGINE_HANDLE(nint value) => new FWPM_ENGINE_HANDLE(value.ToPointer());

    public unsafe static explicit operator FWPM_ENGINE_HANDLE(nuint value) => new FWPM_ENGINE_HANDLE(value.ToPointer());
}

/*
 * Wraps an untyped pointer to a security identifier as a distinct value type with the same shape
 * as the other pointer wrappers here. Null and IsNull cover the zero address, equality and hashing
 * go by address, ToString gives hex, and conversion is implicit out but explicit in. The
 * identifier's bytes are never read here, and the memory is neither owned nor freed.
 */
namespace Windows.Win32.Security;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal readonly struct PSID : global::System.IEquatable<PSID>
{
    internal readonly unsafe void* Value;

    internal unsafe PSID(void* value)
    {
        Value = value;
    }

    internal unsafe PSID(nint value)
        : this((void*)value)
    {
    }

    internal unsafe static PSID Null => default;

    internal unsafe bool IsNull => (nuint)Value == 0;

    public unsafe static implicit operator void*(PSID value) => value.Value;

    public unsafe static explicit operator PSID(void* value) => new PSID(value);

    public static unsafe bool operator ==(PSID left, PSID right) => left.Value == right.Value;

    public static bool operator !=(PSID left, PSID right) => !(left == right);

    public unsafe bool Equals(PSID other) => Value == other.Value;

    public override bool Equals(object obj) => obj is PSID value && Equals(value);

    public unsafe override int GetHashCode() => (int)Value;

    /// <summary>
    /// Shows the address rather than the identifier's text, for example 0x2f40.
    /// </summary>
    public unsafe override string ToString() => $"0x{(nuint)Value:x}";

    public unsafe static implicit operator nint(PSID value) => (nint)value.Value;

    public unsafe static explicit operator PSID(nint value) => new PSID(value.ToPointer());

    public unsafe static explicit operator PSID(nuint value) => new PSID(value.ToPointer());
}

/*
 * Wraps an untyped pointer to a security descriptor as a distinct value type so it cannot be mixed
 * up with other raw pointers at call sites. It offers a default Null value and an IsNull test,
 * address-based equality and hashing, hex formatting, implicit conversion out to void* and nint,
 * and explicit conversion in from void*, nint and nuint. It neither reads the descriptor's
 * contents nor owns or frees the memory behind it.
 */
namespace Windows.Win32.Security;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal readonly struct PSECURITY_DESCRIPTOR : global::System.IEquatable<PSECURITY_DESCRIPTOR>
{
    internal readonly unsafe void* Value;

    internal unsafe PSECURITY_DESCRIPTOR(void* value)
    {
        Value = value;
    }

    internal unsafe PSECURITY_DESCRIPTOR(nint value)
        : this((void*)value)
    {
    }

    internal unsafe static PSECURITY_DESCRIPTOR Null => default;

    /// <summary>
    /// Only the zero address counts as null; a non-zero pointer reads as non-null whatever it
    /// points at.
    /// </summary>
    internal unsafe bool IsNull => (nuint)Value == 0;

    public unsafe static implicit operator void*(PSECURITY_DESCRIPTOR value) => value.Value;

    public unsafe static explicit operator PSECURITY_DESCRIPTOR(void* value) => new PSECURITY_DESCRIPTOR(value);

    public static unsafe bool operator ==(PSECURITY_DESCRIPTOR left, PSECURITY_DESCRIPTOR right) => left.Value == right.Value;

    public static bool operator !=(PSECURITY_DESCRIPTOR left, PSECURITY_DESCRIPTOR right) => !(left == right);

    public unsafe bool Equals(PSECURITY_DESCRIPTOR other) => Value == other.Value;

    public override bool Equals(object obj) => obj is PSECURITY_DESCRIPTOR value && Equals(value);

    public unsafe override int GetHashCode() => (int)Value;

    public unsafe override string ToString() => $"0x{(nuint)Value:x}";

    public unsafe static implicit operator nint(PSECURITY_DESCRIPTOR value) => (nint)value.Value;

    public unsafe static explicit operator PSECURITY_DESCRIPTOR(nint value) => new PSECURITY_DESCRIPTOR(value.ToPointer());

    public unsafe static explicit operator PSECURITY_DESCRIPTOR(nuint value) => new PSECURITY_DESCRIPTOR(value.ToPointer());
}

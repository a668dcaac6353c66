/*
 * Writable counterpart of the read-only string pointer wrapper. It converts implicitly to and from
 * char* and to the read-only form, and it reuses that form for Length and ToString, so both scan
 * to the zero terminator. AsSpan yields a writable span over the chars before the terminator.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal readonly unsafe struct PWSTR : global::System.IEquatable<PWSTR>
{
    internal readonly char* Value;

    internal PWSTR(char* value)
    {
        this.Value = value;
    }

    internal PWSTR(nint value)
        : this((char*)value)
    {
    }

    public static implicit operator char*(PWSTR value)
    {
        return value.Value;
    }

    public static implicit operator PWSTR(char* value)
    {
        return new PWSTR(value);
    }

    public static bool operator ==(PWSTR left, PWSTR right) => left.Value == right.Value;

    public static bool operator !=(PWSTR left, PWSTR right) => !(left == right);

    public bool Equals(PWSTR other) => Value == other.Value;

    public override bool Equals(object obj) => obj is PWSTR other && Equals(other);

    public override int GetHashCode()
    {
        return (int)Value;
    }

    /// <summary>
    /// A null pointer yields null, because the read-only wrapper's ToString checks for it.
    /// </summary>
    public override string ToString() => new PCWSTR(Value).ToString();

    public static implicit operator PCWSTR(PWSTR value) => new PCWSTR(value.Value);

    internal int Length => new PCWSTR(Value).Length;

    internal global::System.Span<char> AsSpan()
    {
        if (Value == null)
        {
            return default;
        }

        // Writes through this span change the pointed-to buffer in place, and the terminator lies
        // outside the span.
        return new global::System.Span<char>(Value, this.Length);
    }

    private string DebuggerDisplay => ToString();
}

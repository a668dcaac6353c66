/*
 * Wraps a raw pointer to a read-only, zero-terminated UTF-16 string as a value type that can be
 * measured, viewed as a span or copied into a managed string. Length, AsSpan and ToString all rely
 * on the terminator, and nothing here frees the memory.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{DebuggerDisplay}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal readonly unsafe struct PCWSTR : global::System.IEquatable<PCWSTR>
{
    internal readonly char* Value;

    internal PCWSTR(char* value)
    {
        this.Value = value;
    }

    public static explicit operator char*(PCWSTR value)
    {
        return value.Value;
    }

    public static implicit operator PCWSTR(char* value)
    {
        return new PCWSTR(value);
    }

    /// <summary>
    /// Compares addresses only, so identical text stored at two different addresses is unequal.
    /// </summary>
    public bool Equals(PCWSTR other)
    {
        return this.Value == other.Value;
    }

    public override bool Equals(object obj) => obj is PCWSTR other && Equals(other);

    public override int GetHashCode()
    {
        return (int)Value;
    }

    internal int Length
    {
        get
        {
            char* start = this.Value;
            if (start is null)
            {
                return 0;
            }

            char* end = start;
            while (*end != 0)
            {
                ++end;
            }

            // Pointer subtraction counts chars, not bytes: for "ab" followed by a zero char, 2 is
            // returned. A length past int.MaxValue throws instead of wrapping.
            return checked((int)(end - start));
        }
    }

    public override string ToString() => this.Value is null ? null : new string(this.Value);

    internal global::System.ReadOnlySpan<char> AsSpan()
    {
        if (Value == null)
        {
            return default;
        }

        return new global::System.ReadOnlySpan<char>(Value, this.Length);
    }

    private string DebuggerDisplay => ToString();
}

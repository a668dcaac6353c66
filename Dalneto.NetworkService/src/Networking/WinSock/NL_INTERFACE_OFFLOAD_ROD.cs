/*
 * Packs eight yes-or-no capability flags into a single byte, one flag per bit, so the struct can
 * mirror a one-byte native field while exposing named bool properties. Every property reads and
 * writes the same _bitfield. Getters mask their own bit and test for non-zero, and setters OR the
 * bit in or AND it out with its complement, leaving the other seven bits untouched. The bits run
 * in declaration order, from 0x1 for NlChecksumSupported up to 0x80 for
 * TlGiantSendOffloadSupported.
 */
namespace Windows.Win32.Networking.WinSock;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct NL_INTERFACE_OFFLOAD_ROD
{
    /// <summary>
    /// Sole storage for all eight flags, so writing it directly sets every flag at once. For
    /// example, 0x05 means NlChecksumSupported and TlDatagramChecksumSupported are true and the
    /// rest are false.
    /// </summary>
    internal byte _bitfield;

    internal bool NlChecksumSupported
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            // Masking isolates bit 0, so with _bitfield 0x06 the result is 0 and the flag reads
            // false.
            return (_bitfield & 0x1) != 0;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        set
        {
            // The bitwise operations yield int, hence the cast back to byte. Setting true on 0x04
            // gives 0x05, and setting false on 0x05 gives 0x04.
            _bitfield = (byte)(value ? (_bitfield | 0x1) : (_bitfield & ~0x1));
        }
    }

    internal bool NlOptionsSupported
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            return (_bitfield & 0x2) != 0;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        set
        {
            // Same pattern at bit 1: setting true on 0x05 gives 0x07, and the other flags keep
            // their values.
            _bitfield = (byte)(value ? (_bitfield | 0x2) : (_bitfield & ~0x2));
        }
    }

    internal bool TlDatagramChecksumSupported
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            return (_bitfield & 0x4) != 0;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        set
        {
            _bitfield = (byte)(value ? (_bitfield | 0x4) : (_bitfield & ~0x4));
        }
    }

    internal bool TlStreamChecksumSupported
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            return (_bitfield & 0x8) != 0;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        set
        {
            _bitfield = (byte)(value ? (_bitfield | 0x8) : (_bitfield & ~0x8));
        }
    }

    internal bool TlStreamOptionsSupported
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            return (_bitfield & 0x10) != 0;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        set
        {
            // ~0x10 is a negative int, but ANDing it with the zero-extended byte and casting back
            // keeps exactly the bits other than bit 4, so 0x1F becomes 0x0F.
            _bitfield = (byte)(value ? (_bitfield | 0x10) : (_bitfield & ~0x10));
        }
    }

    internal bool FastPathCompatible
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            return (_bitfield & 0x20) != 0;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        set
        {
            _bitfield = (byte)(value ? (_bitfield | 0x20) : (_bitfield & ~0x20));
        }
    }

    internal bool TlLargeSendOffloadSupported
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            return (_bitfield & 0x40) != 0;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        set
        {
            _bitfield = (byte)(value ? (_bitfield | 0x40) : (_bitfield & ~0x40));
        }
    }

    internal bool TlGiantSendOffloadSupported
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            return (_bitfield & 0x80) != 0;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        set
        {
            // Bit 7 is the top bit of the unsigned byte. Clearing it from 0xFF gives 0x7F, and
            // setting it on 0x00 gives 0x80.
            _bitfield = (byte)(value ? (_bitfield | 0x80) : (_bitfield & ~0x80));
        }
    }
}

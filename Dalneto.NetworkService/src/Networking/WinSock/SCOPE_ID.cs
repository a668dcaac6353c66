namespace Windows.Win32.Networking.WinSock;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct SCOPE_ID
{
    /// <summary>
    /// The Zone and Level properties go through this union, so they read and write the same 32 bits
    /// that Value exposes.
    /// </summary>
    internal _Anonymous_e__Union Anonymous;

    /// <param name="Zone">The 28 RESERVED bits of the IPv6 Scope Id field of a socket address; a unique identifier associated with a specific network adapter.</param>
    internal uint Zone
    {
        readonly get
        {
            return Anonymous.Anonymous.Zone;
        }

        set
        {
            Anonymous.Anonymous.Zone = value;
        }
    }

    /// <param name="Level">The 4 RESERVED bits of the IPv6 Scope Id field of a socket address; indicates the relationship of the destination with the specified network adapter. For example, a node-local address, a link-local address, a site-local address, or a global address</param>
    internal byte Level
    {
        readonly get
        {
            return Anonymous.Anonymous.Level;
        }

        set
        {
            Anonymous.Anonymous.Level = value;
        }
    }

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal struct _Anonymous_e__Union
    {
        /// <summary>
        /// The struct and Value both sit at offset 0 and overlap completely, so writing either one
        /// changes what the other reads.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;

        /// <param name="_bitfield">
        /// <para>The 32 bits of the IPv6 Scope Id field of a socket address.</para>
        /// <para>Bits 0-27: 28 RESERVED bits; a unique identifier associated with a specific network adapter.</para>
        /// <para>Bits 28-31: 4 RESERVED bits; indicates the relationship of the destination with the adapter</para>
        /// <para>described by the RESERVED bits. For example, a node-local address, a link-local address,</para>
        /// <para>a site-local address, or a global address.</para>
        /// </param>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal uint Value;

        /// <param name="Zone">The 28 RESERVED bits of the IPv6 Scope Id field of a socket address; a unique identifier associated with a specific network adapter.</param>
        internal uint Zone
        {
            readonly get
            {
                return Anonymous.Zone;
            }

            set
            {
                Anonymous.Zone = value;
            }
        }

        /// <param name="Level">The 4 RESERVED bits of the IPv6 Scope Id field of a socket address; indicates the relationship of the destination with the specified network adapter. For example, a node-local address, a link-local address, a site-local address, or a global address</param>
        internal byte Level
        {
            readonly get
            {
                return Anonymous.Level;
            }

            set
            {
                Anonymous.Level = value;
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
        internal struct _Anonymous_e__Struct
        {
            /// <summary>
            /// Zone occupies bits 0-27 and Level occupies bits 28-31. For example, Zone 5 with
            /// Level 2 packs to 0x20000005.
            /// </summary>
            internal uint _bitfield;

            /// <summary>
            /// <para>28 RESERVED bits of the IPv6 Scope Id field of a socket address; a unique identifier associated with a specific network adapter.</para>
            /// </summary>
            internal uint Zone
            {
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    // Zone is masked to 28 bits, so it can never report a value above 0x0FFFFFFF.
                    return _bitfield & 0xfffffff;
                }

                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    // The setter drops any bits of the value above bit 27, so 0x1000_0003 is
                    // stored as Zone 3, and it leaves Level unchanged.
                    _bitfield = (_bitfield & ~0xfffffffu) | (value & 0xfffffff);
                }
            }

            /// <summary>
            /// <para>4 RESERVED bits of the IPv6 Scope Id field of a socket address; indicates the relationship of the destination with the specified network adapter. For example, a node-local address, a link-local address, a site-local address, or a global address.</para>
            /// </summary>
            internal byte Level
            {
                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                readonly get
                {
                    // The shift runs before the mask, which moves the top nibble down into the
                    // range 0-15.
                    return (byte)((_bitfield >> 28) & 0xf);
                }

                [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
                set
                {
                    // Only the low four bits of the value are kept, so Level 0x12 is stored as 2,
                    // and it leaves Zone unchanged.
                    _bitfield = (_bitfield & ~(0xfu << 28)) | ((value & 0xfu) << 28);
                }
            }
        }
    }
}

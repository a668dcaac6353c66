/*
 * Describes a sublayer that groups filters: key, display text, flags, an optional provider link
 * with its data, and a weight that ranks it.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal unsafe struct FWPM_SUBLAYER0
    {
        internal global::System.Guid subLayerKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        internal uint flags;
        internal global::System.Guid* providerKey;
        internal FWP_BYTE_BLOB providerData;
        /// <summary>
        /// A 16-bit weight, so it ranges from 0 to 65535.
        /// </summary>
        internal ushort weight;
    }
}

/*
 * Pairs a name and a description as native UTF-16 string pointers for filtering objects to show.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct FWPM_DISPLAY_DATA0
    {
        /// <summary>
        /// Both pointers are raw, so the strings they address must stay alive and unmoved for as
        /// long as native code may read them.
        /// </summary>
        internal global::Windows.Win32.Foundation.PWSTR name;
        internal global::Windows.Win32.Foundation.PWSTR description;
    }
}

using System.Runtime.InteropServices;

namespace ObroBex.ViewModels;

public partial class ReportCombinatorViewModel
{
    private partial class NativeFolderBrowserDialog
    {
        /// <summary>
        /// The shell's common file dialog (CLSID_FileOpenDialog); ShowDialog casts it to
        /// IFileOpenDialog.
        /// </summary>
        [ComImport]
        [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialogClass
        {
        }

        /// <summary>
        /// The selection that IFileOpenDialog.GetResults and GetSelectedItems hand out; no member
        /// of it is called, since a folder pick reads its one result through GetResult.
        /// </summary>
        [ComImport]
        [Guid("B63EA76D-1F85-456F-A19C-48159EFA858B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemArray
        {
        }
    }
}

/*
 * Opens the file explorer with one file selected, through two shell32 calls: SHParseDisplayName
 * turns the path into an item ID list, and SHOpenFolderAndSelectItems opens the item's folder with
 * it selected.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Valrolor.UI;
using Microsoft.Win32;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    // L’explorateur n’existe pas dans .NET : SHOpenFolderAndSelectItems est l’API Windows équivalente
    // pour ouvrir le dossier et placer la sélection sur ce fichier exact.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int SHParseDisplayName(string name, IntPtr context, out IntPtr item,
        uint flags, IntPtr attributes);

    /// <summary>
    /// Called with a count of zero and no children, the single item list identifies the file
    /// itself, which is selected inside its parent folder.
    /// </summary>
    [DllImport("shell32.dll", ExactSpelling = true)]
    static extern int SHOpenFolderAndSelectItems(IntPtr item, uint count,
        IntPtr children, uint flags);

    /// <summary>
    /// The path is made absolute and checked first, so a missing file raises a localized
    /// FileNotFoundException instead of a shell HRESULT. Failing HRESULTs become exceptions, and
    /// the item ID list is freed with FreeCoTaskMem even when opening fails.
    /// </summary>
    internal static void RevealFile(string path)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException(ResDiagnostic.Format("ImageNotFound", path));
        Marshal.ThrowExceptionForHR(SHParseDisplayName(path, IntPtr.Zero,
            out var item, 0, IntPtr.Zero));
        try { Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(item, 0, IntPtr.Zero, 0)); }
        finally { Marshal.FreeCoTaskMem(item); }
    }
}

/*
 * Asks the user for one existing Excel packing list through the standard open-file dialog.
 */
using NorvoDex.Plugin.Services.Abstraction;
using Microsoft.Win32;

namespace NorvoDex.Plugin.Services;

public sealed class FilePicker : IFilePicker
{
    public string? PickPackingListFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select packing list file",
            Filter = "Excel Files (*.xlsx;*.xls;*.xlsm)|*.xlsx;*.xls;*.xlsm|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // A cancelled dialog and an empty file name both give null, so callers receive either a
        // path or null.
        return dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FileName)
            ? dialog.FileName
            : null;
    }
}

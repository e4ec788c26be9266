using System.Runtime.InteropServices;

/// <summary>
/// Boîte de dialogue Windows "Enregistrer sous" (comdlg32), avec la structure OpenFileName de
/// RealityScanPathPicker. Renvoie le chemin choisi, ou null si l'utilisateur annule.
/// </summary>
public static class WindowsFileBrowser
{
    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    static extern bool GetSaveFileName([In, Out] ref OpenFileName ofn);

    public static string SaveFile(string title, string defaultName, string extension, string filter)
    {
        OpenFileName ofn = new OpenFileName();
        ofn.structSize = Marshal.SizeOf(ofn);
        ofn.filter = filter;
        ofn.file = defaultName + new string(new char[256 - defaultName.Length]);
        ofn.maxFile = ofn.file.Length;
        ofn.fileTitle = new string(new char[64]);
        ofn.maxFileTitle = ofn.fileTitle.Length;
        ofn.title = title;
        ofn.defExt = extension;
        ofn.flags = 0x00000002 | 0x00000008 | 0x00000800; // OVERWRITEPROMPT | NOCHANGEDIR | PATHMUSTEXIST

        if (GetSaveFileName(ref ofn)) return ofn.file;
        return null;
    }
}

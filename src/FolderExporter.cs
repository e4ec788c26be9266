/*
 * Exports the current project folder to a location picked in the native Windows folder dialog, and
 * imports a picked folder back into it. Both paths read the project folder from the ProjectManager
 * on the "Project" object and the name from the "ProjectName" input field. They then open
 * OpenFolderDialog and run the recursive CopyDirectory, which overwrites files already at the
 * destination. Export shows a notification only after the copy succeeds, and import ends by asking
 * ProjectManager to rescan the project.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;

public class FolderExporter : MonoBehaviour
{
    
    public TMP_Text Title;
    /// <summary>
    /// Object holding the NotificationManager that is opened after a successful export.
    /// </summary>
    public GameObject saveNotif;

    #region Windows API for Native Folder Picker
    // Win32 structures and methods to show native Windows folder dialog without third-party plugins.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct BROWSEINFO
    {
        /// <summary>
        /// Field order and types follow the Win32 BROWSEINFO layout, since the struct is passed by
        /// reference to SHBrowseForFolder; only lpszTitle and ulFlags are set, and the rest stay
        /// zero or null.
        /// </summary>
        public IntPtr hwndOwner;
        public IntPtr pidlRoot;
        public string pszDisplayName;
        public string lpszTitle;
        public uint ulFlags;
        public IntPtr lpfn;
        public IntPtr lParam;
        public int iImage;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern bool SHGetPathFromIDList(IntPtr pidl, IntPtr pszPath);

    private string OpenFolderDialog(string title)
    {
        // Room for 260 characters, the path length SHGetPathFromIDList writes into; the character
        // size follows the same Auto charset as the imports.
        IntPtr pathPtr = Marshal.AllocHGlobal(260 * Marshal.SystemDefaultCharSize);
        BROWSEINFO bi = new BROWSEINFO
        {
            lpszTitle = title,
            ulFlags = 0x00000041 // BIF_RETURNONLYFSDIRS | BIF_NEWDIALOGSTYLE
        };

        // Blocks until the dialog closes, and a zero pointer means the user cancelled.
        IntPtr pidl = SHBrowseForFolder(ref bi);
        string path = null;
        // The path stays null on cancel or when SHGetPathFromIDList fails, for example for an item
        // with no file system path; callers treat both as cancellation through IsNullOrEmpty.
        if (pidl != IntPtr.Zero && SHGetPathFromIDList(pidl, pathPtr))
        {
            path = Marshal.PtrToStringAuto(pathPtr);
        }

        // Le tampon et la liste renvoyée par le dialogue sont libérés à chaque appel.
        if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
        Marshal.FreeHGlobal(pathPtr);
        return path;
    }
    #endregion

    [Header("1. Source Settings")]
    [Header("2. Export Settings")]
    [Tooltip("The name of the new folder that will be created.")]
    public string newFolderName = "MyNewProject";
    
    [Header("3. Logic Options")]
    [Tooltip("If true, the source folder itself is copied. If false, only its contents are copied.")]
    public bool includeRootFolder = false;

    /// <summary>
    /// Opens the save dialog and duplicates the source folder to the new location.
    /// </summary>
    [ContextMenu("Export Project")]
    public void ExportProject()
    {
        // Name and source are read from scene objects at call time, so both objects must exist and
        // be active when this runs; the inspector value of newFolderName is replaced.
        newFolderName = GameObject.Find("ProjectName").GetComponent<TMP_InputField>().text;
        string actualFolder = GameObject.Find("Project").GetComponent<ProjectManager>().currentProjectPath;
        // 1. Precise Validation (no more silent failures)
        if (!Directory.Exists(actualFolder))
        {
            Debug.LogError("[Exporter] Source folder not found at: " + actualFolder);
            return;
        }

        if (string.IsNullOrEmpty(newFolderName))
        {
            Debug.LogError("[Exporter] Please enter a valid New Folder Name.");
            return;
        }

        // 2. Open Native Folder Dialog
        string targetBasePath = OpenFolderDialog("Select where to save your Project");

        if (string.IsNullOrEmpty(targetBasePath))
        {
            Debug.Log("[Exporter] Export cancelled.");
            return;
        }

        // 3. Calculate path correctly regarding the toggle
        string finalDestPath = Path.Combine(targetBasePath, newFolderName);

        // Example: a source ending in currentProject, a chosen folder D:\Exports and the name Site
        // give D:\Exports\Site, or D:\Exports\Site\currentProject with includeRootFolder.
        if (includeRootFolder)
        {
            // Includes the original folder name inside the new export folder
            string sourceRootName = new DirectoryInfo(actualFolder).Name;
            finalDestPath = Path.Combine(finalDestPath, sourceRootName);
        }

        // 4. Execute Copy
        try
        {
            // Any IO or access error from the copy lands in the catch, so the notification opens
            // only when every file was copied; files copied before the error stay in place.
            CopyDirectory(actualFolder, finalDestPath);
            Debug.Log($"<color=green>[Exporter] Success!</color> Folder created at: {finalDestPath}");
            saveNotif.GetComponent<Michsky.MUIP.NotificationManager>().Open();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[Exporter] Copy failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the text of the "ProjectName" input field into the Title label.
    /// </summary>
    public void RefreshTitle()
    {
        Title.text = GameObject.Find("ProjectName").GetComponent<TMP_InputField>().text;
    }

    /// <summary>
    /// Callers leave skipDir null, so it is worked out on the first call and then passed down
    /// unchanged to every recursive call.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, string skipDir = null)
    {
        DirectoryInfo dir = new DirectoryInfo(sourceDir);
        // The destination may lie inside the source (an export into the project): it is never
        // copied into itself.
        skipDir = skipDir ?? Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (!Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);
        }

        // Copy files
        foreach (FileInfo file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destDir, file.Name);
            // Existing files of the same name are overwritten.
            file.CopyTo(targetFilePath, true);
        }

        // Copy subdirectories recursively
        foreach (DirectoryInfo subDir in dir.GetDirectories())
        {
            // The destination is created before the source is listed, so when it lies inside the
            // source GetDirectories returns it: source C:\P with destination C:\P\Out skips
            // C:\P\Out. The match is an exact, case-sensitive comparison of full paths.
            if (subDir.FullName == skipDir) continue;
            string newDestinationDir = Path.Combine(destDir, subDir.Name);
            CopyDirectory(subDir.FullName, newDestinationDir, skipDir);
        }
    }

    public void ImportFolder()
    {
        // Imported content is merged into the current project folder, not into a new one.
        string actualFolder = GameObject.Find("Project").GetComponent<ProjectManager>().currentProjectPath;

        string sourceFolder = OpenFolderDialog("Select the project folder");
        if (string.IsNullOrEmpty(sourceFolder))
        {
            Debug.Log("[Importer] Import cancelled.");
            return;
        }
        string importedName = new DirectoryInfo(sourceFolder).Name;
        // The project name takes the imported folder's name before the copy runs, so it stays
        // changed even if the copy fails.
        GameObject.Find("ProjectName").GetComponent<TMP_InputField>().text = importedName;
        try
        {
            CopyDirectory(sourceFolder, actualFolder);
            // The rescan rebuilds the scan list and reloads the project in the viewer.
            GameObject.Find("Project").GetComponent<ProjectManager>().RefreshScansInProject();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[Importer] Import failed: {ex.Message}");
        }
    }
}

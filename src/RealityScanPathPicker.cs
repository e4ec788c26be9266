/*
 * Asks the user for the RealityScan executable through the Win32 open file dialog and remembers
 * the choice. NeedRS shows or hides the "RSSetPanel" by scaling it. On a valid pick,
 * OpenFileExplorer saves the path under the "RS" PlayerPrefs key, hides the panel and hands the
 * path to the ColmapRefiner on the "Refiner" object.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Mirrors the Win32 OPENFILENAME layout field by field, since the struct is passed by reference to
/// GetOpenFileName.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
public struct OpenFileName
{
    public int structSize;
    public System.IntPtr dlgOwner;
    public System.IntPtr instance;
    public string filter;
    public string customFilter;
    public int maxCustFilter;
    public int filterIndex;
    public string file;
    public int maxFile;
    public string fileTitle;
    public int maxFileTitle;
    public string initialDir;
    public string title;
    public int flags;
    public short fileOffset;
    public short fileExtension;
    public string defExt;
    public System.IntPtr custData;
    public System.IntPtr hook;
    public string templateName;
    public System.IntPtr reservedPtr;
    public int reservedInt;
    public System.IntPtr tempPtr;
}

public class RealityScanPathPicker : MonoBehaviour
{
    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    static extern bool GetOpenFileName(ref OpenFileName ofn);

    public string selectedPath;

    public void NeedRS(bool isNeeded)
    {
        // The panel is shown only when a path is needed and none has been saved yet; NeedRS(false)
        // always hides it.
        if (!PlayerPrefs.HasKey("RS") & isNeeded)
        {
            GameObject.Find("RSSetPanel").transform.localScale = Vector3.one;
        }
        else
        {
            GameObject.Find("RSSetPanel").transform.localScale = Vector3.zero;
        }
    }

    public void OpenFileExplorer()
    {
        OpenFileName openFileName = new OpenFileName();

        // The dialog reads the struct size first, so it must equal the marshalled size.
        openFileName.structSize = Marshal.SizeOf(openFileName);
        // On pré-filtre pour forcer l'utilisateur à trouver le nom exact
        openFileName.filter = "RealityScan.exe\0RealityScan.exe\0Applications (*.exe)\0*.exe\0";

        // Filter strings are pairs of display name and pattern separated by null characters, so
        // the dialog offers RealityScan.exe and any .exe. The 256-character buffer and its length
        // in maxFile bound the path the dialog can return.
        openFileName.file = new string(new char[256]);
        openFileName.maxFile = openFileName.file.Length;
        openFileName.fileTitle = new string(new char[64]);
        openFileName.maxFileTitle = openFileName.fileTitle.Length;
        openFileName.initialDir = "C:\\";
        openFileName.title = "Select RealityScan.exe";

        openFileName.flags = 0x00000800 | 0x00001000 | 0x00000008; // Flags standards

        if (GetOpenFileName(ref openFileName))
        {
            // Vérification de sécurité : le fichier choisi doit être l'exe
            if (openFileName.file.ToLower().EndsWith("realityscan.exe"))
            {
                // The check is case-insensitive and looks only at how the path ends; any other
                // pick logs an error and saves nothing.
                selectedPath = openFileName.file;
                Debug.Log("Chemin récupéré : " + selectedPath);
                PlayerPrefs.SetString("RS", selectedPath);
                PlayerPrefs.Save();
                NeedRS(false);
                GameObject.Find("Refiner").GetComponent<ColmapRefiner>().realityScanExePath = selectedPath;
            }
            else
            {
                Debug.LogError("This file is not RealityScan.exe");
            }
        }
    }
}

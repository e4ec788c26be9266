/*
 * Keeps the working project folder and the scan list UI in sync. Scans are folders copied into
 * currentProjectPath, and after each add or remove the list is rebuilt from the folders on disk
 * and the whole project is reloaded through the ColmapLoader on the "Loader" object. On start the
 * working folder under the saved install location is deleted and recreated empty, so each session
 * begins with no scans.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

public class ProjectManager : MonoBehaviour
{
    public string currentProjectPath;

    public List<string> scansNames;
    public GameObject scanPrefab;
    public Transform content;

    private void Start()
    {
        if (PlayerPrefs.HasKey("InstallLocation"))
        {
            // currentProjectPath is set only when an install location has been saved; otherwise it
            // keeps its inspector value.
            currentProjectPath = Path.Combine(PlayerPrefs.GetString("InstallLocation"), "BraneniaScanModules/currentProject");
            if (Directory.Exists(currentProjectPath))
                Directory.Delete(currentProjectPath, true);
            if (!Directory.Exists(currentProjectPath))
            {
                Directory.CreateDirectory(currentProjectPath);
                Debug.Log($"[EnsurePersistentFolder] Dossier créé : {currentProjectPath}");
            }
            else
            {
                Debug.Log($"[EnsurePersistentFolder] Dossier déjà présent : {currentProjectPath}");
            }
        }
    }

    public void AddScan(string scanPath)
    {
        // The scan keeps its folder name inside the project, and files of the same name are
        // overwritten.
        CopyDirectory(scanPath, Path.Combine(currentProjectPath, Path.GetFileName(scanPath)), true);

        RefreshScansInProject();
    }

    public void RefreshScansInProject()
    {

        ClearChildren(content);
        scansNames = new List<string>();
        foreach (string dir in Directory.GetDirectories(currentProjectPath))
        {
            // The backup folder stays on disk but is not shown as a scan.
            if (Path.GetFileName(dir) != "_refine_backups")
            {
                GameObject scanUI = Instantiate(scanPrefab);
                scanUI.transform.SetParent(content, false);
                scanUI.transform.Find("ScanName").GetComponent<TMP_Text>().text = Path.GetFileName(dir);
                
                // Stores the full folder path, not just the displayed name.
                scansNames.Add(dir);
            }
        }
        GameObject.Find("Loader").GetComponent<ColmapLoader>().LoadProjectFolder(currentProjectPath);
    }

    public void RemoveScan(string scanName)
    {
        foreach (string dir in Directory.GetDirectories(currentProjectPath))
        {
            // Matching is by folder name only, compared exactly.
            if (Path.GetFileName(dir) == scanName)
            {
                Directory.Delete(dir, true);
            }
        }
        RefreshScansInProject();
    }

    public void ClearChildren(Transform parent)
    {
        // Destroy takes effect at the end of the frame, so the children are still counted during
        // the loop, and list items created afterwards in the same call survive.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Destroy(parent.GetChild(i).gameObject);
        }
    }

    public static void CopyDirectory(string sourceDir, string targetDir, bool overwrite = true)
    {
        // Crée le dossier cible s’il n’existe pas
        if (!Directory.Exists(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        // Copie des fichiers
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string fileName = Path.GetFileName(file);
            string destFile = Path.Combine(targetDir, fileName);
            // With overwrite false, an existing destination file makes File.Copy throw.
            File.Copy(file, destFile, overwrite);
        }

        // Copie des sous-dossiers (récursif)
        foreach (string subDir in Directory.GetDirectories(sourceDir))
        {
            string dirName = Path.GetFileName(subDir);
            string destSubDir = Path.Combine(targetDir, dirName);
            CopyDirectory(subDir, destSubDir, overwrite);
        }
    }

}

/*
 * Runs the DA3 densifier executable on every scan folder of the working project, one folder at a
 * time, inside a coroutine so frames keep running. Densify starts the coroutine. The project path
 * comes from the Project object, and the executable path from the InstallLocation preference.
 * After each process exits, the loader reloads that scan. When the loop ends, or right away if the
 * executable is missing, the automatic pipeline's final export step is started through the
 * reference that WindowsFolderPicker holds.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;

/// <summary>
/// Densifie les scans du projet de travail avec le module DA3, un scan après l'autre, puis passe
/// à l'étape finale du pipeline automatique.
/// </summary>
public class ColmapRefiner : MonoBehaviour
{
    public string realityScanExePath;

    [Header("DA3")]
    public string densifierFileName = "DA3Densify.exe";

    public void Densify()
    {
        StartCoroutine(DensifyRoutine());
    }

    IEnumerator DensifyRoutine()
    {
        string projectPath = GameObject.Find("Project").GetComponent<ProjectManager>().currentProjectPath;
        string exePath = Path.Combine(PlayerPrefs.GetString("InstallLocation"), "SplataraScanModules/DA3", densifierFileName);
        ColmapLoader loader = GameObject.Find("Loader").GetComponent<ColmapLoader>();

        if (!File.Exists(exePath))
        {
            UnityEngine.Debug.LogError("[DA3] Module introuvable : " + exePath);
        }
        else
        {
            foreach (string scan in Directory.GetDirectories(projectPath))
            {
                // This folder is skipped, so it is never densified or reloaded as a scan.
                if (Path.GetFileName(scan) == "_refine_backups") continue;
                UnityEngine.Debug.Log("[DA3] Densification : " + scan);

                Process process = new Process();
                process.StartInfo.FileName = exePath;
                // The folder path is wrapped in quotes so that spaces keep it one argument, and
                // any quotes inside it are removed so they cannot end that argument early.
                process.StartInfo.Arguments = "\"" + scan.Replace("\"", "") + "\"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.OutputDataReceived += (sender, args) => { if (args.Data != null) UnityEngine.Debug.Log($"[DA3] {args.Data}"); };
                process.ErrorDataReceived += (sender, args) => { if (args.Data != null) UnityEngine.Debug.LogError($"[DA3 Error] {args.Data}"); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // On attend la fin du processus sans geler les frames.
                while (!process.HasExited) yield return null;
                // HasExited is already true here, but the parameterless WaitForExit also waits
                // until the redirected output and error handlers have delivered their last lines.
                process.WaitForExit();

                // Each scan is reloaded right after its own densification, before the next process
                // starts.
                loader.RefreshScan3D(scan);
            }
        }

        // Reached whether or not the module was found.
        GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.LaunchEndStep();
    }
}

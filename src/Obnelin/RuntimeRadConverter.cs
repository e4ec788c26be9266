/*
 * Starts the RAD converter executable from the install location's module folder on an exported
 * .sog file, and writes a .rad next to it under the same name. StartConversion returns as soon as
 * the process is launched and does not wait for it to finish. Converter output reaches the log
 * line by line as it arrives. A missing executable only logs an error.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Obnelin
{
    /// <summary>
    /// Convertit le .sog exporté en .rad (écrit à côté) avec le module RAD.
    /// </summary>
    public class RuntimeRadConverter : MonoBehaviour
    {
        public string converterFileName = "RadConverter.exe";

        public void StartConversion(string sogPath)
        {
            string exePath = Path.Combine(PlayerPrefs.GetString("InstallLocation"), "SplataraScanModules/RAD", converterFileName);
            if (!File.Exists(exePath))
            {
                UnityEngine.Debug.LogError("[RAD] Convertisseur introuvable : " + exePath);
                return;
            }
            // Only the extension changes, so for example export/scan.sog becomes export/scan.rad
            // in the same folder.
            string radPath = Path.ChangeExtension(sogPath, ".rad");

            Process process = new Process();
            process.StartInfo.FileName = exePath;
            // Each path is quoted and has its quotes removed, so each one stays a single argument
            // even when it contains spaces.
            process.StartInfo.Arguments = $"\"{sogPath.Replace("\"", "")}\" \"{radPath.Replace("\"", "")}\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;

            // Les logs du convertisseur arrivent sur des threads de travail, comme pour UpscalerTool.
            process.OutputDataReceived += (sender, args) => { if (args.Data != null) UnityEngine.Debug.Log($"[RAD] {args.Data}"); };
            process.ErrorDataReceived += (sender, args) => { if (args.Data != null) UnityEngine.Debug.LogError($"[RAD Error] {args.Data}"); };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            UnityEngine.Debug.Log("[RAD] Conversion lancée : " + radPath);
        }
    }
}

using UnityEngine;
using System.Diagnostics;
using System.IO;

public class UpscalerTool : MonoBehaviour
{
    [Header("Configuration")]
    [Tooltip("Chemin absolu du dossier contenant vos images PNG d'origine (1280x960)")]
    public string inputFolderPath = @"C:\MonProjet\InputImages"; 

    [Tooltip("Chemin absolu où les images 4K seront sauvegardées")]
    public string outputFolderPath = @"C:\MonProjet\OutputImages";

    [Tooltip("Facteur d'agrandissement (4 pour passer de 960p à ~4K/5K)")]
    [Range(2, 4)]
    public int scaleFactor = 4;

    // On fixe le modèle pour la qualité optimale demandée
    private const string ModelName = "realesrgan-x4plus";
    private const string ExeName = "realesrgan-ncnn-vulkan.exe";

    [ContextMenu("Lancer l'Upscaling")]
    public void StartUpscaling()
    {
        // 1. Vérification des chemins
        if (!Directory.Exists(inputFolderPath))
        {
            UnityEngine.Debug.LogError($"Le dossier d'entrée n'existe pas : {inputFolderPath}");
            return;
        }
        if (!Directory.Exists(outputFolderPath))
        {
            Directory.CreateDirectory(outputFolderPath);
        }

        // 2. Chemin de l'exécutable
        string exePath = Path.Combine(Application.streamingAssetsPath, "RealESRGAN", ExeName);
        
        // Correction des slashs pour Windows
        exePath = exePath.Replace("/", "\\");

        if (!File.Exists(exePath))
        {
            UnityEngine.Debug.LogError($"Impossible de trouver l'exécutable ici : {exePath}. Vérifiez qu'il est bien dans Assets/StreamingAssets/RealESRGAN/");
            return;
        }

        // 3. Construction de la commande
        string arguments = $"-i {QuoteArgument(inputFolderPath)} -o {QuoteArgument(outputFolderPath)} -n {ModelName} -s {scaleFactor} -f png";

        UnityEngine.Debug.Log($"Démarrage de Real-ESRGAN avec le modèle {ModelName}...");

        // 4. Lancement du processus
        Process process = new Process();
        process.StartInfo.FileName = exePath;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.CreateNoWindow = true;

        // Capture des logs pour la console Unity
        process.OutputDataReceived += (sender, args) => {
            if (args.Data != null) UnityEngine.Debug.Log($"[Real-ESRGAN] {args.Data}");
        };
        process.ErrorDataReceived += (sender, args) => {
            if (args.Data != null) UnityEngine.Debug.LogError($"[Real-ESRGAN Error] {args.Data}");
        };

        // Returns without waiting; the output lines arrive on worker threads through the handlers
        // above. Once it has exited and its output is read, the process releases its handles.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.Exited += (sender, args) => { process.WaitForExit(); process.Dispose(); };
        process.EnableRaisingEvents = true;

        UnityEngine.Debug.Log("Processus lancé en arrière-plan ! Surveillez la console.");
    }

    // Met un chemin entre guillemets sans qu'il puisse fermer la citation ni ajouter d'arguments
    private static string QuoteArgument(string value)
    {
        string cleaned = (value ?? string.Empty).Replace("\"", "");
        // Trailing backslashes are doubled so that the closing quote is not escaped, e.g. C:\out\
        // becomes "C:\out\\".
        int trailingBackslashes = cleaned.Length - cleaned.TrimEnd('\\').Length;
        return "\"" + cleaned + new string('\\', trailingBackslashes) + "\"";
    }
}

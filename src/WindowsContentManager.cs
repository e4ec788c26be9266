/*
 * Moves the modules folder from a saved install root to a newly chosen one, then downloads each
 * configured module as a zip, extracts it into its own folder and deletes the zip. Start stores a
 * default root in PlayerPrefs and shrinks this object to zero scale when every module folder
 * already exists. OnClickStart runs the whole sequence: move the old folder, save the new root,
 * refresh the scan list, move the capture folder, then size, download and extract each module in
 * turn. Downloads use parallel byte ranges when the server answers a one-byte range request with
 * 206, otherwise a single stream. Work on background threads reports progress by queueing UI
 * updates on UnityMainThreadDispatcher, and the first module that fails stops the loop.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using Michsky.MUIP;

public class WindowsContentManager : MonoBehaviour
{
    /// <summary>
    /// The link is the URL to download; folderName names both the zip (folderName.zip) and the
    /// extraction folder under SplataraScanModules.
    /// </summary>
    [System.Serializable]
    public struct ModuleData
    {
        public string link;
        public string folderName;
    }

    [Header("Configuration")]
    public List<ModuleData> modules;

    [Header("UI")]
    public TMP_Text statusText;
    public ProgressBar progressBar;

    /// <summary>
    /// Set in OnClickStart to the new root plus SplataraScanModules; every zip and extraction path
    /// is built under it.
    /// </summary>
    private string selectedPath;
    /// <summary>
    /// Created anew on each OnClickStart run; its token is passed to both download paths.
    /// </summary>
    private CancellationTokenSource cts;
    /// <summary>
    /// Shared by every recursive call of one move, so progress counts all subfolders against a
    /// single total.
    /// </summary>
    private int _filesMoved; // Compteur de fichiers déplacés

    public QuestWatcherUI scanlist;
    void Start()
    {
        // Called here on the main thread, before any background task in this class calls it.
        UnityMainThreadDispatcher.Instance();
        // On first run the default root is persistentDataPath.
        if (!PlayerPrefs.HasKey("InstallLocation"))
            PlayerPrefs.SetString("InstallLocation", Application.persistentDataPath);

        bool allModulesDownloaded = true;
        // With root C:\Data and a module folderName "A", this checks
        // C:\Data\SplataraScanModules\A; one missing folder clears the flag, and an empty modules
        // list leaves it true.
        foreach(var module in modules) if(!Directory.Exists(Path.Combine(Path.Combine(PlayerPrefs.GetString("InstallLocation"), "SplataraScanModules"), module.folderName))) allModulesDownloaded = false;
        // When all folders exist the field shows the saved root and the panel is scaled to zero;
        // otherwise the field shows persistentDataPath, not the saved root.
        if (allModulesDownloaded)
        {
            GameObject.Find("InstallLocation").GetComponent<TMP_InputField>().text = PlayerPrefs.GetString("InstallLocation");
            transform.localScale = Vector3.zero;
        }
        else GameObject.Find("InstallLocation").GetComponent<TMP_InputField>().text = Application.persistentDataPath;

    }

    /// <summary>
    /// Does nothing if the source is missing; otherwise counts files once, moves them on a worker
    /// thread, removes what is left of the source and refreshes the scan list. Exceptions are
    /// logged, not rethrown, so OnClickStart carries on after a failed move.
    /// </summary>
    private async Task CheckAndMoveDirectoryAsync(string sourcePath, string destinationPath)
    {
        if (!Directory.Exists(sourcePath))
        {
            return;
        }

        try
        {
            statusText.text = "Preparing transfer...";


            // Counts files in all subfolders so that every recursive call divides by the same
            // total.
            int totalFiles = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories).Length;
            _filesMoved = 0;


            await Task.Run(() => {
                MoveDirectoryContentsWithProgress(sourcePath, destinationPath, totalFiles);

                // The recursive mover removes only folders it emptied; anything still there is
                // deleted recursively here.
                if (Directory.Exists(sourcePath))
                    Directory.Delete(sourcePath, true);
            });

            Debug.Log("Transfert terminé avec succès.");
            scanlist.ListQuestFolders();
        }
        catch (Exception ex)
        {
            Debug.LogError("Erreur lors du déplacement du dossier : " + ex.Message);
        }
    }

    /// <summary>
    /// Moves this level's files, recurses into each subfolder, then removes this folder if it ended
    /// up empty. A file already at the destination is deleted first because File.Move throws when
    /// the target exists.
    /// </summary>
    private void MoveDirectoryContentsWithProgress(string sourceDir, string destDir, int totalFiles)
    {
        if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string fileName = Path.GetFileName(file);
            string destFile = Path.Combine(destDir, fileName);

            if (File.Exists(destFile)) File.Delete(destFile);
            File.Move(file, destFile);

            _filesMoved++;
            // Copied into a local so the queued callback shows this file's count rather than a
            // later value.
            int currentMoved = _filesMoved;

            // Guards the division; moving the 3rd of 12 files gives prog = 25.
            if (totalFiles > 0)
            {
                float prog = ((float)currentMoved / totalFiles) * 100f;
                // This runs on a worker thread, so UI changes are queued for the main thread.
                UnityMainThreadDispatcher.Instance().Enqueue(() => {
                    progressBar.currentPercent = prog;
                    progressBar.UpdateUI();
                    statusText.text = $"Transferring files: {prog:F0}% ({currentMoved}/{totalFiles})";
                });
            }
        }

        foreach (string subDir in Directory.GetDirectories(sourceDir))
        {
            string subDirName = Path.GetFileName(subDir);
            string destSubDir = Path.Combine(destDir, subDirName);

            MoveDirectoryContentsWithProgress(subDir, destSubDir, totalFiles);
        }

        // Non-recursive delete, reached only when the folder is empty.
        if (Directory.GetFiles(sourceDir).Length == 0 && Directory.GetDirectories(sourceDir).Length == 0)
        {
            Directory.Delete(sourceDir, false);
        }
    }

    /// <summary>
    /// Entry point for the start button. Each await resumes the steps in order, and the download
    /// loop runs only after both folder moves have finished.
    /// </summary>
    public async void OnClickStart()
    {
        string newRootFolder = GameObject.Find("InstallLocation").GetComponent<TMP_InputField>().text;
        // An empty saved root skips the move.
        string oldRootFolder = PlayerPrefs.HasKey("InstallLocation") ? PlayerPrefs.GetString("InstallLocation") : "";

        // The same folder typed with another case or a trailing separator is not a move: its
        // files would be deleted before being moved onto themselves.
        if (!string.IsNullOrEmpty(oldRootFolder) && !string.Equals(oldRootFolder.TrimEnd('\\', '/'), newRootFolder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {

            string oldCaptureDir = Path.Combine(oldRootFolder, "SplataraScanModules");
            string newCaptureDir = Path.Combine(newRootFolder, "SplataraScanModules");
            // With old root C:\A and new root D:\B this moves C:\A\SplataraScanModules into
            // D:\B\SplataraScanModules.
            await CheckAndMoveDirectoryAsync(oldCaptureDir, newCaptureDir);

        }

        // Saved only after the move, so a saved root always points where the files were sent.
        PlayerPrefs.SetString("InstallLocation", newRootFolder);
        PlayerPrefs.Save();
        // La liste relit l'emplacement enregistré : on la refait une fois celui-ci à jour.
        scanlist.ListQuestFolders();


        //download des modules

        selectedPath = Path.Combine(newRootFolder, "SplataraScanModules");
        if (!Directory.Exists(selectedPath)) Directory.CreateDirectory(selectedPath);

        // A capture folder under persistentDataPath is moved in as the capture subfolder of the
        // modules folder.
        string oldPersistent = Path.Combine(Application.persistentDataPath, "capture");
        string newCapture = Path.Combine(selectedPath, "capture");

        await CheckAndMoveDirectoryAsync(oldPersistent, newCapture);

        cts = new CancellationTokenSource();

        foreach (var module in modules)
        {
            try
            {


                // The zip sits next to its target folder, for a module "A" at selectedPath\A.zip.
                string zipFilePath = Path.Combine(selectedPath, module.folderName + ".zip");


                statusText.text = "Checking server...";
                // Null when the response has no Content-Length header; that case is reported as
                // unreachable, and request exceptions land in the same catch.
                long? totalSize = await GetRemoteFileSize(module.link);

                if (!totalSize.HasValue)
                    throw new Exception("Server unreachable.");

                // Read by UpdateUIProgress to name the module in the status text.
                currentDownload = module.folderName;

                await DownloadSmartAsync(module.link, zipFilePath, totalSize.Value);

                statusText.text = "Extracting...";
                await ExtractZipWithProgress(zipFilePath, Path.Combine(selectedPath, module.folderName));


                // Deleted only after extraction succeeds; a failure leaves the zip in place.
                if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
            }
            catch (Exception ex)
            {
                // Queued behind the progress updates still waiting, so none of them hides it.
                UnityMainThreadDispatcher.Instance().Enqueue(() => statusText.text = "Error: " + ex.Message);
                Debug.LogError(ex);
                // Returning skips the remaining modules, and the panel keeps its scale.
                return;
            }
        }

        statusText.text = "Process Finished !";
        // Reached only when every module downloaded and extracted without an exception.
        transform.localScale = Vector3.zero;
    }


    #region

    /// <summary>
    /// A value of 1 or less forces the single-stream download even when ranges are supported.
    /// </summary>
    public int numberOfChunks = 5;
    private string currentDownload = "";

    private async Task DownloadSmartAsync(string url, string finalZipPath, long totalSize)
    {

        bool canUseChunks = await CheckRangeSupport(url);

        if (canUseChunks && numberOfChunks > 1)
        {
            statusText.text = "Downloading...";
            await DownloadInChunksAsync(url, finalZipPath, totalSize, numberOfChunks, cts.Token);
        }
        else
        {
            statusText.text = "Downloading...";
            await DownloadSingleAsync(url, finalZipPath, totalSize, cts.Token);
        }
    }

    private async Task<bool> CheckRangeSupport(string url)
    {
        using (HttpClient client = new HttpClient())
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            // Asks for byte 0 only; 206 Partial Content means ranges are honoured, while 200 means
            // the server sent the whole file.
            request.Headers.Range = new RangeHeaderValue(0, 0);
            HttpResponseMessage response = await client.SendAsync(request);
            return (int)response.StatusCode == 206;
        }
    }

    /// <summary>
    /// Splits the file into contiguous ranges, downloads them concurrently into
    /// finalPath_parts\part_i, joins them in index order and deletes the temporary folder.
    /// </summary>
    private async Task DownloadInChunksAsync(string url, string finalPath, long totalSize, int chunks, CancellationToken token)
    {
        string tempFolder = finalPath + "_parts";
        // Leftover parts from an earlier run are cleared so they cannot be merged.
        if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true);
        Directory.CreateDirectory(tempFolder);

        // For 1003 bytes and 5 chunks partSize is 200, giving 0-199, 200-399, 400-599, 600-799 and
        // 800-1002; the last range takes the remainder.
        long partSize = totalSize / chunks;
        List<Task> downloadTasks = new List<Task>();
        // Each part task writes only its own slot, and the slots sum to the bytes received so far.
        long[] progressArray = new long[chunks];

        for (int i = 0; i < chunks; i++)
        {
            long start = i * partSize;
            long end = (i == chunks - 1) ? totalSize - 1 : start + partSize - 1;

            downloadTasks.Add(DownloadPart(url, tempFolder, start, end, i, progressArray, totalSize, token));
        }

        // If any part throws, WhenAll rethrows and the merge does not run.
        await Task.WhenAll(downloadTasks);

        statusText.text = "Merging chunks...";

        using (FileStream finalStream = new FileStream(finalPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
        {
            // Parts are appended in index order because each covers the range right after the
            // previous one.
            for (int i = 0; i < chunks; i++)
            {
                string partPath = Path.Combine(tempFolder, $"part_{i}");
                using (FileStream partStream = new FileStream(partPath, FileMode.Open, FileAccess.Read))
                {
                    await partStream.CopyToAsync(finalStream);
                }
                File.Delete(partPath);
            }
            await finalStream.FlushAsync();
        }

        // A non-recursive delete works because every part file was deleted during the merge.
        Directory.Delete(tempFolder);
    }

    private async Task DownloadPart(string url, string tempFolder, long start, long end, int index, long[] progress, long totalSize, CancellationToken token)
    {
        using (HttpClient client = new HttpClient())
        {
            client.Timeout = TimeSpan.FromMinutes(60);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Range = new RangeHeaderValue(start, end);

            // ResponseHeadersRead streams the body instead of buffering the whole range in memory.
            using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
            using (Stream stream = await response.Content.ReadAsStreamAsync())
            using (FileStream fs = new FileStream(Path.Combine(tempFolder, $"part_{index}"), FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[65536];
                int read;

                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, read, token);
                    progress[index] += read;

                    // Reports the sum over all slots, so the bar shows combined progress from
                    // every part.
                    UpdateUIProgress(progress.Sum(), totalSize);
                }
            }
        }
    }

    private async Task DownloadSingleAsync(string url, string path, long totalSize, CancellationToken token)
    {
        using (HttpClient client = new HttpClient())
        using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
        using (Stream stream = await response.Content.ReadAsStreamAsync())
        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            byte[] buffer = new byte[65536];
            long totalRead = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                await fs.WriteAsync(buffer, 0, read, token);
                totalRead += read;
                UpdateUIProgress(totalRead, totalSize);
            }
        }
    }

    private async Task<long?> GetRemoteFileSize(string url)
    {
        using (HttpClient client = new HttpClient())
        {
            // ResponseHeadersRead returns once headers arrive; only the Content-Length header is
            // used and the body is not read.
            var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            return response.Content.Headers.ContentLength;
        }
    }

    private void UpdateUIProgress(long current, long total)
    {
        // For 52428800 of 104857600 bytes this shows 50.0% and 50 Mo; the Mo figure uses integer
        // division.
        float percent = ((float)current / total) * 100f;

        UnityMainThreadDispatcher.Instance().Enqueue(() => {
            progressBar.currentPercent = percent;
            progressBar.UpdateUI();
            statusText.text = "Downloading " + currentDownload + $" : {percent:F1}% ({current / 1024 / 1024} Mo)";
        });

    }
    #endregion

    private async Task ExtractZipWithProgress(string zipPath, string extractPath)
    {
        if (!Directory.Exists(extractPath)) Directory.CreateDirectory(extractPath);

        // A trailing separator makes the prefix test exact, so a sibling such as ...\A2 cannot
        // pass as inside ...\A.
        string extractRoot = Path.GetFullPath(extractPath);
        if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            extractRoot += Path.DirectorySeparatorChar;

        await Task.Run(() =>
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                int totalEntries = archive.Entries.Count;
                int currentEntry = 0;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Each entry is resolved to a full path; one that resolves outside the root,
                    // for example through "..", throws and aborts this module.
                    string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));

                    if (!destinationPath.StartsWith(extractRoot, StringComparison.Ordinal))
                        throw new IOException("Archive entry is outside the extraction folder: " + entry.FullName);

                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // Dossier : on crée juste l'arborescence
                        Directory.CreateDirectory(destinationPath);
                    }
                    else
                    {
                        // Fichier : on garantit que le dossier parent existe avant l'extraction
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                        // Overwrites existing files, so reinstalling into an existing folder
                        // works.
                        entry.ExtractToFile(destinationPath, true);
                    }

                    currentEntry++;
                    // Copied into a local so the queued UI callback shows this entry's count.
                    int current = currentEntry;

                    // Update Progress UI
                    float prog = ((float)currentEntry / totalEntries) * 100f;
                    // Queued from the worker thread, so the bar and text change on the main
                    // thread.
                    UnityMainThreadDispatcher.Instance().Enqueue(() => {
                        progressBar.currentPercent = prog;
                        statusText.text = $"Extracting: {prog:F0}% ({current}/{totalEntries})";
                        progressBar.UpdateUI();
                    });
                }
            }
        });
    }
}

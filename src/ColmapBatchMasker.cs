/*
 * Batch-masks the images of COLMAP text-format reconstruction folders with the SemanticMasker on
 * the same object, then prunes 3D points that land on masked-out pixels. LaunchMaskage fills
 * foldersToProcess, either by scanning the project root or from the loader's selection, and
 * RunProcess starts ProcessBatchRoutine. That coroutine runs ProcessSingleFolder for one folder at
 * a time, then asks the loader to rescan it. Each folder pass snapshots the image files, creates
 * or reuses a master backup, and can rebuild images.txt and points3D.txt from that backup through
 * SmartRestoreGeometry. It then masks each image from its backed-up original and rewrites both
 * text files with the collected point IDs. Start must have run first, because the coroutines
 * depend on the cached _masker and _loader.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using TMPro;
using System.Globalization;
using System.Text;

/// <summary>
/// Guarantees a SemanticMasker exists, so the GetComponent calls in Start and RunProcess find one.
/// </summary>
[RequireComponent(typeof(SemanticMasker))] // On peut le garder sur le même objet
public class ColmapBatchMasker : MonoBehaviour
{
    [Header("Input")]
    [Tooltip("Liste des dossiers à traiter (Remplie automatiquement).")]
    public List<string> foldersToProcess = new List<string>();
    
    /// <summary>
    /// When false, images are still restored from the backup and decoded but not masked, so no
    /// points are collected for removal and images.txt is left as restored.
    /// </summary>
    public bool processImages = true;
    /// <summary>
    /// Enables parsing of POINTS2D observations and the removal of 3D points seen on transparent
    /// mask pixels.
    /// </summary>
    public bool filterPoints3D = true;
    [Header("Helpers")]
    public GameObject project;
    /// <summary>
    /// Only set by LaunchMaskage from the ProjectManager, so calling PopulateFromRoot from the
    /// context menu beforehand returns without doing anything.
    /// </summary>
    private string rootDirectoryToSearch;
    
    [Header("Backup Settings")]
    [Tooltip("Créer un backup unique '_MASTER_ORIGINAL' et toujours partir de lui.")]
    public bool useMasterBackup = true;
    [Tooltip("Si coché, recharge la géométrie originale depuis le backup MAIS respecte les suppressions d'images que vous avez faites.")]
    public bool resetGeometryEachRun = true;

    [Header("Options")]
    [Tooltip("Si coché, applique le masque UNIQUEMENT sur les images sélectionnées dans le Loader.")]
    public bool processOnlySelected = false; 

    [Header("UI References")]
    public TMP_Text globalStatusText;
    public TMP_Text currentStatusText;
    public TMP_Text globalProgressText;

    private SemanticMasker _masker;
    private ColmapLoader _loader;
    /// <summary>
    /// Subfolder name inside each scan folder; once it exists, ProcessSingleFolder no longer copies
    /// into it.
    /// </summary>
    private const string MASTER_BACKUP_NAME = "_MASTER_ORIGINAL";

    #region Context Menu (Unity Interaction)

    /// <summary>
    /// Caches the masker and looks for the loader on the object named "Loader" first, then on any
    /// ColmapLoader in the scene.
    /// </summary>
    void Start()
    {
        _masker = GetComponent<SemanticMasker>();
        GameObject loaderGo = GameObject.Find("Loader");
        if (loaderGo != null)
            _loader = loaderGo.GetComponent<ColmapLoader>();
        else
            _loader = FindObjectOfType<ColmapLoader>();
    }
    /// <summary>
    /// Entry point: the folder picker's automatic flag decides between scanning the project root
    /// and using the loader selection.
    /// </summary>
    public void LaunchMaskage() {
        if (project != null) {
            rootDirectoryToSearch = project.GetComponent<ProjectManager>().currentProjectPath;
        }
        if (GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.IsAutomaticProcessing) {
            PopulateFromRoot();
        } else {
            PopulateFromSelection();
        }
        
        RunProcess();
    }

    // Remplit la liste interne basée sur ce qui est sélectionné dans le Loader
    void PopulateFromSelection()
    {
        // Clearing first means an empty selection leaves the list empty, so the RunProcess call
        // that follows exits without starting a batch.
        foldersToProcess.Clear();
        // 1. Récupérer les images sélectionnées
        HashSet<string> selectedPaths = _loader.GetSelectedImagesPaths();
        if (selectedPaths.Count == 0)
        {
            Debug.LogWarning("Aucune image sélectionnée !");
            return;
        }

        // 2. Extraire les dossiers parents uniques
        HashSet<string> folders = new HashSet<string>();
        foreach (string imgPath in selectedPaths)
        {
            // GetDirectoryName can return null or empty for a root path; such entries are skipped.
            string dir = Path.GetDirectoryName(imgPath);
            if (!string.IsNullOrEmpty(dir)) folders.Add(dir);
        }

        // The HashSet removes duplicates, so 10 selected images spread over 2 folders give 2
        // entries.
        foldersToProcess = folders.ToList();
        Debug.Log($"Mode Sélection : {selectedPaths.Count} images réparties dans {foldersToProcess.Count} dossiers.");
    }

    [ContextMenu("Auto-Populate from Root Directory")]
    public void PopulateFromRoot()
    {
        // Returns before Clear, so an invalid root leaves the previous folder list in place.
        if (string.IsNullOrEmpty(rootDirectoryToSearch) || !Directory.Exists(rootDirectoryToSearch)) return;

        foldersToProcess.Clear();
        // Only direct children of the root are checked, and only those containing points3D.txt are
        // kept as reconstruction folders.
        string[] subDirs = Directory.GetDirectories(rootDirectoryToSearch, "*", SearchOption.TopDirectoryOnly);
        
        foreach (var dir in subDirs)
        {
            if (File.Exists(Path.Combine(dir, "points3D.txt")))
            {
                foldersToProcess.Add(dir);
            }
        }
    }

    [ContextMenu("RUN BATCH")]
    public void RunProcess()
    {
        if (_masker == null) _masker = GetComponent<SemanticMasker>(); // Re-check au cas où
        if (foldersToProcess.Count == 0) return;
        // Work runs as a coroutine, so image decoding and masking are spread across frames.
        StartCoroutine(ProcessBatchRoutine());
    }
    
    #endregion

    #region Core Logic

    IEnumerator ProcessBatchRoutine()
    {
        // The engine is reset once per batch, not once per folder.
        _masker.ForceResetEngine();
        
        // If neither branch runs, the set stays empty, and with processOnlySelected set every
        // image is then skipped.
        HashSet<string> selectedImagesSet = new HashSet<string>();
        if (processOnlySelected && !GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.IsAutomaticProcessing && _loader != null)
        {
            selectedImagesSet = _loader.GetSelectedImagesPaths();
        }
        else if (GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.IsAutomaticProcessing)
        {
            // In automatic mode every loader image counts as selected, so the processOnlySelected
            // filter lets all of them through.
            selectedImagesSet = _loader.GetAllImagesPaths();
        }

        int totalFolders = foldersToProcess.Count;
        int folderIndex = 0;

        foreach (string folderPath in foldersToProcess)
        {
            folderIndex++;
            
            // Update Batch UI
            if (globalProgressText) globalProgressText.text = $"Processing Folder {folderIndex}/{totalFolders}";
            // The percentage is computed before the folder runs: folder 2 of 4 shows 50%, and the
            // last folder shows 100% while it is still being processed.
            if (globalStatusText) globalStatusText.text = $"{((float)folderIndex / totalFolders) * 100:F0}%";

            // On 'wait' que le dossier soit fini avant de passer au suivant
            yield return StartCoroutine(ProcessSingleFolder(folderPath, selectedImagesSet)); 

            if (_loader != null)
            {
                // The loader reloads the rewritten text files and the PNG thumbnails only after
                // the folder's files are final.
                _loader.RefreshScan3D(folderPath);
                _loader.ReloadThumbnailsForScan(folderPath); 
            }
            
            yield return new WaitForSeconds(0.5f); // Petit délai optionnel
        }

        // Nettoyage final
        if (_masker != null) _masker.ReleaseMemory();
        if (globalProgressText) globalProgressText.text = "ALL DONE";
        if (currentStatusText) currentStatusText.text = "Complete";
        // Manual runs stop here. Automatic runs go on to densification when DA3 is enabled, or
        // otherwise to the picker's end step.
        if (GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.IsAutomaticProcessing && GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.useDA3) {
            GameObject.Find("Refiner").GetComponent<ColmapRefiner>().Densify();
        } else if (GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.IsAutomaticProcessing) {
            GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.LaunchEndStep();
        }
    }

    /// <summary>
    /// Rewrites one COLMAP text folder in place: it restores from the backup, masks the images,
    /// then edits points3D.txt and images.txt.
    /// </summary>
    IEnumerator ProcessSingleFolder(string currentPath, HashSet<string> selectedSet)
    {
        // 1. Validations
        if (!Directory.Exists(currentPath)) yield break;
        string imagesTxtPath = Path.Combine(currentPath, "images.txt");
        string pointsPath = Path.Combine(currentPath, "points3D.txt");
        string camerasTxtPath = Path.Combine(currentPath, "cameras.txt");

        // A folder without images.txt or points3D.txt is skipped without any message.
        if (!File.Exists(imagesTxtPath) || !File.Exists(pointsPath)) yield break;

        // Récupérer la liste des fichiers MAINTENANT (avant que images.txt change)
        string[] currentFilesOnDisk = Directory.GetFiles(currentPath, "*.png")
            .Concat(Directory.GetFiles(currentPath, "*.tga"))
            .Concat(Directory.GetFiles(currentPath, "*.jpg"))
            .ToArray();

        // --- 2. GESTION DU BACKUP SMART ---
        string backupDir = Path.Combine(currentPath, MASTER_BACKUP_NAME);
        
        if (useMasterBackup)
        {
            if (currentStatusText) currentStatusText.text = "Checking Backup...";
            
            // A. Initialisation du Master (UNE SEULE FOIS)
            if (!Directory.Exists(backupDir))
            {
                Debug.Log($"[Backup] Création du Master Backup pour {currentPath}");
                // The backup is only filled when its folder does not exist yet, so it keeps the
                // state from the first run.
                Directory.CreateDirectory(backupDir);
                File.Copy(imagesTxtPath, Path.Combine(backupDir, "images.txt"));
                File.Copy(pointsPath, Path.Combine(backupDir, "points3D.txt"));
                if(File.Exists(camerasTxtPath)) File.Copy(camerasTxtPath, Path.Combine(backupDir, "cameras.txt"));

                int count = 0;
                foreach (var file in currentFilesOnDisk)
                {
                    File.Copy(file, Path.Combine(backupDir, Path.GetFileName(file)));
                    // Yields one frame every 50 copies; for example, 120 images yield after the
                    // 50th and 100th copy.
                    if (++count % 50 == 0) yield return null;
                }
            }

            // B. RESET GÉOMÉTRIE (Si demandé)
            if (resetGeometryEachRun)
            {
                // Rebuilds the text files from the backup, dropping images whose base name is no
                // longer on disk.
                if (currentStatusText) currentStatusText.text = "Smart Reset Geometry...";
                // On passe currentFilesOnDisk pour savoir quelles images existent "pour de vrai" maintenant
                SmartRestoreGeometry(backupDir, currentPath, currentFilesOnDisk);
            }
        }
        yield return null; 

        // --- 3. ANALYSE DES POINTS 3D ---
        HashSet<long> pointsToRemove = new HashSet<long>();
        
        // On lit images.txt TEL QU'IL EST MAINTENANT (Filtré par SmartRestore)
        string[] imgLines = File.ReadAllLines(imagesTxtPath);
        Dictionary<string, List<Point2DObs>> imagePointsMap = new Dictionary<string, List<Point2DObs>>();

        if (filterPoints3D)
        {
            if (currentStatusText) currentStatusText.text = "Parsing structure...";
            // images.txt stores each image as a header line followed by its POINTS2D line; ++i
            // below consumes that second line, even when it is empty.
            for (int i = 0; i < imgLines.Length; i++)
            {
                string line = imgLines[i].Trim();
                if (line.StartsWith("#") || string.IsNullOrEmpty(line)) continue;

                string[] header = line.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (header.Length == 0) continue;
                
                // SECURITÉ : On utilise juste le NOM sans extension (GetFileNameWithoutExtension)
                // Cela permet de comparer "img.png" (déjà masquée) avec ".Logs/.../img.jpg" (ColmapTxt)
                string imgNameKey = Path.GetFileNameWithoutExtension(header[header.Length - 1]);
                
                if (i + 1 < imgLines.Length)
                {
                    string pointsLine = imgLines[++i].Trim();
                    
                    // Only the first entry for a given base name is kept. Keys are bare file
                    // names without extension, so two images with the same name in different
                    // subfolders (or with another extension) share one entry.
                    if (!imagePointsMap.ContainsKey(imgNameKey))
                    {
                        string[] pData = pointsLine.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        List<Point2DObs> obsList = new List<Point2DObs>();
                        
                        // POINTS2D is a list of X Y POINT3D_ID triplets; an incomplete trailing
                        // triplet is ignored and -1 marks a keypoint with no 3D point. For
                        // example, "12.6 40.2 57" becomes (13, 40, 57).
                        for (int p = 0; p < pData.Length; p += 3)
                        {
                            if (p + 2 >= pData.Length) break;
                            float x = float.Parse(pData[p], CultureInfo.InvariantCulture);
                            float y = float.Parse(pData[p + 1], CultureInfo.InvariantCulture);

                            if (long.TryParse(pData[p + 2], out long pid) && pid != -1)
                            {
                                obsList.Add(new Point2DObs(Mathf.RoundToInt(x), Mathf.RoundToInt(y), pid));
                            }
                        }
                        imagePointsMap[imgNameKey] = obsList;
                    }
                }
            }
        }

        // --- 4. TRAITEMENT DES IMAGES ---
        int imgProcessCount = 0;
        // On parcourt la liste des fichiers qu'on avait au début
        foreach (string fullImgPath in currentFilesOnDisk)
        {
            string fileName = Path.GetFileName(fullImgPath);

            // Paths are normalized with GetFullPath, so the selected set must hold full paths to
            // match.
            if (processOnlySelected)
            {
                string normalizedDest = Path.GetFullPath(fullImgPath);
                if (!selectedSet.Contains(normalizedDest)) continue;
            }

            imgProcessCount++;
            if (currentStatusText) currentStatusText.text = "AI Masking: " + fileName;

            // --- RESTAURATION DE L'IMAGE ORIGINALE DEPUIS LE BACKUP ---
            if (useMasterBackup && Directory.Exists(backupDir))
            {
                // Each working file is overwritten with its backup before masking, so repeated
                // runs do not mask an already-masked image. If the exact name is missing, the
                // first backup file with the same base name is used, such as img.jpg for img.png.
                string backupFile = Path.Combine(backupDir, fileName);
                if (!File.Exists(backupFile))
                {
                    string baseName = Path.GetFileNameWithoutExtension(fileName);
                    var candidates = Directory.GetFiles(backupDir, baseName + ".*");
                    if (candidates.Length > 0) backupFile = candidates[0];
                }
                if (File.Exists(backupFile)) File.Copy(backupFile, fullImgPath, true);
            }

            byte[] fileData = File.ReadAllBytes(fullImgPath);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            Texture2D originalTex = new Texture2D(2, 2);
            originalTex.LoadImage(fileData);

            if (processImages)
            {
                Texture2D maskedTex = _masker.ApplyMasking(originalTex);
                
                // Output is always PNG. A non-PNG source such as a.jpg is deleted after a.png is
                // written, and the case-insensitive comparison keeps A.PNG from deleting itself.
                string newPath = Path.ChangeExtension(fullImgPath, ".png");
                File.WriteAllBytes(newPath, maskedTex.EncodeToPNG());
                if (!fullImgPath.Equals(newPath, System.StringComparison.OrdinalIgnoreCase)) File.Delete(fullImgPath);

                if (filterPoints3D && imagePointsMap.TryGetValue(Path.GetFileNameWithoutExtension(fileName), out var observations))
                {
                    foreach (var obs in observations)
                    {
                        int texX = obs.x;
                        // COLMAP pixel rows count from the top while GetPixel rows count from the
                        // bottom; with a height of 1080, y=0 reads row 1079. Coordinates only line
                        // up if the mask has the same resolution as the image in images.txt.
                        int texY = maskedTex.height - 1 - obs.y; 

                        // Observations outside the mask texture are ignored.
                        if (texX >= 0 && texX < maskedTex.width && texY >= 0 && texY < maskedTex.height)
                        {
                            Color p = maskedTex.GetPixel(texX, texY);
                            // A point is dropped if any single image sees it on a pixel with alpha
                            // below 0.1.
                            if (p.a < 0.1f) pointsToRemove.Add(obs.id);
                        }
                    }
                }
                // Destroy is deferred and only valid in play mode; in the editor DestroyImmediate
                // frees the texture at once.
                if (Application.isPlaying) Destroy(maskedTex); else DestroyImmediate(maskedTex);
            }
            if (Application.isPlaying) Destroy(originalTex); else DestroyImmediate(originalTex);
            
            // One image per frame keeps the UI and status text updating.
            yield return null;
        }

        // --- 5. ÉCRITURE ---
        if (filterPoints3D && pointsToRemove.Count > 0)
        {
            if (currentStatusText) currentStatusText.text = $"Removing {pointsToRemove.Count} bad points...";
            string[] ptLines = File.ReadAllLines(pointsPath);
            List<string> newPoints = new List<string>();
            foreach(var pline in ptLines) {
                if(pline.StartsWith("#") || string.IsNullOrEmpty(pline)) { newPoints.Add(pline); continue; }
                string[] cols = pline.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if(cols.Length > 0 && long.TryParse(cols[0], out long pid)) {
                    if(!pointsToRemove.Contains(pid)) newPoints.Add(pline);
                } else newPoints.Add(pline);
            }
            File.WriteAllLines(pointsPath, newPoints);
            Debug.Log($"[Clean] {currentPath} : {pointsToRemove.Count} points supprimés.");
        }

        // Runs whenever images may have been renamed to .png or point IDs need unlinking.
        if (processImages || (filterPoints3D && pointsToRemove.Count > 0))
        {
            if (currentStatusText) currentStatusText.text = "Updating images.txt...";
            string[] lines = File.ReadAllLines(imagesTxtPath);
            List<string> finalLines = new List<string>();
            // Header lines are trimmed and rejoined with single spaces, so their original spacing
            // is not kept.
            for(int i=0; i<lines.Length; i++) {
                string line = lines[i].Trim();
                if(line.StartsWith("#") || string.IsNullOrEmpty(line)) { finalLines.Add(line); continue; }
                string[] header = line.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if(header.Length > 0) {
                    string originalName = header[header.Length-1];
                    // This keeps images.txt consistent with the .png files written above. Only the
                    // extension of the name is changed, and only for images whose original file is
                    // gone (converted): an unselected .jpg/.tga keeps its name.
                    if(processImages && !File.Exists(Path.Combine(currentPath, Path.GetFileName(originalName)))) header[header.Length-1] = Path.ChangeExtension(originalName, ".png");
                    finalLines.Add(string.Join(" ", header));
                } else finalLines.Add(line);

                if(i+1 < lines.Length) {
                    string pLine = lines[i+1].Trim(); i++;
                    if (filterPoints3D && pointsToRemove.Count > 0) {
                        string[] parts = pLine.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        StringBuilder sb = new StringBuilder(pLine.Length);
                        for(int p=0; p<parts.Length; p+=3) {
                            if(p+2 >= parts.Length) break;
                            string pid = parts[p+2];
                            // Removed IDs are replaced with -1 rather than deleting the triplet,
                            // so the POINT2D indices used by tracks in points3D.txt keep pointing
                            // at the same keypoints.
                            if(long.TryParse(pid, out long id) && id != -1 && pointsToRemove.Contains(id)) pid = "-1";
                            sb.Append(parts[p]).Append(" ").Append(parts[p+1]).Append(" ").Append(pid);
                            // A space is added only between triplets, so the line has no trailing
                            // separator.
                            if(p + 3 < parts.Length) sb.Append(" ");
                        }
                        finalLines.Add(sb.ToString());
                    } else finalLines.Add(pLine);

                }
            }
            File.WriteAllLines(imagesTxtPath, finalLines);
        }

        // --- 6. CLEANUP BINAIRES ---
        string[] binaries = { "cameras.bin", "images.bin", "points3D.bin" };
        foreach (var bin in binaries)
        {
            string p = Path.Combine(currentPath, bin);
            if (File.Exists(p)) File.Delete(p);
        }
    }
    
    #endregion

    #region Restoration Helpers

    /// <summary>
    /// Regarde quelles images existent vraiment sur le disque.
    /// Remet les lignes correspondantes dans images.txt et les points dans points3D.txt.
    /// </summary>
    void SmartRestoreGeometry(string backupDir, string currentDir, string[] validFilesOnDisk)
    {
        // 1. Noms des fichiers valides (Disque)
        HashSet<string> existingNames = new HashSet<string>(
            validFilesOnDisk.Select(f => Path.GetFileNameWithoutExtension(f))
        );

        // 2. Traiter images.txt
        HashSet<int> removedImageIds = new HashSet<int>(); // On stocke les ID Colmap (int) des caméras supprimées

        // Both files are read from the backup, so points removed by earlier runs come back before
        // this run's filtering.
        string backupImgPath = Path.Combine(backupDir, "images.txt");
        string currentImgPath = Path.Combine(currentDir, "images.txt");
        
        List<string> newImgLines = new List<string>();
        string[] srcImgLines = File.ReadAllLines(backupImgPath);

        for (int i = 0; i < srcImgLines.Length; i++)
        {
            string line = srcImgLines[i];
            // Lines are not trimmed here, so a header with leading spaces is still split correctly
            // and is copied unchanged.
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) { newImgLines.Add(line); continue; }

            string[] parts = line.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;

            string fileName = Path.GetFileNameWithoutExtension(parts.Last());
            // The first header column is the COLMAP IMAGE_ID, which the point tracks refer to.
            int colmapImgID = int.Parse(parts[0]); 

            if (existingNames.Contains(fileName))
            {
                // Image valide : On copie l'entête ET les points associés (prochaine ligne)
                newImgLines.Add(line); 
                // A kept image brings its POINTS2D line along.
                if (i + 1 < srcImgLines.Length) { newImgLines.Add(srcImgLines[i+1]); i++; }
            }
            else
            {
                // Image supprimée : On note l'ID pour plus tard et on saute les 2 lignes
                removedImageIds.Add(colmapImgID);
                // Skipping the POINTS2D line of a removed image keeps the header/points pairing
                // aligned.
                i++; 
            }
        }
        // The current images.txt is overwritten with only the images that still exist.
        File.WriteAllLines(currentImgPath, newImgLines);

        // 3. Traiter points3D.txt
        string backupPtsPath = Path.Combine(backupDir, "points3D.txt");
        string currentPtsPath = Path.Combine(currentDir, "points3D.txt");
        List<string> newPtsLines = new List<string>();
        string[] srcPtsLines = File.ReadAllLines(backupPtsPath);

        foreach (var line in srcPtsLines)
        {
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) { newPtsLines.Add(line); continue; }

            // Si pas d'images supprimées, copie directe
            if (removedImageIds.Count == 0) { newPtsLines.Add(line); continue; }
            
            string[] parts = line.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Les 8 premiers sont les attributs du point (ID X Y Z R G B ERROR), puis pairs Image_ID, Point2D_ID
            
            if (parts.Length < 8) continue; 

            List<string> newLineParts = new List<string>();
            // Copie des attributs fixes (ID, XYZ, RGB, Error)
            for(int i=0; i<8; i++) newLineParts.Add(parts[i]); 

            int validTracks = 0;
            // On itère sur les pairs (Image_ID, Point2D_ID) à la fin
            for (int i = 8; i < parts.Length; i += 2)
            {
                if (i + 1 >= parts.Length) break;
                
                // Si l'image qui a vu ce point est encore là -> On garde l'observation
                if (int.TryParse(parts[i], out int obsImgID) && !removedImageIds.Contains(obsImgID))
                {
                    newLineParts.Add(parts[i]);   // Image ID
                    newLineParts.Add(parts[i+1]); // Point2D ID
                    validTracks++;
                }
            }

            // IMPORTANT : On ne garde le point 3D que s'il est vu par au moins une image
            // (Sinon le point est orphelin et Colmap crasherait ou ignorerait, mieux vaut le supprimer)
            if (validTracks > 0)
            {
                newPtsLines.Add(string.Join(" ", newLineParts));
            }
        }
        // The current points3D.txt now references only the surviving image IDs.
        File.WriteAllLines(currentPtsPath, newPtsLines);
    }

    /// <summary>
    /// One observation from images.txt: pixel coordinates rounded to integers, plus the 3D point ID
    /// it is linked to.
    /// </summary>
    private struct Point2DObs
    {
        public int x, y;
        public long id;
        public Point2DObs(int x, int y, long id) { this.x = x; this.y = y; this.id = id; }
    }
    #endregion
}

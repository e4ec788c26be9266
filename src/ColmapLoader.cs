using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

public class ColmapLoader : MonoBehaviour
{
    [System.Serializable]
    public class ScanInstance
    {
        public string folderPath;      // Racine du Scan (Colmap_1)
        public string folderName;      // Nom du Scan
        public ComputeBuffer pointBuffer; // Affichage visuel
        public Material materialInstance;
        public int pointCount;
        public Bounds bounds;
        public List<GameObject> cameraObjects = new List<GameObject>();
        public ComputeBuffer measurementBuffer; // Le nuage propre pour Shift+Clic
        public int measurementPointCount;
    }

    [Header("Preview Settings")]
    public RectTransform showDatasetSample;
    private RawImage previewRawImage;
    private Coroutine previewCoroutine;
    private Texture defaultPreviewTexture;

    [Header("References")]
    public Material pointCloudMaterial;
    public GameObject cameraPrefab;
    public RectTransform scrollContent;
    public RawImage rawImagePrefab;

    [Header("Debug/Status")]
    public string currentProjectRoot; // Chemin du dossier racine contenant les Colmap_X
    public List<ScanInstance> loadedScans = new List<ScanInstance>();
    public Bounds pointCloudBounds; // Bounds globales de tous les scans


    // --- DONNÉES GLOBALES (Le fil d'Ariane) ---
    // On vide tout au début, mais ensuite on ajoute les images scan par scan
    private List<TimelineEntry> globalTimeline = new List<TimelineEntry>();

    // Structure complète pour l'UI
    public class TimelineEntry
    {
        public string fileName;
        public string fullPath;
        public float sharpness;
        public RawImage uiElement;
        public ScanInstance parentScan; // Pour retrouver la caméra 3D associée !
        public bool isSelected;
        public TimelineImage scriptRef; // Pointeur vers le script UI
    }

    // Résultat du parsing d'un scan (fait sur un thread séparé)
    private class ParsedScanData
    {
        public List<PointData> points;
        public Bounds bounds;
        public List<CameraIntrinsic> cameras;
        public List<CameraPose> poses;
    }

    public class CameraIntrinsic { public int id; public string model; public int width; public int height; public float[] paramsArray; }
    public class CameraPose { public int id; public Quaternion rotation; public Vector3 translation; public int cameraId; public string imageName; }
    public struct PointData { public Vector3 position; public Vector3 color; }
    private float _currentPointSize = 0.05f; // Valeur par défaut

    void Start()
    {
        if (showDatasetSample != null)
        {
            // On le cache au lancement
            showDatasetSample.parent.localScale = Vector3.zero;
            
            // On récupère le composant RawImage (c'est la Frame)
            previewRawImage = showDatasetSample.GetComponent<RawImage>();

            // On sauvegarde l'image par défaut
            if (previewRawImage != null)
            {
                defaultPreviewTexture = previewRawImage.texture;
            }
        }
    }

    // --- NOUVEAU : Récupère la liste des fichiers à CONSERVER ---
    public HashSet<string> GetSelectedImagesPaths()
    {
        HashSet<string> paths = new HashSet<string>();
        foreach (var entry in globalTimeline)
        {
            if (entry.isSelected)
            {
                // On nettoie le chemin pour qu'il soit standard sur Windows/Linux
                string safePath = Path.GetFullPath(entry.fullPath);
                paths.Add(safePath);
            }
        }
        return paths;
    }
	
	// Récupère TOUS les chemins actuels (pour le filtrage global)
    public HashSet<string> GetAllImagesPaths()
    {
        HashSet<string> paths = new HashSet<string>();
        foreach (var entry in globalTimeline)
        {
            string safePath = Path.GetFullPath(entry.fullPath);
            paths.Add(safePath);
        }
        return paths;
    }
	
	// Cette fonction est appelée par le Slider / UIReloadValue
    public void setPointSize(float s)
    {
        // The slider value is divided by 10 before reaching the shader; e.g. 0.5 becomes 0.05, the
        // default size.
        _currentPointSize = s/10.0f;
        
        // On met à jour tous les scans actuellement affichés
        foreach (var scan in loadedScans)
        {
            if (scan.materialInstance != null)
            {
                scan.materialInstance.SetFloat("_PointSize", _currentPointSize);
            }
        }
    }

    // --- PREPARE LA LISTE ---

    // Renvoie les NOMS de fichiers à CONSERVER pour le scan en cours de crop
    public HashSet<string> GetValidImages()
    {
        HashSet<string> validNames = new HashSet<string>();

        // On parcourt TOUTE la timeline actuelle
        foreach (var entry in globalTimeline)
        {
            // On ajoute le nom tel quel (ex: "frame_0001.png")
            validNames.Add(entry.fileName);

            // Léger bonus : on ajoute aussi le nom avec les autres extensions
            // au cas où COLMAP écrirait une autre extension que celle de l'image
            validNames.Add(Path.ChangeExtension(entry.fileName, ".png"));
            validNames.Add(Path.ChangeExtension(entry.fileName, ".tga"));
            validNames.Add(Path.ChangeExtension(entry.fileName, ".jpg"));
        }

        return validNames;
    }

    public void ReloadThumbnailsForScan(string folderPath)
    {
        StartCoroutine(ReloadThumbnailsRoutine(folderPath));
    }

    private IEnumerator ReloadThumbnailsRoutine(string folderPath)
    {
        // Normalisation du chemin pour comparaison fiable
        // (On s'assure qu'il n'y a pas de slash à la fin et qu'ils sont au bon format OS)
        string targetFolder = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);

        // On doit parcourir TOUTE la timeline (une copie : elle peut changer pendant les pauses)
        foreach (var entry in globalTimeline.ToList())
        {
            // 1. On vérifie que l'image a un scan parent, et qu'elle n'a pas été retirée entre-temps
            if (entry.parentScan != null && globalTimeline.Contains(entry))
            {
                // 2. On normalise le chemin du parent pour la comparaison
                string entryParentPath = Path.GetFullPath(entry.parentScan.folderPath).TrimEnd(Path.DirectorySeparatorChar);

                // 3. Comparaison
                if (entryParentPath == targetFolder)
                {
                    // 4. On vérifie que le fichier physique EXISTE encore
                    if (File.Exists(entry.fullPath))
                    {
                        // Chargement direct (synchrone est plus sûr ici pour modifier l'UI immédiatement après)
                        byte[] bytes = File.ReadAllBytes(entry.fullPath);
                        Texture2D rawTex;
                        if (entry.fullPath.EndsWith(".tga"))
                        {
                            rawTex = TGALoader.LoadTGAFromBytes(bytes);
                        }
                        else
                        {
                            rawTex = new Texture2D(2, 2);
                            rawTex.LoadImage(bytes);
                        }

                        // Traitement
                        Texture2D thumb = ProcessThumbnail(rawTex);

                        // MAJ UI
                        if (entry.uiElement != null)
                        {
                            // On détruit l'ancienne texture pour libérer la RAM
                            if (entry.uiElement.texture != null)
                                Destroy(entry.uiElement.texture);

                            entry.uiElement.texture = thumb;
                        }

                        // MAJ Logique (Netteté)
                        entry.sharpness = CalculateSharpness(rawTex);
                        Destroy(rawTex);
                    }

                    // Petite pause pour ne pas geler, mais assez rapide
                    if (entry.uiElement.transform.GetSiblingIndex() % 5 == 0) yield return null;
                }
            }
        }
    }

    // Point d'entrée : charge tous les scans d'un dossier projet
    public void LoadProjectFolder(string rootPath)
    {
        currentProjectRoot = rootPath;
        CleanupScene();
        StartCoroutine(LoadAllScansRoutine(rootPath));
    }

    void Update()
    {
        // Rendu de tous les nuages de points chargés
        foreach (var scan in loadedScans)
        {
            if (scan.pointBuffer != null && scan.materialInstance != null)
            {
                // The large fixed bounds keep the procedural draw from being frustum-culled,
                // whatever the cloud's real extent.
                Graphics.DrawProcedural(scan.materialInstance, new Bounds(Vector3.zero, Vector3.one * 10000f), MeshTopology.Points, scan.pointCount, 1, null, null, UnityEngine.Rendering.ShadowCastingMode.On, true, 0);
            }
        }

        // Suppression des images sélectionnées
        if (Input.GetKeyDown(KeyCode.Delete))
        {
            DeleteSelectedImages();
        }

        // Ctrl + A : tout sélectionner
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            if (Input.GetKeyDown(KeyCode.A))
            {
                Debug.LogError("all");
                SelectAllImages();
            }
        }
    }

    private void SelectAllImages()
    {
        foreach (var entry in globalTimeline) entry.isSelected = true;
        UpdateSelectionVisuals();
    }

    // --- SUPPRESSION PHYSIQUE ET RECUPERATION ---
    
    private int _lastSelectedIndex = -1;

    // --- FONCTIONS DE SELECTION ---

    // Appelée par TimelineImage quand on clique
    public void OnImageClicked(int index, bool isShift, bool isCtrl)
    {
        // Sécurité
        if (index < 0 || index >= globalTimeline.Count) return;

        // Shift extends from the last anchor, inclusive at both ends; e.g. an anchor of 7 and a
        // click on 3 selects 3 to 7. Without an anchor it falls through to the Ctrl or
        // single-click handling.
        if (isShift && _lastSelectedIndex != -1)
        {
            // Sélection de plage
            int start = Mathf.Min(_lastSelectedIndex, index);
            int end = Mathf.Max(_lastSelectedIndex, index);
            // On désélectionne tout si pas de ctrl, sinon on garde les précédents
            if (!isCtrl) DeselectAll();

            for (int i = start; i <= end; i++)
            {
                globalTimeline[i].isSelected = true;
            }
        }
        else if (isCtrl)
        {
            // Ajout individuel
            globalTimeline[index].isSelected = !globalTimeline[index].isSelected;
            _lastSelectedIndex = index; // On se sert de ça comme point d'ancrage pour Shift
        }
        else
        {
            // Clic simple : on tout vider et on prend que celui-là
            DeselectAll();
            globalTimeline[index].isSelected = true;
            _lastSelectedIndex = index;
        }

        UpdateSelectionVisuals();
    }

    // Frustum de la même image du même scan (null si l'image n'en a pas)
    public CameraFrustumDrawer GetFrustum(int index)
    {
        if (index < 0 || index >= globalTimeline.Count) return null;
        string name = Path.GetFileNameWithoutExtension(globalTimeline[index].fileName);
        var cam = globalTimeline[index].parentScan.cameraObjects.FirstOrDefault(c => c != null && Path.GetFileNameWithoutExtension(c.name) == name);
        return cam != null ? cam.GetComponent<CameraFrustumDrawer>() : null;
    }

    private void DeselectAll()
    {
        foreach (var entry in globalTimeline) entry.isSelected = false;
    }

    private void UpdateSelectionVisuals()
    {
        // On applique l'état stocké vers l'UI réelle
        foreach (var entry in globalTimeline)
        {
            if (entry.scriptRef != null)
            {
                entry.scriptRef.SetSelected(entry.isSelected);
            }
        }
    }
	
	// Cette fonction orchestre la suppression sur TOUS les scans concernés
    private void DeleteSelectedImages()
    {
        // 1. On récupère les images marquées pour la mort
        var toDelete = globalTimeline.Where(x => x.isSelected).ToList();
        if (toDelete.Count == 0) return;

        Debug.Log($"Suppression demandée pour {toDelete.Count} images...");

        // 2. On les groupe par Scan parent (pour éviter de modifier 10 fois le même fichier txt)
        var groups = toDelete.GroupBy(x => x.parentScan);

        foreach (var group in groups)
        {
            ScanInstance scan = group.Key;
            List<string> namesToDelete = group.Select(x => x.fileName).ToList();

            // A. Modification des fichiers COLMAP
            // Cela sauvegarde d'abord les fichiers dans _refine_backups puis modifie le dossier actuel
            ModifyColmapFilesForDeletion(scan.folderPath, namesToDelete);

            // B. Suppression physique des fichiers images (.png / .tga)
            foreach (var entry in group)
            {
                try {
                    if (File.Exists(entry.fullPath)) File.Delete(entry.fullPath);
                    // Suppression de la version alternative (si existe .png et .tga), sauf si la
                    // timeline la liste comme une image à part entière
                    string altPath = Path.ChangeExtension(entry.fullPath, ".png");
                    if (File.Exists(altPath) && !globalTimeline.Any(x => x.fullPath == altPath)) File.Delete(altPath);
                } catch (System.Exception e) { Debug.LogError($"Erreur suppression fichier {entry.fileName}: {e.Message}"); }
            }

            // C. Nettoyage de la Timeline (Globale)
            RemoveImagesFromUI(toDelete);

            // D. Rechargement du SCAN 3D
            // On libère la mémoire GPU actuelle et on relit le txt modifié
            if (scan.pointBuffer != null) scan.pointBuffer.Release();
            if (scan.materialInstance != null) Destroy(scan.materialInstance);
            foreach(var cam in scan.cameraObjects) Destroy(cam);
            scan.cameraObjects.Clear();

            // On relance le chargement pour CE scan spécifique
            StartCoroutine(RefreshScan3DRoutine(scan));
        }
        // The range anchor is cleared because indices shift once entries are removed.
        _lastSelectedIndex = -1;
        Resources.UnloadUnusedAssets();
    }

    private void RemoveImagesFromUI(List<TimelineEntry> entriesToRemove)
    {
        foreach (var entry in entriesToRemove)
        {
            if (entry.uiElement != null)
            {
                // Destruction propre des textures miniatures
                if (entry.uiElement.texture != null) Destroy(entry.uiElement.texture);
                Destroy(entry.uiElement.gameObject);
            }
            globalTimeline.Remove(entry);
        }

        // Ré-indexation crucial
        for (int i = 0; i < globalTimeline.Count; i++)
        {
            if (globalTimeline[i].scriptRef != null)
                globalTimeline[i].scriptRef.index = i;
        }
    }
	
	// Script logique (C#) | Modifie les fichiers .txt
    private void ModifyColmapFilesForDeletion(string folderPath, List<string> imagesToRemoveNames)
    {
        string imagesPath = Path.Combine(folderPath, "images.txt");
        string pointsPath = Path.Combine(folderPath, "points3D.txt");

        // Without both text files nothing is backed up or rewritten, but the caller still deletes
        // the image files afterwards.
        if (!File.Exists(imagesPath) || !File.Exists(pointsPath)) return;

        // --- ÉTAPE 1 : SAUVEGARDE AUTOMATIQUE (Obligatoire pour l'Undo) ---
        string backupDir = Path.Combine(folderPath, "_refine_backups", System.DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
        Directory.CreateDirectory(backupDir);
        File.Copy(imagesPath, Path.Combine(backupDir, "images.txt"));
        File.Copy(pointsPath, Path.Combine(backupDir, "points3D.txt"));

        // --- ÉTAPE 2 : MODIFICATION DE IMAGES.TXT ---
        // On doit lire pour savoir QUEL ID est associé à QUEL NOM d'image
        HashSet<string> namesSet = new HashSet<string>(imagesToRemoveNames);
        HashSet<int> imageIdsToRemove = new HashSet<int>();
        List<string> keptImageLines = new List<string>();

        // On lit ligne par ligne
        string[] lines = File.ReadAllLines(imagesPath);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // Comment and blank lines are copied through unchanged and are not treated as the
            // first line of an image pair.
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
            {
                keptImageLines.Add(line); // On garde les commentaires
                continue;
            }

            string[] parts = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Format standard: ID QW QX QY QZ TX TY TZ CAM_ID NAME
            string imgName = parts.Last();
            int imgId = int.Parse(parts[0]);

            if (namesSet.Contains(imgName))
            {
                // C'est une image à supprimer
                imageIdsToRemove.Add(imgId);
                // La ligne des points associés est la ligne suivante (i+1), on la saute aussi
                i++; 
            }
            else
            {
                // On garde cette image
                keptImageLines.Add(line);
                // On garde la ligne des points associés
                if (i + 1 < lines.Length)
                {
                    keptImageLines.Add(lines[i + 1]);
                    i++;
                }
            }
        }

        // On écrase le fichier images.txt avec la version propre
        File.WriteAllLines(imagesPath, keptImageLines);


        // --- ÉTAPE 3 : MODIFICATION DE POINTS3D.TXT (LE PLUS LONG) ---
        // Il faut :
        // 1. Retirer les références aux images supprimées dans la track des points
        // 2. Supprimer les points qui n'ont plus aucune image associée
        List<string> keptPointLines = new List<string>();
        
        string[] pLines = File.ReadAllLines(pointsPath);
        int pointsRemovedCount = 0;

        foreach (var line in pLines)
        {
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
            {
                keptPointLines.Add(line);
                continue;
            }

            string[] parts = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Format: ID X Y Z R G B ERR [TrackPairs...]
            // Le Track est composé de paires (ImageID, PointID2D) à partir de l'index 8
            if (parts.Length < 8) continue;
            
            // On prépare la nouvelle ligne (en-tête du point)
            List<string> newPointEntry = new List<string>();
            for(int i=0; i<8; i++) newPointEntry.Add(parts[i]); // On copie les infos générales (dont l'ID du point)

            int validTrackCount = 0;
            
            // Parcours de la track
            for (int i = 8; i < parts.Length; i += 2)
            {
                // A trailing unpaired track token is ignored rather than read past the end.
                if (i + 1 >= parts.Length) break;

                int refImageId = int.Parse(parts[i]);
                
                // Si l'image associée N'EST PAS à supprimer, on garde le lien
                if (!imageIdsToRemove.Contains(refImageId))
                {
                    newPointEntry.Add(parts[i]);     // IMAGE_ID
                    newPointEntry.Add(parts[i + 1]); // POINT2D_IDX
                    validTrackCount++;
                }
            }

            // Un point est conservé tant qu'il reste au moins une image valide dans sa track
            if (validTrackCount > 0)
            {
                keptPointLines.Add(string.Join(" ", newPointEntry));
            }
            else
            {
                pointsRemovedCount++;
            }
        }

        File.WriteAllLines(pointsPath, keptPointLines);
        Debug.Log($"[COLMAP] {pointsRemovedCount} points supprimés.");
    }

    private IEnumerator LoadAllScansRoutine(string rootPath)
    {
        // 1. TROUVER LE WATCHER ET SA BARRE
        // On le cherche dans la scène (même inactif)
        QuestWatcherUI watcher = FindObjectOfType<QuestWatcherUI>(true);

        if (watcher && watcher.loadingBar)
        {
            watcher.loadingBar.gameObject.SetActive(true);
            watcher.loadingBar.currentPercent = 0;
            watcher.loadingBar.UpdateUI();
        }

        // On attend une frame pour laisser l'UI s'afficher avant de bloquer le thread au démarrage de l'extraction
        yield return null;

        // 2. RECUPERER LES DOSSIERS
        string[] subFolders = Directory.GetDirectories(rootPath).Where(dir => Path.GetFileName(dir) != "_refine_backups").ToArray();

        for (int i = 0; i < subFolders.Length; i++)
        {
            // MAJ Barre
            if (watcher && watcher.loadingBar)
            {
                watcher.loadingBar.currentPercent = ((float)i / subFolders.Length) * 100f;
                watcher.loadingBar.UpdateUI();
            }

            yield return StartCoroutine(ProcessSingleScan(subFolders[i]));
        }

        // 3. END FINI
        if (watcher && watcher.loadingBar)
        {
            watcher.loadingBar.currentPercent = 100f;
            watcher.loadingBar.UpdateUI();
            watcher.Invoke("HideLoadingBar", 1.0f);
        }

        // 4. CENTRER CAMERA
        PointCloudOrbit orbit = GameObject.Find("Main Camera")?.GetComponent<PointCloudOrbit>();
        if (orbit != null) orbit.ResetCam();
    }

    private IEnumerator ProcessSingleScan(string folderPath)
    {
        // VALIDATION : On vérifie s'il y a les fichiers vitaux Colmap ou un raw à extraire

        bool hasColmap = File.Exists(Path.Combine(folderPath, "cameras.txt"));
        // A folder counts as a scan if it has cameras.txt or a raw recording whose name contains
        // "scan"; anything else is skipped with no timeline entries.
        bool hasRawToExtract = Directory.GetFiles(folderPath, "*scan*.rawscan*").Length > 0;

        // S'il n'y a rien à jouer, on abandonne !!
        if (!hasColmap && !hasRawToExtract) yield break;

        ScanInstance scan = new ScanInstance();
        scan.folderPath = folderPath;
        scan.folderName = Path.GetFileName(folderPath); 

        // Extraction must finish before the timeline load, because the timeline lists the PNG
        // files the extraction writes.
        yield return StartCoroutine(CheckAndExtractRawScan(folderPath));

        // CHARGEMENT DES IMAGES (Timeline)
        // On fait ça TOUJOURS, même s'il n'y a pas de Colmap
        // Ainsi on voit les images prises par un scan "vierge" en attendant le calcul
        yield return StartCoroutine(LoadImagesIntoGlobalTimeline(folderPath, scan));

        // CHARGEMENT DU COLMAP (3D)
        // On charge la 3D uniquement s'il y a un dossier Colmap qui existe
        if (hasColmap)
        {
            // A. LE CALCUL LOURD (Parsing Texte) -> SUR UN THREAD SEPARE
            // On déporte le "ParseFile" dans une Task pour ne pas geler l'UI pendant la lecture des gros fichiers
            var parsingTask = System.Threading.Tasks.Task.Run(() =>
            {
                var result = new ParsedScanData();
                result.cameras  = LoadCameras(Path.Combine(folderPath, "cameras.txt"));
                result.poses    = LoadImagesPoses(Path.Combine(folderPath, "images.txt"), null);
                var pointsData  = LoadPoints(Path.Combine(folderPath, "points3D.txt"));

                result.points   = pointsData.Item1;
                result.bounds   = pointsData.Item2;

                return result;
            });

            // Tant que le Task travaille, on rend la main à Unity !
            // C'est ici que l'animation de la barre de chargement se fait.
            while (!parsingTask.IsCompleted)
            {
                yield return null; // On patiente une frame
            }

            // Result rethrows any parse exception from the task here, which stops this coroutine.
            ParsedScanData data = parsingTask.Result;

            // B. INJECTION GPU & MAJ UI (Doit se faire sur le Thread Principal Unity)
            scan.pointCount = data.points.Count;
            scan.bounds = data.bounds;

            if (scan.pointCount > 0)
            {
                scan.pointBuffer = new ComputeBuffer(scan.pointCount, Marshal.SizeOf(typeof(PointData)));
                scan.pointBuffer.SetData(data.points);

                scan.materialInstance = new Material(pointCloudMaterial);
                scan.materialInstance.SetBuffer("_PointBuffer", scan.pointBuffer);
                scan.materialInstance.SetFloat("_PointSize", _currentPointSize);

                // Chargement des points de mesure liés aux scans
                LoadMeasurementBuffer(scan);
            }

            // setup caméra (se fait vite donc fine sur le thread principal, ou parallélisable aussi)
            SetupCamerasForScan(data.cameras, data.poses, scan);

            loadedScans.Add(scan);

            UpdateStatsUI_Global();
            // Recadrage global de la scène (juste pour la première fois)
            if (loadedScans.Count == 1)
            {
                pointCloudBounds = scan.bounds; // Première fois
            }
            else
            {
                // On élargit la vue avec les nouveaux points
                // (Bounds a une méthode Encapsulate, c'est parfait ici)
                pointCloudBounds.Encapsulate(scan.bounds);
            }
        }
    }
    
    // Charge uniquement les images (Textures et Miniatures) sans toucher à la 3D
    private IEnumerator LoadImagesIntoGlobalTimeline(string folderPath, ScanInstance scan)
    {
        // On identifie si on prend les PNG ou les TGA pour la liste
        // On scanne les deux pour être sûr d'avoir toutes les images disponibles
        string[] files = Directory.GetFiles(folderPath, "*.png")
                            .Concat(Directory.GetFiles(folderPath, "*.tga")).ToArray();

        for (int i = 0; i < files.Length; i++)
        {
            string file = files[i];
            byte[] bytes = File.ReadAllBytes(file);
            Texture2D rawTexture;

            // --- SOLUTION : DÉCODAGE TGA MANUEL ---
            if (file.EndsWith(".tga"))
            {
                // Comme Unity ne sait pas lire le TGA, on le fait nous-mêmes
                rawTexture = TGALoader.LoadTGAFromBytes(bytes);
            }
            else
            {
                // Unity sait lire PNG/JPG, on utilise sa méthode standard
                rawTexture = new Texture2D(2, 2);
                rawTexture.LoadImage(bytes);
            }

            float sharpness = CalculateSharpness(rawTexture);

            // Création UI
            RawImage uiImg = Instantiate(rawImagePrefab, scrollContent);
            uiImg.texture = ProcessThumbnail(rawTexture);
            uiImg.name = Path.GetFileName(file);

            TimelineImage tImgScript = uiImg.gameObject.AddComponent<TimelineImage>();
            tImgScript.index = globalTimeline.Count;
            tImgScript.loader = this;

            TimelineEntry entry = new TimelineEntry();
            entry.fileName = uiImg.name;
            entry.fullPath = file;
            entry.sharpness = sharpness;
            entry.uiElement = uiImg;
            entry.parentScan = scan;
            entry.isSelected = false; // Défaut
            entry.scriptRef = tImgScript;

            // On force l'état visuel désactivé au Spawn
            tImgScript.SetSelected(false);
            globalTimeline.Add(entry);

            Destroy(rawTexture);

            if (i % 5 == 0) yield return null;
        }
    }
    
    // --- RECHARGEMENT APRES SUPPRESSION ---
    public void RefreshScan3D(string folderPath)
    {
        // 1. Normalisation du chemin en entrée (Anti-Bug Windows)
        string normalizedInput = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // 2. On cherche le scan parmi les scans chargés
        var scan = loadedScans.FirstOrDefault(s => 
        {
            string normalizedLoaded = Path.GetFullPath(s.folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return normalizedLoaded == normalizedInput;
        });
        
        if (scan == null) return; // Scan non trouvé
        
        // Nettoyage GPU & Scène
        if (scan.pointBuffer != null) scan.pointBuffer.Release();
        if (scan.materialInstance != null) Destroy(scan.materialInstance);
        foreach (var cam in scan.cameraObjects) Destroy(cam);
        scan.cameraObjects.Clear();
        
        // Nettoyage de la TIMELINE pour ce scan (avant de tout recharger), qui ré-indexe les autres
        RemoveImagesFromUI(globalTimeline.Where(e => e.parentScan == scan).ToList());
        
        _lastSelectedIndex = -1;
        StartCoroutine(WaitAndRefresh(scan));
    }
    
    IEnumerator WaitAndRefresh(ScanInstance scan)
    {
        // This short wait is meant to let the OS release file handles before the scan's files are
        // read again.
        yield return new WaitForSeconds(0.1f); // Juste le temps que l'OS libère le verrou
        yield return StartCoroutine(RefreshFullScanRoutine(scan));
    }
    
    private IEnumerator RefreshFullScanRoutine(ScanInstance scan)
    {
        // 1. On ré-ajoute les images dans la timeline
        // NOTE : RefreshScan3D a déjà retiré les images de ce scan de la timeline.
        
        yield return StartCoroutine(LoadImagesIntoGlobalTimeline(scan.folderPath, scan));
        
        // 2. On recharge le nuage 3D et les caméras
        yield return StartCoroutine(RefreshScan3DRoutine(scan));
        
        UpdateStatsUI_Global();
        Debug.Log("[Loader] Scan rafraîchi : " + scan.folderName);
    }

    private IEnumerator RefreshScan3DRoutine(ScanInstance scan)
    {
        // On recharge les fichiers à partir du disque (qui ont été modifiés)
        string folderPath = scan.folderPath;

        var cameras = LoadCameras(Path.Combine(folderPath, "cameras.txt"));
        // On prend tout (null) car on a modifié le fichier pour ne contenir que des poses valides
        var poses = LoadImagesPoses(Path.Combine(folderPath, "images.txt"), null);
        var (points, bounds) = LoadPoints(Path.Combine(folderPath, "points3D.txt"));

        scan.pointCount = points.Count;
        scan.bounds = bounds; // La taille a peut-être changé
        Debug.LogError(scan.pointCount);
        if (scan.pointCount > 0)
        {
            scan.pointBuffer = new ComputeBuffer(scan.pointCount, Marshal.SizeOf(typeof(PointData)));
            scan.pointBuffer.SetData(points);
            
            scan.materialInstance = new Material(pointCloudMaterial);
            scan.materialInstance.SetBuffer("_PointBuffer", scan.pointBuffer);
            scan.materialInstance.SetFloat("_PointSize", _currentPointSize);
            
            // Rechargement chirurgical du buffer clean pour ce scan
            LoadMeasurementBuffer(scan);
        }

        SetupCamerasForScan(cameras, poses, scan);

        // Recadrage global si nécessaire (ex: si on a supprimé les points les plus éloignés)
        if (loadedScans.Count > 0)
        {
            pointCloudBounds = loadedScans[0].bounds;
            for (int i = 1; i < loadedScans.Count; i++) pointCloudBounds.Encapsulate(loadedScans[i].bounds);
        }

        UpdateStatsUI_Global();
        yield return null;
    }
	
	// Gère l'affichage de la grande image à 70%
    public void TogglePreview(bool show, int index = -1)
    {
        if (showDatasetSample == null) return;

        if (!show)
        {
            // On arrête le chargement en cours si besoin
            if (previewCoroutine != null) StopCoroutine(previewCoroutine);

            // On cache le cadre
            showDatasetSample.parent.localScale = Vector3.zero;
            
            // On vide la mémoire de la grande image
            if (previewRawImage != null && previewRawImage.texture != null)
            {
                // On ne détruit que si c'était une texture chargée dynamiquement (pas la default)
                if (previewRawImage.texture != defaultPreviewTexture)
                {
                    Texture texToDelete = previewRawImage.texture;
                    previewRawImage.texture = null; // On détache d'abord
                    Destroy(texToDelete); // On détruit la RAM
                }
                else
                {
                    previewRawImage.texture = null;
                }
            }
        }
        else
        {
            // On affiche le cadre
            if (show && index >= 0 && index < globalTimeline.Count)
            {
                showDatasetSample.parent.localScale = new Vector3(0.7f, 0.7f, 0.7f);

                // On lance le chargement asynchrone de l'image
                if (previewCoroutine != null) StopCoroutine(previewCoroutine);
                previewCoroutine = StartCoroutine(LoadHighResPreview(globalTimeline[index].fullPath));
            }
        }
    }

    private IEnumerator LoadHighResPreview(string path)
    {
        if (previewRawImage == null) previewRawImage = showDatasetSample.GetComponent<RawImage>();

        // 1. Nettoyage de l'ancienne texture
        if (previewRawImage.texture != null && previewRawImage.texture != defaultPreviewTexture)
        {
            Destroy(previewRawImage.texture);
            previewRawImage.texture = null;
        }

        showDatasetSample.GetComponent<RawImage>().color = Color.black;

        // 2. Lecture Disque en Thread
        var task = System.Threading.Tasks.Task.Run(() => { try { return File.ReadAllBytes(path); } catch { return null; } });
        while (!task.IsCompleted) yield return null;
        byte[] bytes = task.Result;

        if (bytes != null && bytes.Length > 0)
        {
            // 3. Décodage (Support TGA pour les Spectacular AI Data)
            Texture2D fullTex;
            if (path.EndsWith(".tga", System.StringComparison.OrdinalIgnoreCase))
            {
                fullTex = TGALoader.LoadTGAFromBytes(bytes);
            }
            else
            {
                fullTex = new Texture2D(2, 2);
                fullTex.LoadImage(bytes);
            }

            // 4. Assignation
            previewRawImage.texture = fullTex;
            showDatasetSample.GetComponent<RawImage>().color = Color.white;
        }
    }
    
    // --- NETTOYAGE INTELLIGENT ---
    // Cette fonction est le "Garbage Collector" de notre univers Unity.
	// Elle assure la symétrie productrice/fossoyeur entre LoadAllScansRoutine et lui-même
    private void CleanupScene()
    {
        // 1. GARBAGE COLLECTOR UNITY (Éléments "Frust")
        GameObject[] cleanupFrustums = GameObject.FindGameObjectsWithTag("Frust");
        foreach (GameObject f in cleanupFrustums) Destroy(f);


        // 2. GARBAGE COLLECTOR UI (Timeline & Thumbnails)
        // On parcourt les enfants du ScrollContent pour les détruire
        foreach (Transform child in scrollContent)
        {
            RawImage rimg = child.GetComponent<RawImage>();

            // Si l'image a une texture créée dynamiquement, on doit la libérer explicitement !
            if (rimg != null && rimg.texture != null)
            {
                Destroy(rimg.texture);
            }

            Destroy(child.gameObject); // La RawImage elle-même
        }


        // 3. LIBERATION DU GPU (ComputeBuffers & Materials)
        foreach (var scan in loadedScans)
        {
            if (scan.pointBuffer != null) scan.pointBuffer.Release();
            if (scan.materialInstance != null) Destroy(scan.materialInstance);
            // When the measurement buffer is the shared display buffer, it has already been
            // released on the line above.
            if (scan.measurementBuffer != null) scan.measurementBuffer.Release();
        }


        // 4. RESET DES LISTES C#
        loadedScans.Clear();
        globalTimeline.Clear();
        _lastSelectedIndex = -1;
    }
	
	// Charge les mesures du scan à partir du backup qui ne contient que des models de la bonne origine
	private void LoadMeasurementBuffer(ScanInstance scan)
    {
        // Le chemin du backup pour CE scan
        // On assume que le dossier de backup existe et est nommé comme le scan
        string backupPath = Path.Combine(currentProjectRoot, "_refine_backups", scan.folderName, "points3D.txt");
        
        if (File.Exists(backupPath))
        {
            var (points, _) = LoadPoints(backupPath);
            if (points.Count > 0)
            {
                // On libère le précédent si existant
                if (scan.measurementBuffer != null) scan.measurementBuffer.Release();

                scan.measurementPointCount = points.Count;
                scan.measurementBuffer = new ComputeBuffer(scan.measurementPointCount, Marshal.SizeOf(typeof(PointData)));
                scan.measurementBuffer.SetData(points);
                Debug.Log($"[Loader] Buffer de mesure chargé depuis le backup pour {scan.folderName} ({scan.measurementPointCount} pts)");
                return;
            }
        }

        // Pas de backup exploitable ? On prend le display buffer (cas d'un scan fraîchement chargé)
        scan.measurementBuffer = scan.pointBuffer;
        scan.measurementPointCount = scan.pointCount;
    }
    
    // Calcule la somme des points de TOUS les scans chargés
    void UpdateStatsUI_Global()
    {
        // Calcul de la somme (LINQ est pratique ici)
        int finalTotal = loadedScans.Sum(s => s.pointCount);

        StatsBehaviour stats = FindObjectOfType<StatsBehaviour>();
        if (stats != null)
        {
            // On envoie les stats nécessaires avec les valeurs sommées correctes
            stats.RefreshStats(globalTimeline.Count, finalTotal);
        }
    }

    // --- GESTION DES RAW.SCAN ---
    IEnumerator CheckAndExtractRawScan(string folderpath)
    {
        // On cherche un fichier .rawscan (ou le nom que tu lui as donné dans le script python)
        string[] rawFiles = Directory.GetFiles(folderpath, "*scan*.rawscan*");

        if (rawFiles.Length > 0)
        {
            // On lance l'extraction et on ATTEND qu'elle finisse
            yield return StartCoroutine(ExtractRawScan(rawFiles[0], folderpath));
        }
    }

    IEnumerator ExtractRawScan(string rawPath, string targetFolder)
    {
        // OPTIMISATION : On vérifie si le dossier est déjà prêt
        // Si le 1er PNG existe, on considère que l'extraction est déjà faite (caching)
        if (File.Exists(Path.Combine(targetFolder, "frame_00001.png")))
        {
            yield break;
        }

        // ATTENTE ACTIVE : On attend que Python ait fini d'écrire le fichier
        bool fileReady = false;
        int attempts = 0;
        // Thirty attempts at 0.5 s each give roughly 15 seconds of waiting before the recording is
        // left unextracted.
        while (!fileReady && attempts < 30) // On patiente max 15 secondes
        {
            try
            {
                // On tente d'ouvrir le fichier en mode lecture pour voir s'il est bloqué
                using (FileStream testLock = File.Open(rawPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // An empty file that opens successfully does not count as ready, so the wait
                    // continues.
                    if (testLock.Length > 0) fileReady = true;
                }
            }
            catch (IOException)
            {
                // Le fichier est encore en cours d'encodage vidéo par Python
            }

            if (!fileReady)
            {
                yield return new WaitForSeconds(0.5f);
                attempts++;
            }
        }

        if (!fileReady)
        {
            yield break;
        }

        // EXTRACTION MANUELLE
        using (FileStream fs = new FileStream(rawPath, FileMode.Open, FileAccess.Read))
        using (BinaryReader reader = new BinaryReader(fs))
        {
            // Lecture Header
            if (fs.Length < 12) yield break;
            string header = new string(reader.ReadChars(12));
            if (header != "HYPER_RAW_V1") yield break;

            int frameIdx = 1;

            Texture2D tempTex = new Texture2D(1280, 960, TextureFormat.RGBA32, false);

            QuestWatcherUI watcher = FindObjectOfType<QuestWatcherUI>();

            while (fs.Position < fs.Length)
            {
                if (fs.Length - fs.Position < 4) break; 

                int size = reader.ReadInt32();

                // Each frame is a 4-byte length prefix followed by raw pixels. An out-of-range or
                // truncated length ends extraction, and the frames already written are kept.
                if (size <= 0 || size > 50_000_000 || (fs.Length - fs.Position) < size) break;

                byte[] bytes = reader.ReadBytes(size);

                // The payload is loaded as raw RGBA32 data into a 1280x960 texture, so each frame
                // must be exactly 1280*960*4 = 4,915,200 bytes for LoadRawTextureData to accept
                // it.
                tempTex.LoadRawTextureData(bytes);
                tempTex.Apply();

                byte[] png = tempTex.EncodeToPNG();
                // Frames are numbered from 00001 with five digits, which is the name the skip
                // check above looks for.
                File.WriteAllBytes(Path.Combine(targetFolder, $"frame_{frameIdx:D5}.png"), png);

                frameIdx++;

                // Mise à jour de la barre de loading
                if (frameIdx % 15 == 0 && watcher && watcher.loadingBar) // Tous les 15 frames
                {
                    // Progression de l'extraction
                    watcher.loadingBar.currentPercent = ((float)fs.Position / fs.Length) * 100f;
                    watcher.loadingBar.UpdateUI(); 
                    yield return null; // On laisse respirer l'Unity pour qu'il ne crash pas
                }
            }
            Destroy(tempTex);
        }
    }

    private Texture2D ProcessThumbnail(Texture2D src)
    {
        int finalHeight = 90;
        // Thumbnails are scaled to a fixed height of 90 px with nearest-neighbour sampling; e.g. a
        // 1280x960 source gives a ratio of 0.09375 and a width of 120.
        float ratio = (float)finalHeight / src.height;
        int finalWidth = Mathf.RoundToInt(src.width * ratio);

        Texture2D thumbs = new Texture2D(finalWidth, finalHeight, TextureFormat.RGBA32, false);
        Color[] srcPixels = src.GetPixels();
        Color[] thumbPixels = new Color[finalWidth * finalHeight];

        for (int y = 0; y < finalHeight; y++)
        {
            int srcY = Mathf.Clamp(Mathf.FloorToInt(y / ratio), 0, src.height - 1);
            for (int x = 0; x < finalWidth; x++)
            {
                int srcX = Mathf.Clamp(Mathf.FloorToInt(x / ratio), 0, src.width - 1);
                thumbPixels[y * finalWidth + x] = srcPixels[srcY * src.width + srcX];
            }
        }
        thumbs.SetPixels(thumbPixels);
        thumbs.Apply();
        return thumbs;
    }

    private float CalculateSharpness(Texture2D tex)
    {
        // 1. Échantillonnage centré (Patch de la moitié de l'image)
        int centerX = tex.width / 4;
        int centerY = tex.height / 4;
        int width = tex.width / 2, height = tex.height / 2;

        // 2. Conversion en niveaux de gris
        Color[] colors = tex.GetPixels(centerX, centerY, width, height);
        float[] pixels = colors.Select(c => c.grayscale).ToArray();

        // 3. Calcul du Laplacien (Variance de la netteté)
        double sharpness = 0;
        int count = 0;

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int i = y * width + x;
                // Matrice de convolution 4-connectivité (Laplacien)
                float lap = pixels[i - width] + pixels[i - 1] + pixels[i + 1] + pixels[i + width] - 4f * pixels[i];
                sharpness += (lap * lap);
                count++;
            }
        }

        // Patches narrower or shorter than 3 pixels have no interior pixels and score 0.
        return count > 0 ? (float)(sharpness / count) * 1000f : 0f;
    }

    public static List<CameraIntrinsic> LoadCameras(string path)
    {
        var list = new List<CameraIntrinsic>();
        if (!File.Exists(path)) return list;

        foreach (string line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            string[] p = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);

            list.Add(new CameraIntrinsic
            {
                id = int.Parse(p[0]), model = p[1],
                width = int.Parse(p[2]), height = int.Parse(p[3]),
                paramsArray = p.Skip(4).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray()
            });
        }
        return list;
    }

    public static List<CameraPose> LoadImagesPoses(string path, HashSet<string> valid)
    {
        var poses = new List<CameraPose>();
        if (!File.Exists(path)) return poses;
        string[] lines = File.ReadAllLines(path);

        for (int i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]) || lines[i].StartsWith("#")) continue;
            string[] p = lines[i].Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);

            // COLMAP writes the quaternion as QW QX QY QZ, while Unity's constructor takes (x, y,
            // z, w), so p[1] is moved to the last argument.
            Quaternion q = new Quaternion(float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture), float.Parse(p[4], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
            Vector3 t = new Vector3(float.Parse(p[5], CultureInfo.InvariantCulture), float.Parse(p[6], CultureInfo.InvariantCulture), float.Parse(p[7], CultureInfo.InvariantCulture));

            Matrix4x4 rot = Matrix4x4.Rotate(q);
            // Camera centre in world space is -R^T * t, since COLMAP stores the world-to-camera
            // transform; e.g. identity rotation with t = (1, 2, 3) gives a centre of (-1, -2, -3).
            Vector3 camCenter = -rot.transpose.MultiplyVector(t);
            camCenter.y = -camCenter.y; // Inversion Colmap (+y down) -> Unity (+y up)

            poses.Add(new CameraPose
            {
                id = int.Parse(p[0]), rotation = new Quaternion(q.x, -q.y, -q.z, q.w), // Adaptation main droite Z-up vers gauche Y-up
                translation = camCenter, cameraId = int.Parse(p[8]), imageName = p[9]
            });
            // Each image line is followed by a line of 2D points; it is skipped only when it is
            // not blank, so an image with no observations and an empty second line does not
            // swallow the next image line.
            if (i + 1 < lines.Length && !string.IsNullOrWhiteSpace(lines[i + 1])) i++;
        }
        return poses;
    }

    // Retourne le nuage ET les bornes calculées
    public static (List<PointData>, Bounds) LoadPoints(string path)
    {
        var pts = new List<PointData>();
        if (!File.Exists(path)) return (pts, new Bounds());

        Vector3 meanPos = Vector3.zero;

        // 1. Lecture et calcul de la moyenne
        foreach (string line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            string[] p = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);

            // Y is negated here as in LoadImagesPoses, so points and camera centres share the same
            // flipped frame.
            Vector3 pos = new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), -float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture));

            // Colours are stored as 0..1 floats in a Vector3 so PointData matches the stride
            // passed to ComputeBuffer; e.g. 255 128 0 becomes (1, 0.502, 0).
            pts.Add(new PointData { position = pos, color = new Vector3(int.Parse(p[4]) / 255f, int.Parse(p[5]) / 255f, int.Parse(p[6]) / 255f) });
            meanPos += pos;
        }

        // An empty or comment-only file yields an empty list and a default zero-size Bounds at the
        // origin.
        if (pts.Count == 0) return (pts, new Bounds());

        // 2. Calcul du Centre et du Rayon Moyen (Outlier Rejection)
        Vector3 center = meanPos / pts.Count;

        // On calcule la distance de chaque point au centre
        float totalDist = 0;
        foreach (var p in pts) totalDist += Vector3.Distance(p.position, center);
        float avgDist = totalDist / pts.Count;

        // 3. Création des bornes SANS les outliers
        Bounds robustBounds = new Bounds();
        bool first = true;

        // On ignore tout ce qui est plus loin que 5x la distance moyenne
        float limitDist = avgDist * 5.0f; 

        foreach (var p in pts)
        {
            if (Vector3.Distance(p.position, center) < limitDist)
            {
                if (first) { robustBounds = new Bounds(p.position, Vector3.zero); first = false; }
                else robustBounds.Encapsulate(p.position);
            }
        }
        
        // Sécurité : si tout est éliminé, on reprend le taff
        if (first) robustBounds = new Bounds(center, Vector3.one);

        return (pts, robustBounds);
    }

    private void SetupCamerasForScan(List<CameraIntrinsic> cams, List<CameraPose> poses, ScanInstance scan)
    {
        foreach (var pose in poses)
        {
            GameObject camObj = Instantiate(cameraPrefab);
            camObj.name = pose.imageName;
            // The tag lets CleanupScene find and destroy every frustum object.
            camObj.tag = "Frust";

            camObj.transform.position = pose.translation;
            camObj.transform.rotation = pose.rotation;

            var intr = cams.FirstOrDefault(c => c.id == pose.cameraId);
            if (intr != null)
            {
                var drawer = camObj.AddComponent<CameraFrustumDrawer>();
                drawer.intrinsic = intr;
                drawer.cameraPose = camObj.transform;
            }
            scan.cameraObjects.Add(camObj);
        }
    }

    void OnDestroy()
    {
        CleanupScene();
    }

    public static class TGALoader
    {
        public static Texture2D LoadTGAFromBytes(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(ms))
            {
                // 1. Lire le Header TGA Standard
                r.BaseStream.Seek(2, SeekOrigin.Begin);
                byte imageType = r.ReadByte();
                r.BaseStream.Seek(9, SeekOrigin.Current);
                ushort w = r.ReadUInt16();
                ushort h = r.ReadUInt16();
                byte bpp = r.ReadByte(); // Bits Per Pixel (24 ou 32)

                // On passe à la suite (après le champ d'identification, de longueur bytes[0])
                r.BaseStream.Seek(18 + bytes[0], SeekOrigin.Begin);

                // 2. Préparer le tableau de couleurs
                Color32[] pixels = new Color32[w * h];

                // On vérifie si l'image a le canal Alpha (32 bits)
                bool hasAlpha = (bpp == 32);

                // Pixels are read as uncompressed BGR or BGRA in file order. The type byte and
                // origin flags are read but not acted on.
                for (int i = 0; i < pixels.Length; i++)
                {
                    // TGA stocke en ordre BGR
                    byte b = r.ReadByte();
                    byte g = r.ReadByte();
                    byte rColor = r.ReadByte();

                    // Si on a un canal Alpha, on le lit, sinon on met 255 (Opaque)
                    byte a = hasAlpha ? r.ReadByte() : (byte)255;

                    // Attention: Unity veut du RGBA. On reconstruit la couleur.
                    pixels[i] = new Color32(rColor, g, b, a);
                }

                // 3. Générer la Texture Unity
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.SetPixels32(pixels);
                tex.Apply();

                return tex;
            }
        }
    }
}

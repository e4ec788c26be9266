using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Measures the straight distance between two points picked on the loaded scans. A click is a
/// short, nearly still press, so camera pans with the same button don't place points.
/// </summary>
public class GPUPicker : MonoBehaviour
{
    // Matériau utilisé pour les marqueurs sphériques. Si laissé vide, un matériau Unlit/Color est créé automatiquement.
    public Material markerMaterial;
    
    [Header("Activation")]
    public bool isToolActive = false;

    [Header("Réglages Shader")]
    // Shader de calcul utilisé pour traiter les points
    public ComputeShader shader;
    public Camera renderCamera;     // Caméra affichant le rendu
    public RectTransform renderPanel; // Zone d'interface affichant le flux visuel

    [Header("UI & Loader")]
    public ColmapLoader loader;     // Référence au chargeur de scène
    public TextMeshProUGUI resultText;      // Texte de l'UI

    private LineRenderer lineRenderer;
    private GameObject startMarker;
    private GameObject endMarker;
    private bool waitingForSecondPoint = false;

    // Utilise le nuage de mesure de secours quand il existe
    public bool useBackupCloud = true;

    [Header("Réglages Clic vs Drag")]
    public float clickDurationThreshold = 0.25f; // Durée max pour un clic
    /// <summary>
    /// Pixels between press and release. Moving 10 or more cancels the click.
    /// </summary>
    public float dragMovementThreshold = 10f;     // Distance max en pixels pour un clic
    /// <summary>
    /// Maximum distance from the ray, in world units, for a point to count as a hit. It is passed
    /// to the shader as Threshold.
    /// </summary>
    public float clickRadius = 0.05f;

    private ComputeBuffer candidateBuffer;
    private ComputeBuffer countBuffer;

    private struct GpuCandidate
    {
        public uint index;
        /// <summary>
        /// The float is stored as raw uint bits so the layout matches the GPU struct. It is read
        /// back with BitConverter.
        /// </summary>
        public uint distToRayBit; // Bits d'un float
        public uint distToCamBit; // Bits d'un float
    }

    private void Start() 
    {
        InitializeLineRenderer();

        // Append buffer of 2048 candidates. Hits beyond that capacity are dropped by the GPU, so
        // only up to 2048 near-ray points per scan are compared.
        candidateBuffer = new ComputeBuffer(2048, System.Runtime.InteropServices.Marshal.SizeOf(typeof(GpuCandidate)), ComputeBufferType.Append);

        // Holds the counter copied from candidateBuffer by CopyCount. A single int is enough for
        // that copy.
        countBuffer = new ComputeBuffer(1, sizeof(int), ComputeBufferType.IndirectArguments);
        
        // Applique l'état visuel initial
        UpdateRulerVisibility();
    }

    private void InitializeLineRenderer()
    {
        if (GetComponent<LineRenderer>() != null)
        {
            lineRenderer = GetComponent<LineRenderer>();
        }
        else
        {
            lineRenderer = gameObject.AddComponent<LineRenderer>();
        }

        lineRenderer.startWidth = 0.02f;
        lineRenderer.endWidth = 0.02f;

        // Utilise le shader intégré Sprites/Default
        lineRenderer.material = new Material(Shader.Find("Sprites/Default"));
        // 0.65 alpha keeps the scan visible behind the line.
        Color c = new Color(135f / 255f, 230f / 255f, 75f / 255f, 0.65f); 
        lineRenderer.startColor = c;
        lineRenderer.endColor = c;
        lineRenderer.positionCount = 0;
    }

    // --- MÉTHODE APPELÉE PAR LE BOUTON DE MESURE ---
    public void OnClick()
    {
        isToolActive = !isToolActive;
        UpdateRulerVisibility();

        // Quand on désactive le mode mesure, on efface les points
        if (isToolActive == false) ClearMeasurement();
        else if (resultText)
        {
            resultText.text = "0.00 m";
        }
    }

    private void UpdateRulerVisibility()
    {
        // The ruler object is hidden by scaling it to zero rather than deactivating it. If it is
        // renamed, Find returns null and visibility silently stops changing.
        GameObject regle = GameObject.Find("Regle");
        if (regle != null)
        {
            regle.transform.localScale = isToolActive ? Vector3.one : Vector3.zero;
        }
    }

    // --- MÉTHODE MAINTENANT PUBLIQUE POUR LE SECOND BOUTON ---
    public void ClearMeasurement()
    {
        DestroyMarker(startMarker);
        DestroyMarker(endMarker);
        if (lineRenderer != null) lineRenderer.positionCount = 0;
        if (resultText) resultText.text = "";
        // Resetting this makes the next hit start a new measurement instead of completing an old
        // one.
        waitingForSecondPoint = false;
    }

    private void OnDestroy() {
        if (candidateBuffer != null) candidateBuffer.Release();
        if (countBuffer != null) countBuffer.Release();
    }

    private float _pointerDownTime;
    private Vector2 _pointerDownPos;
    private bool _possibleClick;

    private void Update()
    {
        if (!isToolActive) return;

        // 1) Empêcher l'interaction qui traverse l'interface
        if (UnityEngine.EventSystems.EventSystem.current != null && 
            UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            return;

        // 2) Détecte le début du pointer press
        if (Input.GetMouseButtonDown(0))
        {
            _pointerDownTime = Time.time;
            _pointerDownPos = Input.mousePosition;
            _possibleClick = true;
        }

        // 3) Détecte le relâchement final du pointer
        if (Input.GetMouseButtonUp(0) && _possibleClick)
        {
            float duration = Time.time - _pointerDownTime;
            float distance = Vector2.Distance(Input.mousePosition, _pointerDownPos);

            // Valide seulement si le click est court ET immobile (pas un pan)
            if (duration < clickDurationThreshold && distance < dragMovementThreshold)
            {
                PerformClick();
            }

            // Cleared on every release so a later release without a fresh press can't fire a
            // click.
            _possibleClick = false;
        }
    }

    private void PerformClick()
    {
        if (loader == null || loader.loadedScans.Count == 0)
        return;

        // 0. Conversion Screen Point -> Local Point (gère le letterboxing)
        // Caméra 'null' : le canvas est en mode Screen Space Overlay.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
            renderPanel, Input.mousePosition, null, out Vector2 localPoint))
            return;

        // 1. Normalisation Ecran
        // localPoint est relatif au centre (0,0) de l'image au lieu du coin bas-gauche (0,0) de l'écran.
        // On ajoute 0.5 pour normaliser cela proprement dans le repère Viewport (0 à 1).
        float screenU = localPoint.x / renderPanel.rect.width + 0.5f;
        float screenV = localPoint.y / renderPanel.rect.height + 0.5f;

        // 2. Sécurité : On ignore le clic s'il tombe sur les bandes noires latérales
        if (screenU < 0f || screenU > 1f || screenV < 0f || screenV > 1f)
            return;

        // 3. Traçage du Rayon
        Ray ray = renderCamera.ViewportPointToRay(new Vector3(screenU, screenV, 0));

        Vector3 bestHitPoint = Vector3.zero;
        float bestWinnerDistanceToCamera = float.MaxValue;
        bool found = false;
        foreach (var scan in loader.loadedScans)
        {
            // The measurement cloud is used only when the option is on and the scan has one;
            // otherwise the display points are used.
            ComputeBuffer bufferToUse = (useBackupCloud && scan.measurementBuffer != null) ? scan.measurementBuffer : scan.pointBuffer;
            int countToUse = (useBackupCloud && scan.measurementBuffer != null) ? scan.measurementPointCount : scan.pointCount;
            if (bufferToUse == null || countToUse == 0)
                continue;

            // The append counter must be reset before every dispatch, or candidates from the
            // previous scan would accumulate.
            candidateBuffer.SetCounterValue(0);
            int kernel = shader.FindKernel("CSMain");
            shader.SetBuffer(kernel, "Points", bufferToUse);
            shader.SetBuffer(kernel, "Candidates",     candidateBuffer);
            shader.SetInt("PointCount",                 countToUse);
            shader.SetVector("RayOrigin",               ray.origin);
            shader.SetVector("RayDirection",            ray.direction);
            shader.SetFloat("Threshold",                clickRadius);

            // 64 must match the kernel's thread-group size. Example: 1000 points gives 16 groups.
            int groups = Mathf.CeilToInt(countToUse / 64f);
            shader.Dispatch(kernel, groups, 1, 1);

            ComputeBuffer.CopyCount(candidateBuffer, countBuffer, 0);
            int[] countData = new int[1];
            // GetData blocks until the GPU finishes, so the count is valid here.
            countBuffer.GetData(countData);

            // Clamped to the buffer capacity so the readback never asks for more than 2048
            // entries.
            int candidateCount = Mathf.Min(countData[0], candidateBuffer.count);
            if (candidateCount <= 0) continue;

            GpuCandidate[] candidates = new GpuCandidate[candidateCount];
            candidateBuffer.GetData(candidates);

            foreach (var candidate in candidates)
            {
                float distToCamera = System.BitConverter.ToSingle(System.BitConverter.GetBytes(candidate.distToCamBit), 0);
                
                // Nearest to the camera wins across all scans, so a front surface hides points
                // behind it.
                if (distToCamera < bestWinnerDistanceToCamera)
                {
                    bestWinnerDistanceToCamera = distToCamera;
                    // The hit is placed on the ray at the point's camera distance rather than at
                    // the point itself, so it lies exactly under the cursor.
                    bestHitPoint = ray.origin + (ray.direction * bestWinnerDistanceToCamera);
                    found = true;
                }
            }
}

        if (found)
        {
            HandleMeasurement(bestHitPoint);
        }
    }
    private void HandleMeasurement(Vector3 pos)
    {
        if (lineRenderer == null) InitializeLineRenderer();

        // A third click starts over: both old markers are removed before the new start point is
        // placed.
        if (!waitingForSecondPoint)
        {
            DestroyMarker(startMarker);
            DestroyMarker(endMarker);
            
            // --- INITIALISATION DU TEXTE À ZÉRO AU PREMIER CLIC ---
            if (resultText) resultText.text = "0.000 m";

            startMarker = CreateMarker(pos, Color.green);
            lineRenderer.positionCount = 2;
            lineRenderer.SetPosition(0, pos);
            // Both ends start at the first point so the line is zero-length until the second
            // click.
            lineRenderer.SetPosition(1, pos);
            waitingForSecondPoint = true;
        }
        else
        {
            endMarker = CreateMarker(pos, Color.red);
            lineRenderer.SetPosition(1, pos);

            if (startMarker != null && endMarker != null)
            {
                // The distance is in world units, shown as metres, which assumes the scan is at
                // metric scale.
                float dist = Vector3.Distance(startMarker.transform.position, endMarker.transform.position);
                
                // --- AFFICHAGE DE LA DISTANCE EN MÈTRES ---
                if (resultText) resultText.text = $"{dist:F3} m";
                Debug.Log($"Distance mesurée : {dist}m");
            }
            waitingForSecondPoint = false;
        }
    }

    // Each marker owns its material copy (see CreateMarker), destroyed with it.
    private void DestroyMarker(GameObject marker)
    {
        if (marker) { Destroy(marker.GetComponent<Renderer>().material); Destroy(marker); }
    }

    private GameObject CreateMarker(Vector3 p, Color c)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.transform.position = p;
        go.transform.localScale = Vector3.one * 0.04f;
        
        Renderer r = go.GetComponent<Renderer>();
        if (r != null)
        {
            if (markerMaterial != null)
            {
                r.material = markerMaterial;
                // Assigning r.material makes a per-renderer copy, so each marker keeps its own
                // color even when both share markerMaterial.
                r.material.color = c;
            }
            else
            {
                r.material = new Material(Shader.Find("Unlit/Color"));
                r.material.color = c;
            }
        }

        Collider col = go.GetComponent<Collider>();
        // The collider is removed so markers can't intercept later physics or raycast queries.
        if (col != null) Destroy(col);
        
        return go;
    }
}

/*
 * Orbit camera for the point cloud viewer: yaw, pitch and distance around a target transform are
 * turned each frame into the camera's position and rotation. LateUpdate reads the mouse through
 * the Input System and starts left drags (orbit) and right drags (pan) only inside uiArea and off
 * other UI. Scroll zooms, and an optional auto orbit stops on any click or scroll. Update keeps
 * the render texture at screen size, and ResetCam frames the loaded scans' cameras from a fixed
 * angle.
 */
using UnityEngine;
using Michsky.MUIP;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class PointCloudOrbit : MonoBehaviour
{
    [Header("Cible et zone UI")]
    public Transform target;
    public RectTransform uiArea;
    
    [Header("Paramètres caméra")]
    public float orbitSpeed = 0.1f; 
    public float panSpeed = 0.01f; 
    public float zoomSpeed = 0.5f;
    public float distance = 5f;
    public float minDistance = 1f;
    public float maxDistance = 50f;
    public float autoOrbitSpeedMultiplier = 20f;

    /// <summary>
    /// Yaw and pitch are in degrees, and LateUpdate builds the camera rotation from them with no
    /// roll.
    /// </summary>
    private float yaw;
    private float pitch;
    /// <summary>
    /// Snapshot of the view, taken in Start and again after each full ResetCam.
    /// </summary>
    private float initYaw, initPitch, initDistance;
    private Vector3 initTargetPos;
    
    /// <summary>
    /// A drag stays active after the pointer leaves uiArea, until its button is released.
    /// </summary>
    private bool isDraggingLeft = false;
    private bool isDraggingRight = false;

    public RenderTexture renderTexture;
    public bool isAutoOrbiting = false;

    void Start()
    {
        // Without a target, an empty object at the origin is created so the camera always has a
        // pivot.
        if (target == null)
        {
            GameObject t = new GameObject("PointCloudCenter");
            t.transform.position = Vector3.zero;
            target = t.transform;
        }

        UpdateRenderTextureSize();

        Vector3 angles = transform.eulerAngles;
        yaw = Mathf.Repeat(angles.y, 360f);
        // Pitch stays within ±80 degrees, here and while dragging, so the camera never reaches
        // straight up or down. eulerAngles.x reads 0..360: an upward tilt (e.g. 350) is -10.
        pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, angles.x), -80f, 80f);
        
        initYaw = yaw;
        initPitch = pitch;
        initDistance = distance;
        initTargetPos = target.position;
    }

    void LateUpdate()
    {
        if (target == null || uiArea == null) return;

        var mouse = Mouse.current;
        if (mouse == null) return;

        var keyboard = Keyboard.current;
        bool shiftPressed = keyboard != null && keyboard.shiftKey.isPressed;

        Vector2 mousePos = mouse.position.ReadValue();
        Vector2 localPos;
        // The camera argument is null, which suits a screen space overlay canvas; the point is
        // then tested against uiArea's local rect.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(uiArea, mousePos, null, out localPos);
        bool isInsideUIArea = uiArea.rect.Contains(localPos);
        
        float scrollY = mouse.scroll.ReadValue().y; 
        // Any click, or a scroll above the small threshold, ends auto orbit in the same frame,
        // before this frame's input is applied.
        if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || Mathf.Abs(scrollY) > 0.1f)
        {
            isAutoOrbiting = false;
        }

        // Gestion de la rotation
        if (mouse.leftButton.wasPressedThisFrame && isInsideUIArea && !shiftPressed && !EventSystem.current.IsPointerOverGameObject())
        {
            // Shift held at press time keeps the left button from starting an orbit.
            isDraggingLeft = true;
        }
        if (mouse.leftButton.wasReleasedThisFrame) isDraggingLeft = false;

        // Gestion du pan
        if (mouse.rightButton.wasPressedThisFrame && isInsideUIArea && !EventSystem.current.IsPointerOverGameObject())
        {
            // Pan has no Shift check, so a right drag starts whether or not Shift is held.
            isDraggingRight = true;
        }
        if (mouse.rightButton.wasReleasedThisFrame) isDraggingRight = false;

        Vector2 delta = mouse.delta.ReadValue();

        // Speeds scale with distance so motion feels similar at any zoom. At the default 5 the
        // factor is 1 and a 10 pixel horizontal drag at orbitSpeed 0.1 turns 1 degree; at distance
        // 20 it turns 4.
        float adjustmentFactor = distance * 0.2f;

        if (isAutoOrbiting)
        {
            // Auto orbit is frame rate independent: 20 degrees per second at the default
            // multiplier.
            yaw += autoOrbitSpeedMultiplier * Time.deltaTime;
        }
        
        if (isDraggingLeft && mouse.leftButton.isPressed)
        {
            yaw += delta.x * orbitSpeed * adjustmentFactor;
            pitch -= delta.y * orbitSpeed * adjustmentFactor;
            pitch = Mathf.Clamp(pitch, -80f, 80f);
        }

        if (isDraggingRight && mouse.rightButton.isPressed)
        {
            // Moving the target opposite to the drag along the camera's own axes makes the scene
            // follow the pointer; the camera follows too because its position is rebuilt from the
            // target below.
            Vector3 panMove = (-transform.right * delta.x + -transform.up * delta.y) * panSpeed * adjustmentFactor;
            target.position += panMove;
        }

        if (isInsideUIArea && !EventSystem.current.IsPointerOverGameObject() && Mathf.Abs(scrollY) > 0.01f)
        {
            // Positive scroll moves closer. At zoomSpeed 0.5 and distance 5 each scroll unit
            // removes 0.025, and the result is held between minDistance and maxDistance.
            float zoomDelta = scrollY * (zoomSpeed * 0.05f) * adjustmentFactor;
            distance -= zoomDelta;
            distance = Mathf.Clamp(distance, minDistance, maxDistance);
        }

        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        // Offsetting by -distance along the rotated forward axis puts the camera behind the
        // target, looking straight at it.
        Vector3 position = rotation * new Vector3(0f, 0f, -distance);
        transform.position = target.position + position;
        transform.rotation = rotation;
    }

    public void ToggleAutoOrbit() => isAutoOrbiting = !isAutoOrbiting;

    void Update()
    {
        if (renderTexture != null && (renderTexture.width != Screen.width || renderTexture.height != Screen.height))
        {
            UpdateRenderTextureSize();
        }
    }

    void UpdateRenderTextureSize()
    {
        if (renderTexture != null)
        {
            // A created render texture can't be resized, so it is released, resized and created
            // again; the camera aspect is then set to match the new size.
            renderTexture.Release();
            renderTexture.width = Screen.width;
            renderTexture.height = Screen.height;
            renderTexture.Create();
            GetComponent<Camera>().aspect = (float)Screen.width / Screen.height;
        }
    }

    public void SetOrbitSpeed() => orbitSpeed = GameObject.Find("CaO").GetComponent<SliderManager>().mainSlider.value;
    /// <summary>
    /// The slider value is divided by 100, so a slider at 1 gives a pan speed of 0.01.
    /// </summary>
    public void SetPanSpeed() => panSpeed = GameObject.Find("CaS").GetComponent<SliderManager>().mainSlider.value/100;

    public void ResetCam()
    {
        // 1. Récupération de la référence au Loader
        ColmapLoader loader = FindObjectOfType<ColmapLoader>();
        if (loader == null) return;

        // 2. Calcul de la boîte englobante uniquement à partir des caméras
        Bounds totalCamerasBounds = new Bounds();
        bool hasCameras = false;

        foreach (var scan in loader.loadedScans)
        {
            if (scan.cameraObjects != null && scan.cameraObjects.Count > 0)
            {
                foreach (var camObj in scan.cameraObjects)
                {
                    if (camObj == null) continue;
                    
                    if (!hasCameras)
                    {
                        // The first camera starts a zero-size box at its own position, so the
                        // default bounds at the origin are never folded in.
                        totalCamerasBounds = new Bounds(camObj.transform.position, Vector3.zero);
                        hasCameras = true;
                    }
                    else
                    {
                        totalCamerasBounds.Encapsulate(camObj.transform.position);
                    }
                }
            }
        }

        // Tentative de fallback si pas de caméras : utiliser les points
        if (!hasCameras)
        {
            Debug.LogWarning("Aucune caméra trouvée pour centrer la vue. Utilisation des points.");
            // Falls back to the loaded point bounds. If those are empty too, the target returns to
            // the origin at distance 10, and the view angles and saved view are left as they were.
            if (loader.pointCloudBounds.size != Vector3.zero)
            {
                totalCamerasBounds = loader.pointCloudBounds;
            }
            else
            {
                target.position = Vector3.zero;
                distance = 10f;
                return;
            }
        }

        // 3. Calcul du centre des caméras
        target.position = totalCamerasBounds.center;

        // 4. Calcul de la distance optimale pour cadrer les caméras
        float camerasRadius = totalCamerasBounds.extents.magnitude; 
        // A tiny spread, such as a single camera with zero extents, uses radius 2 instead.
        if (camerasRadius < 0.5f) camerasRadius = 2f; // valeur par défaut

        Camera cam = GetComponent<Camera>();
        float fovV = cam.fieldOfView;

        // Formule : distance = radius / sin(fovV / 2)
        float requiredDistance = camerasRadius / Mathf.Sin(fovV * 0.5f * Mathf.Deg2Rad);
        
        // Vue isométrique pour le reset
        float defaultYaw = 45f; 
        float defaultPitch = 30f; 

        yaw = defaultYaw;
        pitch = defaultPitch;
        // Example: a 60 degree vertical field of view and radius 4 give 4 / sin 30° = 8; with the
        // 1.5 margin that is a distance of 12, which is then clamped to the allowed range.
        distance = Mathf.Clamp(requiredDistance * 1.5f, minDistance, maxDistance);

        // 5. Application
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        transform.position = target.position + rotation * new Vector3(0f, 0f, -distance);
        transform.rotation = rotation;
        
        initDistance = distance;
        initYaw = yaw;
        initPitch = pitch;
        initTargetPos = target.position;
    }
}

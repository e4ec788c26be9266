/*
 * Draws a camera's view cone as a wireframe in world space, built from pinhole intrinsics and a
 * pose transform. Start takes the scale from a UI slider, adds a LineRenderer with a faint white
 * material and draws once. After that, Update redraws whenever this object's own transform has
 * moved, and RefreshFrustum lets other code redraw after it changes the intrinsics, the pose or
 * the scale. SetHighlight only changes the line alpha, between 0.2 and 0.6.
 */
using UnityEngine;

public class CameraFrustumDrawer : MonoBehaviour
{
    public float nearPlane = 0.1f;
    public float farPlane = 0.5f;

    [Range(0.1f, 10f)]
    public float frustumScale = 0.5f;

    public ColmapLoader.CameraIntrinsic intrinsic; // référence aux intrinsèques
    public Transform cameraPose; // la pose de caméra (Position + Rotation)

    /// <summary>
    /// When true, the corner rays point along +Z in the pose's local space; when false, they point
    /// along −Z.
    /// </summary>
    public bool invertForward = true; // ou false selon ta convention

    private LineRenderer lineRenderer;


    void Start()
    {
        // Overwrites the inspector value, and needs a scene object named TabContent that carries
        // TabsBehaviour.
        frustumScale = GameObject.Find("TabContent").GetComponent<TabsBehaviour>().camerasSlider.mainSlider.value;
        lineRenderer = gameObject.AddComponent<LineRenderer>();
        lineRenderer.widthMultiplier = 0.0023f;
        lineRenderer.material = new Material(Shader.Find("Sprites/Default")); // Shader simple
        lineRenderer.useWorldSpace = true;
        lineRenderer.material.color = new Color(1, 1, 1, 0.2f);

        DrawFrustum();
    }

    public void SetHighlight(bool highlighted)
    {
        lineRenderer.material.color = highlighted ? new Color(1, 1, 1, 0.6f) : new Color(1, 1, 1, 0.2f);
    }

    void Update()
    {
        // The flag is cleared after drawing, so the next redraw waits for another move of this
        // object; moving only cameraPose is not detected here.
        if (transform.hasChanged)
        {
            DrawFrustum();
            transform.hasChanged = false;
        }
    }

    public void RefreshFrustum()
    {
        DrawFrustum();
    }

    void DrawFrustum()
    {
        // With no usable intrinsics nothing is drawn, and any lines already set stay as they were.
        if (intrinsic == null || intrinsic.paramsArray == null || intrinsic.paramsArray.Length < 3)
        {
            return;
        }

        float fx, fy, cx, cy;

        // Each case maps COLMAP's parameter order to the focal lengths and the principal point;
        // the single-focal models reuse one value for both fx and fy.
        switch (intrinsic.model)
        {
            case "SIMPLE_PINHOLE":
                fx = fy = intrinsic.paramsArray[0];
                cx = intrinsic.paramsArray[1];
                cy = intrinsic.paramsArray[2];
                break;

            case "PINHOLE":
                fx = intrinsic.paramsArray[0];
                fy = intrinsic.paramsArray[1];
                cx = intrinsic.paramsArray[2];
                cy = intrinsic.paramsArray[3];
                break;

            case "SIMPLE_RADIAL":
            case "RADIAL":
                fx = fy = intrinsic.paramsArray[0];
                cx = intrinsic.paramsArray[1];
                cy = intrinsic.paramsArray[2];
                break;

            case "OPENCV":
            case "OPENCV_FISHEYE":
            case "FULL_OPENCV":
                fx = intrinsic.paramsArray[0];
                fy = intrinsic.paramsArray[1];
                cx = intrinsic.paramsArray[2];
                cy = intrinsic.paramsArray[3];
                break;

            default:
                // fallback: choisir fx/fy si dispo
                fx = fy = intrinsic.paramsArray[0];
                cx = intrinsic.paramsArray.Length > 1 ? intrinsic.paramsArray[1] : intrinsic.width / 2f;
                cy = intrinsic.paramsArray.Length > 2 ? intrinsic.paramsArray[2] : intrinsic.height / 2f;
                break;
        }

        int width = intrinsic.width;
        int height = intrinsic.height;

        // coins image en pixels : [ (0,0), (W,0), (W,H), (0,H) ]
        Vector2[] imageCorners = new Vector2[] {
        new Vector2(0, 0),
        new Vector2(width, 0),
        new Vector2(width, height),
        new Vector2(0, height)
    };

        Vector3[] nearWorldCorners = new Vector3[4];
        Vector3[] farWorldCorners = new Vector3[4];

        // signe selon ta convention (inverser si nécessaire)
        float dirZ = invertForward ? 1f : -1f;

        for (int i = 0; i < 4; i++)
        {
            // normalized camera coords
            float xNorm = (imageCorners[i].x - cx) / fx;
            // Back-projects a pixel corner onto the unit-depth plane; with fx=500 and cx=320, x=0
            // gives −0.64 and x=640 gives +0.64.
            float yNorm = (imageCorners[i].y - cy) / fy;

            Vector3 dirNormalized = new Vector3(xNorm, yNorm, dirZ);
            // Normalizing makes nearPlane and farPlane distances measured along each ray, so with
            // the defaults a near corner lies 0.1·0.5 = 0.05 units from the pose origin.
            Vector3 dirCameraSpace = dirNormalized.normalized;

            // Transforme en coordonnées monde
            nearWorldCorners[i] = cameraPose.TransformPoint(dirCameraSpace * nearPlane * frustumScale);
            farWorldCorners[i] = cameraPose.TransformPoint(dirCameraSpace * farPlane * frustumScale);
        }

        // Construire les segments
        Vector3[] lines = new Vector3[24]; // 12 segments x2 points
        // Each segment is stored as two consecutive points: four near edges, then four far edges,
        // then four near-to-far sides.
        int idx = 0;

        // Rect near
        lines[idx++] = nearWorldCorners[0]; lines[idx++] = nearWorldCorners[1];
        lines[idx++] = nearWorldCorners[1]; lines[idx++] = nearWorldCorners[2];
        lines[idx++] = nearWorldCorners[2]; lines[idx++] = nearWorldCorners[3];
        lines[idx++] = nearWorldCorners[3]; lines[idx++] = nearWorldCorners[0];

        // Rect far
        lines[idx++] = farWorldCorners[0]; lines[idx++] = farWorldCorners[1];
        lines[idx++] = farWorldCorners[1]; lines[idx++] = farWorldCorners[2];
        lines[idx++] = farWorldCorners[2]; lines[idx++] = farWorldCorners[3];
        lines[idx++] = farWorldCorners[3]; lines[idx++] = farWorldCorners[0];

        // near->far sides
        for (int i = 0; i < 4; i++)
        {
            lines[idx++] = nearWorldCorners[i]; lines[idx++] = farWorldCorners[i];
        }

        // The count must be set first, because SetPositions fills only the existing slots.
        lineRenderer.positionCount = lines.Length;
        lineRenderer.SetPositions(lines);
    }

    // Le matériau créé dans Start appartient à ce drawer : il part avec lui.
    void OnDestroy()
    {
        if (lineRenderer != null) Destroy(lineRenderer.material);
    }
}

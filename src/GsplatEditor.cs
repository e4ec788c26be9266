using System;
using UnityEngine;
using UnityEngine.InputSystem; // Indispensable pour le nouveau système d'entrée
using Gsplat;

/// <summary>
/// Box-selects splats, tints them, inverts the selection and deletes it by rebuilding the renderer
/// arrays. selectionMask and originalColors must stay the same length as SplatCount.
/// </summary>
public class GsplatEditor : MonoBehaviour
{
    public GsplatRenderer renderer; 
    public Color selectionColor = Color.red; 
    
    private bool[] selectionMask; 
    private Vector4[] originalColors;
    
    private bool isSelecting = false;
    private Vector2 mouseStartPos;
    public Camera editorCamera; // Référence vers ta caméra

    void Update()
    {
        // 1. Vérification des composants
        if (renderer == null || !renderer.Valid) return;
        if (editorCamera == null) editorCamera = Camera.main;

        // 2. Initialisation sécurisée des masques de sélection
        if (selectionMask == null || selectionMask.Length != renderer.SplatCount)
        {
            selectionMask = new bool[renderer.SplatCount];
            originalColors = (Vector4[])renderer.GetColors().Clone();
        }

        HandleInput();
    }

    void HandleInput()
    {
        Mouse mouse = Mouse.current;
        Keyboard keyboard = Keyboard.current;

        if (mouse == null || keyboard == null) return;

        // Shift+press starts the box, and Ctrl held at release makes it additive.
        bool shiftPressed = keyboard.shiftKey.isPressed;

        // --- SÉLECTION PAR BOÎTE (MAINTENIR SHIFT + GLISSER, CTRL AU RELÂCHEMENT POUR AJOUTER) ---
        if (mouse.leftButton.wasPressedThisFrame && shiftPressed)
        {
            isSelecting = true;
            mouseStartPos = mouse.position.ReadValue();
        }

        if (isSelecting && mouse.leftButton.wasReleasedThisFrame)
        {
            isSelecting = false;
            Vector2 mouseEndPos = mouse.position.ReadValue();
            ApplyBoxSelection(mouseStartPos, mouseEndPos, keyboard.ctrlKey.isPressed);
        }

        // --- SUPPRESSION (TOUCHE DELETE) ---
        if (keyboard.deleteKey.wasPressedThisFrame)
        {
            DeleteSelected();
        }

        // --- INVERSION (TOUCHE I) ---
        if (keyboard.iKey.wasPressedThisFrame)
        {
            InvertSelection();
        }
    }

    void ApplyBoxSelection(Vector2 start, Vector2 end, bool additive)
    {
        // Calcul en espace Screen direct
        Rect selectionRect = Rect.MinMaxRect(
            Mathf.Min(start.x, end.x),
            Mathf.Min(start.y, end.y),
            Mathf.Max(start.x, end.x),
            Mathf.Max(start.y, end.y)
        );

        Vector3[] localPositions = renderer.GetPositions();
        // Edited in place. This relies on GetColors returning the renderer's own array, which
        // UpdateGPUData then uploads.
        Vector4[] colors = renderer.GetColors();
        Transform rendererTransform = renderer.transform;

        for (int i = 0; i < localPositions.Length; i++)
        {
            Vector3 worldPos = rendererTransform.TransformPoint(localPositions[i]);
            Vector3 screenPos = editorCamera.WorldToScreenPoint(worldPos);

            // Si le point est devant la caméra (z > 0) et dans le rectangle (on ignore l'axe Z de sélection ici)
            if (screenPos.z > 0f && selectionRect.Contains(screenPos))
            {
                selectionMask[i] = true;
                colors[i] = selectionColor;
            }
            else if (!additive)
            {
                // Hors du rectangle et sans ajout : on désélectionne
                selectionMask[i] = false;
                // Restoring from originalColors undoes the tint, which keeps the tint separate
                // from the real data.
                colors[i] = originalColors[i];
            }
        }

        renderer.UpdateGPUData(); 
    }

    public void InvertSelection()
    {
        Vector4[] colors = renderer.GetColors();
        for (int i = 0; i < selectionMask.Length; i++)
        {
            selectionMask[i] = !selectionMask[i];
            colors[i] = selectionMask[i] ? selectionColor : originalColors[i];
        }
        renderer.UpdateGPUData();
    }

    public void DeleteSelected()
    {
        int oldTotal = (int)renderer.SplatCount;
        int toDeleteCount = 0;
        
        // Compte les points à supprimer
        for (int i = 0; i < selectionMask.Length; i++) if (selectionMask[i]) toDeleteCount++;

        // Without this, the renderer would be rebuilt for nothing.
        if (toDeleteCount == 0) return;

        int newCount = oldTotal - toDeleteCount;
        Debug.Log($"Suppression de {toDeleteCount} splats. Nouveau total : {newCount}");

        // Création des tableaux pour le nouvel état
        Vector3[] newPos = new Vector3[newCount];
        Vector4[] newColors = new Vector4[newCount];
        Vector3[] newScales = new Vector3[newCount];
        Vector4[] newRot = new Vector4[newCount];

        // On récupère les données actuelles
        Vector3[] oldPos = renderer.GetPositions();
        Vector3[] oldScales = renderer.GetScales();
        Vector4[] oldRot = renderer.GetRotations();

        int keptIdx = 0;
        for (int i = 0; i < oldTotal; i++)
        {
            // Si le point n'est pas sélectionné, on le garde
            if (!selectionMask[i])
            {
                newPos[keptIdx] = oldPos[i];
                // Original colors are written, so deleted splats leave no red tint on the
                // survivors.
                newColors[keptIdx] = originalColors[i]; // On garde la couleur d'origine
                newScales[keptIdx] = oldScales[i];
                newRot[keptIdx] = oldRot[i];
                keptIdx++;
            }
        }

        // Injection directe dans le renderer et mise à jour du GPU
        renderer.UpdateRuntimeData(newPos, newColors, newScales, newRot, (uint)newCount);
        
        // On réinitialise la sélection pour le nouveau modèle
        selectionMask = new bool[newCount];
        originalColors = (Vector4[])newColors.Clone();
    }

    /// <summary>
    /// Les couleurs de r pour un export : les splats sélectionnés reprennent leur couleur
    /// d'origine au lieu de la teinte de sélection.
    /// </summary>
    public static Vector4[] UntintedColors(GsplatRenderer r)
    {
        Vector4[] colors = r.GetColors();
        GsplatEditor editor = FindObjectOfType<GsplatEditor>();
        if (editor == null || editor.renderer != r || editor.selectionMask == null || editor.selectionMask.Length != colors.Length) return colors;
        colors = (Vector4[])colors.Clone();
        for (int i = 0; i < colors.Length; i++) if (editor.selectionMask[i]) colors[i] = editor.originalColors[i];
        return colors;
    }

    void OnGUI()
    {
        if (isSelecting)
        {
            Vector2 currentMousePos = Mouse.current.position.ReadValue();
            
            // Convertit la souris en coordonnées GUI (Origine en haut à gauche)
            float guiX = Mathf.Min(mouseStartPos.x, currentMousePos.x);
            // Screen Y starts at the bottom and GUI Y at the top, hence Screen.height minus y.
            float guiY = Mathf.Min(Screen.height - mouseStartPos.y, Screen.height - currentMousePos.y);
            float guiWidth = Mathf.Abs(mouseStartPos.x - currentMousePos.x);
            float guiHeight = Mathf.Abs(mouseStartPos.y - currentMousePos.y);

            Rect guiRect = new Rect(guiX, guiY, guiWidth, guiHeight);
            
            // Dessin de la boîte de sélection
            DrawScreenRect(guiRect, new Color(1f, 1f, 1f, 0.15f));       // Fond
            DrawScreenRectBorder(guiRect, 2, Color.white);               // Bordure
        }
    }

    // --- MÉTHODES UTILITAIRES POUR LE GUI ---

    private void DrawScreenRect(Rect rect, Color color)
    {
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // GUI.color is global for the frame; resetting it keeps other OnGUI drawing untinted.
        GUI.color = Color.white; // On réinitialise la couleur pour ne pas impacter les autres UI
    }

    private void DrawScreenRectBorder(Rect rect, float thickness, Color color)
    {
        GUI.color = color;
        // Bordure Haut
        GUI.DrawTexture(new Rect(rect.xMin, rect.yMin, rect.width, thickness), Texture2D.whiteTexture);
        // Bordure Bas
        GUI.color = color;
        GUI.DrawTexture(new Rect(rect.xMin, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
        // Bordure Gauche
        GUI.color = color;
        GUI.DrawTexture(new Rect(rect.xMin, rect.yMin, thickness, rect.height), Texture2D.whiteTexture);
        // Bordure Droite
        GUI.color = color;
        GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.yMin, thickness, rect.height), Texture2D.whiteTexture);
        GUI.color = Color.white; // Reset
    }

    // --- MÉTHODE UTILITAIRE POUR CRÉER UN RECT SCREEN ---
    private Rect GetScreenRect(Vector2 start, Vector2 end)
    {
        // On inverse Y car l'écran Unity a l'origine en bas à gauche, alors que le GUI a l'origine en haut à gauche
        return Rect.MinMaxRect(
            Mathf.Min(start.x, end.x),
            Mathf.Min(Screen.height - start.y, Screen.height - end.y),
            Mathf.Max(start.x, end.x),
            Mathf.Max(Screen.height - start.y, Screen.height - end.y)
        );
    }
}

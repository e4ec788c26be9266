using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TimelineImage : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    // L'index dans le tableau des images. 
    public int index;
    
    // Référence vers le script principal
    public ColmapLoader loader;
    
    // Référence optionnelle au cadre de sélection (pour changer ce qu'on voit)
    public RectTransform strokeFrame; 

    /// <summary>
    /// Falls back to a child named "StrokeFrame" when none is assigned, and stays null if it is
    /// absent.
    /// </summary>
    void Awake()
    {
        // Auto-assignation du cadre si non assigné manuellement
        if (strokeFrame == null)
        {
            Transform childStroke = transform.Find("StrokeFrame");
            if (childStroke != null) strokeFrame = childStroke.GetComponent<RectTransform>();
        }
    }

    // --- Interactions Utilisateur ---

    public void OnPointerClick(PointerEventData eventData)
    {
        // Détection de modificateurs clavier (Shift/Ctrl)
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        // On envoie les infos au script principal pour qu'il gère la sélection
        loader.OnImageClicked(index, shift, ctrl);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Montrer le frustum et l'image sans changer la sélection
        loader.TogglePreview(true, index);
    }

    /// <summary>
    /// Preview is keyed by index, so the loader decides whether a selected frustum stays visible.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        // Cacher le frustum temporaire (s'il n'est pas sélectionné)
        loader.TogglePreview(false, index);
    }

    // --- Feedback Visuel ---

    /// <summary>
    /// Affiche ou cache le cadre de sélection autour de la vignette.
    /// </summary>
    public void SetSelected(bool selected)
    {
        // On utilise localScale pour "cacher" le cadre sans le désactiver (pour garder les clics)
        if (strokeFrame != null)
        {
            // Scale 1 = Visible, Scale 0 = Invisible
            strokeFrame.localScale = selected ? Vector3.one : Vector3.zero;
        }
    }
}

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class CameraThumbnail : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Le frustum de la même image du même scan ; aucun si l'image n'en a pas.
        TimelineImage image = GetComponent<TimelineImage>();
        image.loader.GetFrustum(image.index)?.SetHighlight(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        TimelineImage image = GetComponent<TimelineImage>();
        image.loader.GetFrustum(image.index)?.SetHighlight(false);
    }
}

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class CameraThumbnail : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private int frustrum;
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Assumes thumbnails are ordered like the objects returned for the "Frust" tag, whose
        // order Unity does not guarantee; a count mismatch throws.
        int index = transform.GetSiblingIndex();
        GameObject.FindGameObjectsWithTag("Frust")[index].GetComponent<CameraFrustumDrawer>().SetHighlight(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        int index = transform.GetSiblingIndex();
        GameObject.FindGameObjectsWithTag("Frust")[index].GetComponent<CameraFrustumDrawer>().SetHighlight(false);
    }
}

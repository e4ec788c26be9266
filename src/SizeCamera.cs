/*
 * Copies this object's slider value into the frustum scale of every object tagged Frust, then has
 * each one redraw its frustum.
 */
using Michsky.MUIP;
using UnityEngine;

public class SizeCamera : MonoBehaviour
{
    void Start()
    {
        
    }

    public void OnValueChange()
    {
        GameObject[] cams = GameObject.FindGameObjectsWithTag("Frust");

        foreach (GameObject cam in cams)
        {
            cam.GetComponent<CameraFrustumDrawer>().frustumScale = gameObject.GetComponent<SliderManager>().mainSlider.value;
            cam.GetComponent<CameraFrustumDrawer>().RefreshFrustum();
        }
    }
}

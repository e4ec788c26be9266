/*
 * Toggles the headset object on click and swaps the button icon: vrOff while the headset is
 * active, vrOn otherwise.
 */
using Michsky.MUIP;
using UnityEngine;
using UnityEngine.UI;

public class VRBehaviour : MonoBehaviour
{
    public GameObject headset;
    public Sprite vrOn;
    public Sprite vrOff;
    public void OnClick()
    {
        headset.SetActive(!headset.activeSelf);
        if(headset.activeSelf)
        {
            GetComponent<ButtonManager>().SetIcon(vrOff);
        }
        else
        {
            GetComponent<ButtonManager>().SetIcon(vrOn);
        }
    }
}

using Michsky.MUIP;
using UnityEngine;
using UnityEngine.UI;

public class TabsBehaviour : MonoBehaviour
{
    public SliderManager pointsSize;
    public SliderManager panSpeed;
    public SliderManager OrbitSpeed;
    public SliderManager camerasSlider;

    /// <summary>
    /// Opening several tabs in turn runs each one's setup; tab 1 ends up as the visible tab.
    /// </summary>
    void Start()
    {
        OpenTab(5);
        OpenTab(3);
        OpenTab(1);
    }
	public void ShowScanList(bool isShown)
	{
		if(isShown) {GameObject.Find("ScanList").transform.localScale = Vector3.one;}
		else{GameObject.Find("ScanList").transform.localScale = Vector3.zero;}
	}

	public void ShowMaskList(bool isShown)
	{
		if(isShown) {GameObject.Find("MaskOptions").transform.localScale = Vector3.one;}
		else{GameObject.Find("MaskOptions").transform.localScale = Vector3.zero;}
	}

    public void OpenTab(int tab)
    {
        transform.localScale = Vector3.one;
        foreach (Transform obj in transform)
        {
            // Child index must match the "Tabs" button index, and "Stroke" children are left
            // untouched.
            if (obj.name != "Stroke") obj.gameObject.SetActive(false);
        }
        transform.GetChild(tab).gameObject.SetActive(true);
        foreach (Transform obj in GameObject.Find("Tabs").transform)
        {
            if (obj.name != "Stroke") obj.GetComponent<Button>().interactable =  true;
        }
        // The button of the open tab is disabled to mark it active.
        GameObject.Find("Tabs").transform.GetChild(tab).GetComponent<Button>().interactable =  false;

    }
    public void Collapse()
    {
        foreach (Transform obj in GameObject.Find("Tabs").transform)
        {
            if(obj.name != "Stroke")obj.GetComponent<Button>().interactable = true;
        }
        // Zero scale hides the panel while keeping its children active.
        transform.localScale = Vector3.zero;
    }

    // Cette fonction sera appelée par le Bouton dans l'UI
    public void OpenCapturesFolder()
    {
        // 1. On définit le chemin par défaut (celui utilisé par le reste du code)
        string defaultPath = System.IO.Path.Combine(PlayerPrefs.GetString("InstallLocation"), "SplataraScanModules/capture");

        // 2. On vérifie si le dossier existe. S'il n'existe pas, on le crée.
        if (!System.IO.Directory.Exists(defaultPath))
        {
            System.IO.Directory.CreateDirectory(defaultPath);
        }

        OpenFolder(defaultPath);
    }

    private void OpenFolder(string path)
    {
        // Normalisation : sous Windows, les slashes '/' peuvent parfois poser problème avec l'explorateur.
        path = path.Replace("/", "\\");

        // Lancement du processus "explorer.exe" pour afficher le dossier
        System.Diagnostics.Process.Start("explorer.exe", "\"" + path.Replace("\"", "") + "\"");
    }
}

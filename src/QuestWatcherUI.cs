using System.IO;
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Liste des captures reçues du casque (SplataraScanModules/capture/*) et barre de chargement
/// partagée avec le ColmapLoader.
/// </summary>
public class QuestWatcherUI : MonoBehaviour
{
    public ProgressBar loadingBar;
    public GameObject capturePrefab;
    public Transform content;

    void Start()
    {
        ListQuestFolders();
    }

    public void ListQuestFolders()
    {
        // Même principe que ProjectManager : la liste est reconstruite depuis les dossiers du disque.
        for (int i = content.childCount - 1; i >= 0; i--) Destroy(content.GetChild(i).gameObject);

        string captureDir = Path.Combine(PlayerPrefs.GetString("InstallLocation"), "SplataraScanModules/capture");
        if (!Directory.Exists(captureDir)) return;

        foreach (string dir in Directory.GetDirectories(captureDir))
        {
            GameObject row = Instantiate(capturePrefab);
            row.transform.SetParent(content, false);
            row.transform.Find("ScanName").GetComponent<TMP_Text>().text = Path.GetFileName(dir);
            // Un clic sur la capture l'ajoute au projet de travail.
            Button button = row.GetComponent<Button>();
            if (button != null) button.onClick.AddListener(() => GameObject.Find("Project").GetComponent<ProjectManager>().AddScan(dir));
        }
    }

    // Appelée par le loader (Invoke) une seconde après la fin du chargement.
    public void HideLoadingBar()
    {
        loadingBar.gameObject.SetActive(false);
    }
}

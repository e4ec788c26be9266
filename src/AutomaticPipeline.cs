using Obnelin;
using UnityEngine;

/// <summary>
/// Traitement automatique : masquage de tout le projet, densification (DA3) si demandée, puis
/// export SOG et conversion RAD.
/// </summary>
public class AutomaticPipeline : MonoBehaviour
{
    [Header("Automatic mode")]
    public bool IsAutomaticProcessing = false;
    [Tooltip("Densifie chaque scan avec le module DA3 avant l'export.")]
    public bool useDA3 = false;

    // Dernière étape : l'exporteur SOG passe le .sog au RuntimeRadConverter tant que le mode
    // automatique est actif, puis le traitement se termine.
    public void LaunchEndStep()
    {
        Debug.Log("[Auto] Export final...");
        FindObjectOfType<SogMultiLodExporter>().ExportLodsRuntime();
        IsAutomaticProcessing = false;
        Debug.Log("[Auto] Traitement automatique terminé.");
    }
}

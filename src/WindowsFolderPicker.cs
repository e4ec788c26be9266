using UnityEngine;

/// <summary>
/// Porte la référence vers le pipeline automatique, lue par le masqueur, le refiner et l'export SOG.
/// </summary>
public class WindowsFolderPicker : MonoBehaviour
{
    public AutomaticPipeline automatic;
}

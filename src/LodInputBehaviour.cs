/*
 * Holds one LOD entry's file path and asks the LODList object to remove this entry.
 */
using UnityEngine;

public class LodInputBehaviour : MonoBehaviour
{
    public string lodPath;


    public void RemoveLOD()
    {
        GameObject.Find("LODList").GetComponent<LodListBehaviour>().RemoveLOD(this.gameObject);
    }
}

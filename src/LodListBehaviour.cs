/*
 * Manages a UI list of LOD entries under content. Entries are added blank, or from a .sog file
 * picked in the Windows open-file dialog, and removed on request. Each add or remove starts
 * RefreshList, which waits until the end of the frame so that destroyed children are gone before
 * the labels are renumbered.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using System.IO;


public class LodListBehaviour : MonoBehaviour
{
    public GameObject LODPrefab;
    public Transform content;

    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    static extern bool GetOpenFileName([In, Out] ref OpenFileName ofn);

    public void RemoveLOD(GameObject lod)
    {
        Destroy(lod);
        StartCoroutine(RefreshList());
    }

    IEnumerator RefreshList()
    {
        yield return new WaitForEndOfFrame();


        int count = 0;
        // Entries are renumbered "LOD 0", "LOD 1" and so on in sibling order; children without a
        // TMP_Text on the object itself are neither labelled nor counted.
        foreach (Transform lod in content)
        {
            if (lod == content || !lod.GetComponent<TMP_Text>())
            {
                continue;
            }
            lod.GetComponent<TMP_Text>().text = "LOD " + count;
            count += 1;
        }
    }

    public void AddLOD()
    {
        GameObject lod = Instantiate(LODPrefab);
        lod.transform.SetParent(content);
        StartCoroutine(RefreshList());
    }

    public void AddLodExplorer()
    {
        {
            OpenFileName ofn = new OpenFileName();
            ofn.structSize = Marshal.SizeOf(ofn);
            ofn.filter = "SOG files\0*.sog\0";
            // The 256-character buffer caps the returned path length, and maxFile tells the dialog
            // that size.
            ofn.file = new string(new char[256]);
            ofn.maxFile = ofn.file.Length;
            ofn.fileTitle = new string(new char[64]);
            ofn.maxFileTitle = ofn.fileTitle.Length;
            ofn.initialDir = @"C:\";
            ofn.title = "Select scan LOD";
            // The flags keep the working directory unchanged and require an existing path and
            // file.
            int OFN_NOCHANGEDIR = 0x00000008;
            int OFN_PATHMUSTEXIST = 0x00001000;
            int OFN_FILEMUSTEXIST = 0x00000800;
            ofn.flags = OFN_NOCHANGEDIR | OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST;

            // Returns false on cancel, in which case nothing is added.
            if (GetOpenFileName(ref ofn))
            {
                // The extension is checked again, case-insensitively, before an entry is created.
                if (ofn.file.ToLower().EndsWith(".sog"))
                {
                    GameObject lod = Instantiate(LODPrefab);
                    lod.transform.SetParent(content);
                    StartCoroutine(RefreshList());
                    lod.GetComponent<LodInputBehaviour>().lodPath = ofn.file;
                    lod.transform.Find("LodName").GetComponent<TMP_Text>().text = Path.GetFileName(ofn.file);
                }
                else
                {

                    Debug.LogError("This file is not a sog");
                }
            }
        }
    }
}

/*
 * Merges two point list text files from the Assets folder into one. It keeps the first file's
 * lines as they are and renumbers the second file's points so IDs don't collide. Comment lines and
 * blank lines from both inputs are dropped, a fresh three-line header with the total count is
 * written before the points, and the output file is overwritten.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class Point3DMerger : MonoBehaviour
{
    [Header("Configuration des fichiers")]
    public string fileName1 = "points3D_1.txt";
    public string fileName2 = "points3D_2.txt";
    public string outputFileName = "points3D_merged.txt";

    [ContextMenu("Fusionner les fichiers")]
    public void MergeFiles()
    {
        string path1 = Path.Combine(Application.dataPath, fileName1);
        string path2 = Path.Combine(Application.dataPath, fileName2);
        string outputPath = Path.Combine(Application.dataPath, outputFileName);

        if (!File.Exists(path1) || !File.Exists(path2))
        {
            Debug.LogError("L'un des fichiers sources est introuvable dans le dossier Assets.");
            return;
        }

        List<string> allPoints = new List<string>();
        // Highest point ID seen in the first file; the second file's points are numbered from one
        // above it, so a maximum of 120 makes them 121, 122 and so on.
        int lastId = 0;

        // Lecture du premier fichier
        string[] lines1 = File.ReadAllLines(path1);
        foreach (string line in lines1)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            allPoints.Add(line);
            string[] parts = line.Split(' ');
            // Lines whose first field isn't an integer are still kept, but they don't count toward
            // the maximum.
            if (int.TryParse(parts[0], out int id) && id > lastId) lastId = id;
        }

        // Lecture du second fichier et ajustement
        string[] lines2 = File.ReadAllLines(path2);
        foreach (string line in lines2)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            
            // Because empty entries are removed, the rewritten line has its fields joined by
            // single spaces, whatever spacing the input had.
            string[] parts = line.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;

            // On calcule le nouvel ID unique
            lastId++;
            // Only the point ID changes; the track's image IDs and 2D indices are written back
            // unchanged.
            parts[0] = lastId.ToString();

            string modifiedLine = string.Join(" ", parts);
            allPoints.Add(modifiedLine);
        }

        // Écriture du résultat
        using (StreamWriter writer = new StreamWriter(outputPath))
        {
            writer.WriteLine("# 3D point list with one line of data per point:");
            writer.WriteLine("#   POINT3D_ID, X, Y, Z, R, G, B, ERROR, TRACK[] as (IMAGE_ID, POINT2D_IDX)");
            writer.WriteLine("# Number of points: " + allPoints.Count);
            
            foreach (string fusedLine in allPoints)
            {
                writer.WriteLine(fusedLine);
            }
        }

        Debug.Log("Fusion terminée ! Fichier créé : " + outputPath);
        Debug.Log($"Total de points : {allPoints.Count}");
    }
}

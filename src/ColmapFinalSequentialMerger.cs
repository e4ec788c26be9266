/*
 * Merges two COLMAP-style image lists from the Assets folder into one file. The raw file sets
 * which images appear and in what order. An image's pose and points lines come from the refined
 * file when its name is found there, and from the raw file otherwise. The refined file is read
 * first into a map keyed by file name. Each emitted pose line gets its first token replaced with a
 * counter starting at 1, and an image-count line is placed after the three fixed header lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ColmapFinalSequentialMerger : MonoBehaviour
{
    public string rawFile = "images_raw.txt";
    public string refineFile = "images_refine.txt";
    public string outputFile = "images_merged.txt";

    [ContextMenu("Fusionner avec IDs Séquentiels")]
    public void Merge()
    {
        string rawPath = Path.Combine(Application.dataPath, rawFile);
        string refinePath = Path.Combine(Application.dataPath, refineFile);
        string outputPath = Path.Combine(Application.dataPath, outputFile);

        // Both inputs must exist; the output file may be absent and is overwritten when written.
        if (!File.Exists(rawPath) || !File.Exists(refinePath))
        {
            Debug.LogError("Fichiers introuvables. Vérifie les noms dans Assets/");
            return;
        }

        // 1. Lire les données validées depuis images_refine.txt
        Dictionary<string, string[]> refinedData = new Dictionary<string, string[]>();
        string[] refineLines = File.ReadAllLines(refinePath);
        for (int i = 0; i < refineLines.Length; i++)
        {
            string line = refineLines[i].Trim();
            // A pose line is recognised only by a case-insensitive .png or .jpg ending; the line
            // after it is taken as its points line and skipped by the i++ below, even if blank.
            if (line.ToLower().EndsWith(".png") || line.ToLower().EndsWith(".jpg"))
            {
                string fileName = ExtractFileName(line);
                // A pose line on the last line gets an empty points line.
                string pointsLine = (i + 1 < refineLines.Length) ? refineLines[i + 1] : "";
                // If a name appears twice, the first entry wins.
                if (!refinedData.ContainsKey(fileName))
                {
                    refinedData.Add(fileName, new string[] { line, pointsLine });
                }
                i++;
            }
        }

        // 2. Parcourir images_raw.txt et réécrire avec des IDs séquentiels stricts
        string[] rawLines = File.ReadAllLines(rawPath);
        List<string> mergedLines = new List<string>();
        // Incremented before use, so IDs start at 1: the third image in the raw file gets ID 3
        // whatever its original ID was.
        int sequentialCounter = 0;

        mergedLines.Add("# Image list with two lines per image:");
        mergedLines.Add($"#   IMAGE_ID, QW, QX, QY, QZ, TX, TY, TZ, CAMERA_ID, NAME");
        mergedLines.Add($"#   POINTS2D[] as (X, Y, POINT3D_ID)");

        for (int i = 0; i < rawLines.Length; i++)
        {
            string line = rawLines[i].Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                continue;

            if (line.ToLower().EndsWith(".png") || line.ToLower().EndsWith(".jpg"))
            {
                sequentialCounter++;
                string fileName = ExtractFileName(line);

                string posLine = "";
                string pointsLine = "";

                // For a refined image, the raw points line is not skipped here; the next iteration
                // passes over it unless it ends in .png or .jpg.
                if (refinedData.ContainsKey(fileName))
                {
                    posLine = refinedData[fileName][0];
                    pointsLine = refinedData[fileName][1];
                }
                else
                {
                    // Si l'image n'a pas été revalidée, on garde ses infos brutes telles quelles
                    posLine = line;
                    // A following pose line (.png or .jpg) means this image has no points line.
                    bool hasPointsLine = i + 1 < rawLines.Length && !rawLines[i + 1].Contains(".png") && !rawLines[i + 1].Contains(".jpg");
                    // This look-ahead uses a case-sensitive Contains, so a next line containing
                    // .png or .jpg anywhere is treated as the next pose line, and this image gets
                    // an empty points line.
                    pointsLine = hasPointsLine ? rawLines[i + 1] : "";
                    if (hasPointsLine) i++;
                }

                // Remplacement propre de l'ID en début de ligne par le compteur séquentiel
                string[] tokens = posLine.Split(' ');
                // Tokens are split on single spaces, so only the first token changes and the rest
                // of the line keeps its original spacing.
                tokens[0] = sequentialCounter.ToString();
                posLine = string.Join(" ", tokens);

                mergedLines.Add(posLine);
                mergedLines.Add(pointsLine);
            }
        }

        // Injection du comptage correct
        mergedLines.Insert(3, "# Number of images: " + sequentialCounter);
        
        // The count line has already been inserted at index 3, right after the three header lines,
        // once the final total was known.
        File.WriteAllLines(outputPath, mergedLines);

        Debug.Log($"Fusion réussie ! {sequentialCounter} images traitées.");
        Debug.Log($"Fichier généré : {outputFile}");

        long fileSize = new FileInfo(outputPath).Length;
        // Integer division truncates, so a 1500-byte file reports 1 KB.
        Debug.Log($"Taille du fichier final : {fileSize / 1024} KB");
    }

    /// <summary>
    /// Returns the last space-separated token: for "3 0.1 0 0 0 1 2 3 1 img_003.png" it gives
    /// "img_003.png".
    /// </summary>
    private string ExtractFileName(string line)
    {
        string[] tokens = line.Trim().Split(' ');
        return tokens[tokens.Length - 1].Trim();
    }
}

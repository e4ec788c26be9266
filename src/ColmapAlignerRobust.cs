using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using UnityEngine;


public class ColmapAlignerRobust : MonoBehaviour
{
    
    [Header("Dossier de RÉFÉRENCE (Le bon scan, ex: Refining)")]
    public string refColmapFolder = @"C:\Projet\Ref";
    
    [Header("Dossier SOURCE (Le mauvais scan, ex: Raw)")]
    public string srcColmapFolder = @"C:\Projet\Src";
    
    [Header("Sortie")]
    public string outputFolder = @"C:\Projet\Aligned";

    /// <summary>
    /// Runs from the inspector context menu; the default paths are placeholders meant to be set per
    /// project.
    /// </summary>
    [ContextMenu("Aligner Robuste et Exporter")]
    public void AlignAndExport()
    {
        // 1. Chargement des poses (Images) pour trouver les points communs
        Debug.Log("Chargement des poses Référence...");
        var refPoses = LoadCameraPoses(Path.Combine(refColmapFolder, "images.txt"));
        
        Debug.Log("Chargement des poses Source...");
        var srcPoses = LoadCameraPoses(Path.Combine(srcColmapFolder, "images.txt"));

        // 2. Trouver les images communes (Intersection)
        var commonImages = refPoses.Keys.Intersect(srcPoses.Keys).ToList();

        // Three shared camera centres is the minimum here for two non-collinear direction vectors.
        if (commonImages.Count < 3)
        {
            Debug.LogError($"ERREUR CRITIQUE : Pas assez d'images communes pour l'alignement. Ref: {refPoses.Count}, Src: {srcPoses.Count}, Commun: {commonImages.Count}");
            return;
        }

        Debug.Log($"<color=green>Alignement basé sur {commonImages.Count} images communes</color> (ignorés : {refPoses.Count + srcPoses.Count - 2 * commonImages.Count} images non partagées).");

        // 3. Calcul de la Transformation (Procrustes / Umeyama)
        Matrix4x4 transform = CalculateRobustTransform(commonImages, srcPoses, refPoses);
        
        Debug.Log($"Matrice calculée :\nScale: {transform.lossyScale.x}\nPos: {transform.GetColumn(3)}\nRot: {transform.rotation.eulerAngles}");

        // 4. Création du dossier de sortie
        Directory.CreateDirectory(outputFolder);

        // 5. Copier Cameras.txt (INCHANGÉ, ON N'A PAS TOUCHÉ AUX FOCALES !)
        File.Copy(
            Path.Combine(srcColmapFolder, "cameras.txt"), 
            Path.Combine(outputFolder, "cameras.txt"), 
            true
        );

        // 6. Transformer Points3D
        Debug.Log("Transformation des points 3D...");
        TransformPoints3D(
            Path.Combine(srcColmapFolder, "points3D.txt"), 
            Path.Combine(outputFolder, "points3D.txt"), 
            transform
        );

        // 7. Transformer Images.txt
        Debug.Log("Transformation des images (poses)...");
        TransformImages(
            Path.Combine(srcColmapFolder, "images.txt"), 
            Path.Combine(outputFolder, "images.txt"), 
            transform
        );
        
        Debug.Log($"<color=cyan>SUCCÈS ! Export terminé dans : {outputFolder}</color>");
    }
    
    // --- LE CŒUR MATHÉMATIQUE ---
    Matrix4x4 CalculateRobustTransform(List<string> commonList, Dictionary<string, Vector3> src, Dictionary<string, Vector3> target)
    {
        // A. Calcul des Centroides
        Vector3 centroidSrc = Vector3.zero;
        Vector3 centroidTgt = Vector3.zero;
        
        foreach(var name in commonList)
        {
            centroidSrc += src[name];
            centroidTgt += target[name];
        }
        centroidSrc /= commonList.Count;
        centroidTgt /= commonList.Count;

        // B. Calcul du Scale
        // NOTE : Pour les caméras, la moyenne de la distance au centre est fragile, 
        // mais suffisant pour une petite correction automatique.
        // S'il manque certaines images sur le drone, cela peut déformer l'échelle.
        double sumSrc = 0;
        double sumTgt = 0;
        foreach(var name in commonList)
        {
             sumSrc += Vector3.Distance(src[name], centroidSrc);
             sumTgt += Vector3.Distance(target[name], centroidTgt);
        }
        
        // Eviter la division par zéro
        if(sumSrc < 0.00001f) sumSrc = 1; 
        // Scale is the ratio of mean spread around the centroids; e.g. source mean distance 2 and
        // target 6 give scale 3.
        float scale = (float)(sumTgt / sumSrc);

        // C. Calcul de la Rotation
        // PROTECTION : Choix des vecteurs de base pour éviter les erreurs de LookRotation
        
        // 1er vecteur : Le point le plus éloigné (plus stable qu'un random)
        string anchorName = "";
        float maxDist = -1f;
        foreach(var name in commonList) {
            float dist = Vector3.SqrMagnitude(src[name] - centroidSrc);
            if(dist > maxDist) {
                maxDist = dist;
                anchorName = name;
            }
        }

        Vector3 vecSrcA = (src[anchorName] - centroidSrc).normalized;
        Vector3 vecTgtA = (target[anchorName] - centroidTgt).normalized;

        // 2ème vecteur : Le point le plus éloigné de la droite formée par le 1er point (évite l'alignement parfait accidentel)
        string orthoName = "";
        float maxOrtho = -1f;
        foreach(var name in commonList) {
            // On cherche celui qui est le plus perpendiculaire
            Vector3 currentVec = (src[name] - centroidSrc).normalized;
            // Plus la norme du produit vectoriel est grande, plus c'est perpendiculaire
            float score = Vector3.Cross(currentVec, vecSrcA).sqrMagnitude;
            if(score > maxOrtho) {
                maxOrtho = score;
                orthoName = name;
            }
        }
        
        Vector3 vecSrcB = (src[orthoName] - centroidSrc).normalized;
        Vector3 vecTgtB = (target[orthoName] - centroidTgt).normalized;

        // Conversion coordonnées Main Droite (Colmap) -> Main Gauche (Unity)
        // Rappel : ColmapLoader inverse déjà l'axe Y. 
        // Nos points sont donc déjà en "Unity Space". Les rotations doivent se faire en Unity Space.

        // Calcul rotation Source -> Unity Space
        Quaternion rotSrc = Quaternion.LookRotation(vecSrcA, Vector3.Cross(vecSrcA, vecSrcB));
        // Calcul rotation Target -> Unity Space
        Quaternion rotTgt = Quaternion.LookRotation(vecTgtA, Vector3.Cross(vecTgtA, vecTgtB));

        // Matrice de correction : Target * Inverse(Source)
        Quaternion finalRot = rotTgt * Quaternion.Inverse(rotSrc);

        // D. Construction de la Matrice Finale (T * R * S)
        // On applique : Scale d'abord (sur les points bruts), puis Rotation, puis Translation
        return Matrix4x4.TRS(centroidTgt - (finalRot * (centroidSrc * scale)), finalRot, Vector3.one * scale);
    }

    // --- GESTION LECTURE COLMAP (TXT) ---
    
    Dictionary<string, Vector3> LoadCameraPoses(string path)
    {
        var poses = new Dictionary<string, Vector3>();
        if (!File.Exists(path)) return poses;
        
        using(StreamReader sr = new StreamReader(path)) {
            string line;
            while((line = sr.ReadLine()) != null)
            {
                // Comment and blank lines are skipped, and they do not consume the following line.
                if(line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) continue;
                
                var p = line.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                
                string imageName = ""; // Noms de Colmap
                // images.txt stores two lines per image; the header has at least ten fields, and
                // names with spaces are rejoined from field 9 on.
                if(p.Length > 9) {
                    imageName = string.Join(" ", p.Skip(9));
                    try
                    {
                        float qw = float.Parse(p[1], CultureInfo.InvariantCulture);
                        float qx = float.Parse(p[2], CultureInfo.InvariantCulture);
                        float qy = float.Parse(p[3], CultureInfo.InvariantCulture);
                        float qz = float.Parse(p[4], CultureInfo.InvariantCulture);
                        
                        float tx = float.Parse(p[5], CultureInfo.InvariantCulture);
                        float ty = float.Parse(p[6], CultureInfo.InvariantCulture);
                        float tz = float.Parse(p[7], CultureInfo.InvariantCulture);

                        // Structure Quaternion de Colmap : w,x,y,z. (On transforme en Unity)
                        Quaternion qCam = new Quaternion(qx, qy, qz, qw);
                        
                        // Structure Translation de Colmap : Tx, Ty, Tz.
                        Vector3 tCam = new Vector3(tx, ty, tz);

                        // Formule : Center = -(R^T * t)
                        // Unity a une inversion d'axe sur Y déjà gérée dans ColmapLoader, donc ici on reste simple
                        
                        Vector3 center = -(Quaternion.Inverse(qCam) * tCam);

                        // The first pose for a duplicate name wins.
                        if (!poses.ContainsKey(imageName))
                            poses.Add(imageName, center);
                        
                    }
                    catch
                    {
                        Debug.LogWarning($"Erreur de parsing sur la ligne : {line}");
                    }
                    
                    // Runs only after a valid header, consuming its 2D point line; a short header
                    // line leaves the next line to be parsed as a header.
                    sr.ReadLine(); // On saute la ligne pour la ligne de poses 2D
                }
            }
        }
        return poses;
    }

    // --- TRANSFORMATIONS TXT ---

    void TransformPoints3D(string inPath, string outPath, Matrix4x4 mat)
    {
        if (!File.Exists(inPath)) return;
        
        using(StreamReader sr = new StreamReader(inPath)) 
        using(StreamWriter sw = new StreamWriter(outPath)) 
        {
            string line;
            while((line = sr.ReadLine()) != null)
            {
                if(line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) {
                    sw.WriteLine(line); continue;
                }

                // Splitting without removing empty entries keeps the original spacing when fields
                // are rejoined.
                var p = line.Split(new[]{' '}, StringSplitOptions.None);
                if(p.Length < 3) { sw.WriteLine(line); continue; } // Sécurité

                // Colmap : id, x, y, z, r, g, b, ...
                // Unity est déjà inversé par le Loader, donc on lit directement les coordonnées

                Vector3 v = new Vector3(
                    float.Parse(p[1], CultureInfo.InvariantCulture), 
                    float.Parse(p[2], CultureInfo.InvariantCulture),
                    float.Parse(p[3], CultureInfo.InvariantCulture));

                // Only XYZ change; colours, error and the track are copied as they are.
                Vector3 vOut = mat.MultiplyPoint3x4(v);

                p[1] = vOut.x.ToString("F6", CultureInfo.InvariantCulture);
                p[2] = vOut.y.ToString("F6", CultureInfo.InvariantCulture);
                p[3] = vOut.z.ToString("F6", CultureInfo.InvariantCulture);

                sw.WriteLine(string.Join(" ", p));
            }
        }
    }

    void TransformImages(string inPath, string outPath, Matrix4x4 mat)
    {
        if (!File.Exists(inPath)) return;
        
        // The matrix is a TRS, so its rotation reads back without the uniform scale.
        Quaternion rot = mat.rotation;

        using(StreamReader sr = new StreamReader(inPath))
        using(StreamWriter sw = new StreamWriter(outPath))
        {
            string line;
            while((line = sr.ReadLine()) != null)
            {
                if(line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) {
                    sw.WriteLine(line);
                    continue;
                }

                var p = line.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);

                // p[0] = ID
                // p[1-4] = Quat Colmap (w,x,y,z)
                // p[5-7] = Pos Colmap (x,y,z)
                // p[8] = Camera ID
                // p[9...] = Image Name

                // Convertir entrée en format unity
                Quaternion qCam = new Quaternion(float.Parse(p[2], CultureInfo.InvariantCulture), 
                                                    float.Parse(p[3], CultureInfo.InvariantCulture), 
                                                    float.Parse(p[4], CultureInfo.InvariantCulture), 
                                                    float.Parse(p[1], CultureInfo.InvariantCulture));
                Vector3 tCam = new Vector3(float.Parse(p[5], CultureInfo.InvariantCulture), 
                                                    float.Parse(p[6], CultureInfo.InvariantCulture), 
                                                    float.Parse(p[7], CultureInfo.InvariantCulture));

                Quaternion qCamInv = Quaternion.Inverse(qCam);
                // Inverts world-to-camera to camera-to-world, giving the camera centre in world
                // space.
                Vector3 center = -(qCamInv * tCam);

                Vector3 alignedCenter = mat.MultiplyPoint3x4(center);
                // Rotation is composed without scale, so the output quaternion stays unit length;
                // scale is applied only through the centre.
                Quaternion alignedQCam = Quaternion.Inverse(rot * qCamInv);
                // Rebuilds world-to-camera translation from the moved centre, t' = -R' C'.
                Vector3 alignedTCam = - (alignedQCam * alignedCenter);

                p[1] = alignedQCam.w.ToString("F6", CultureInfo.InvariantCulture);
                p[2] = alignedQCam.x.ToString("F6", CultureInfo.InvariantCulture);
                p[3] = alignedQCam.y.ToString("F6", CultureInfo.InvariantCulture);
                p[4] = alignedQCam.z.ToString("F6", CultureInfo.InvariantCulture);
                p[5] = alignedTCam.x.ToString("F6", CultureInfo.InvariantCulture);
                p[6] = alignedTCam.y.ToString("F6", CultureInfo.InvariantCulture);
                p[7] = alignedTCam.z.ToString("F6", CultureInfo.InvariantCulture);

                sw.WriteLine(string.Join(" ", p));

                // On lit et écrit tel quel la deuxième ligne (qui contient les points2D detectés par la caméra et l'id du point3D associé)
                string nextLine = sr.ReadLine();
                if (nextLine != null) sw.WriteLine(nextLine);
            }
        }
    }
}

/*
 * Writes a renderer's current splats to a binary little-endian PLY file at a path chosen in a save
 * dialog. Colors come through GsplatEditor.UntintedColors, so the selection tint is not exported.
 * Positions, scales and rotations are read straight from the renderer. Each vertex is a fixed
 * record of 62 floats: position, zero normals, three color values, 45 zero f_rest values, opacity
 * as a logit, log scales and a normalized quaternion.
 */
using System;
using System.IO;
using UnityEngine;
using Gsplat;

public class GsplatExporter : MonoBehaviour
{
    public GsplatRenderer renderer;

    public void OnClickExport()
    {
        if (renderer == null || !renderer.Valid) return;

        // The default name carries a timestamp down to the minute, and the filter uses NUL
        // separators between description and pattern.
        string filePath = WindowsFileBrowser.SaveFile(
            "Exporter le Gaussian Splatting", 
            "Splat_Export_" + DateTime.Now.ToString("yyyyMMdd_HHmm"), 
            "ply", 
            "Point Cloud File (*.ply)\0*.ply\0"
        );

        // An empty or null path means the dialog was cancelled, so nothing is written.
        if (!string.IsNullOrEmpty(filePath))
        {
            ExportToPly(filePath);
        }
    }

    // Export binaire au format PLY
    private void ExportToPly(string path)
    {
        // On extrait la taille cible exacte stockée sur le Renderer
        uint exactCount = renderer.SplatCount;

        // Every array is indexed up to SplatCount, so each must hold at least that many entries; a
        // shorter one throws inside the try below.
        Vector3[] positions = renderer.GetPositions();
        Vector4[] colors = GsplatEditor.UntintedColors(renderer);
        Vector3[] scales = renderer.GetScales();
        Vector4[] rotations = renderer.GetRotations();

        try
        {
            // FileMode.Create truncates any existing file at the path.
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                // 1. ÉCRITURE DU HEADER
                string header = "ply\n" +
                                "format binary_little_endian 1.0\n" +
                                $"element vertex {exactCount}\n" +
                                "property float x\nproperty float y\nproperty float z\n" +
                                "property float nx\nproperty float ny\nproperty float nz\n" +
                                "property float f_dc_0\nproperty float f_dc_1\nproperty float f_dc_2\n";
                // The header must declare exactly the floats written per vertex, here 45 f_rest
                // entries matching the 45 zeros written below.
                for (int i = 0; i < 45; i++) header += $"property float f_rest_{i}\n";
                header += "property float opacity\n" +
                          "property float scale_0\nproperty float scale_1\nproperty float scale_2\n" +
                          "property float rot_0\nproperty float rot_1\nproperty float rot_2\nproperty float rot_3\nend_header\n";
                // The header is written as raw ASCII bytes, because BinaryWriter.Write(string)
                // would add a length prefix.
                writer.Write(System.Text.Encoding.ASCII.GetBytes(header));

                // 2. ÉCRITURE DES DONNÉES BINAIRES
                for (int i = 0; i < exactCount; i++)
                {
                    // Positions
                    writer.Write(positions[i].x);
                    writer.Write(positions[i].y);
                    writer.Write(positions[i].z);

                    // Normales (vides)
                    writer.Write(0.0f);
                    writer.Write(0.0f);
                    writer.Write(0.0f);

                    // RGB
                    writer.Write(colors[i].x);
                    writer.Write(colors[i].y);
                    writer.Write(colors[i].z);

                    // Spherical harmonics (vides)
                    for (int i_sh = 0; i_sh < 45; i_sh++)
                    {
                        writer.Write(0.0f);
                    }

                    // Opacité
                    float alpha = Mathf.Clamp(colors[i].w, 0.001f, 0.999f);
                    // Alpha is clamped to keep the logit finite: 0.5 gives log(1) = 0, and 0.999
                    // gives about 6.9.
                    writer.Write(Mathf.Log(alpha / (1.0f - alpha)));

                    // Échelles
                    writer.Write(Mathf.Log(Mathf.Max(scales[i].x, 1e-10f)));
                    // Scales are stored as natural logs, floored at 1e-10 so a zero scale gives
                    // about -23 instead of negative infinity.
                    writer.Write(Mathf.Log(Mathf.Max(scales[i].y, 1e-10f)));
                    writer.Write(Mathf.Log(Mathf.Max(scales[i].z, 1e-10f)));

                    // Rotation
                    float r0 = rotations[i].x;
                    float r1 = rotations[i].y;
                    float r2 = rotations[i].z;
                    float r3 = rotations[i].w;
                    // Quaternions are normalized before writing; a near-zero norm becomes the
                    // identity with w = 1.
                    float norm = Mathf.Sqrt(r0 * r0 + r1 * r1 + r2 * r2 + r3 * r3);

                    if (norm > 0.0001f)
                    {
                        r0 /= norm; r1 /= norm; r2 /= norm; r3 /= norm;
                    }
                    else
                    {
                        r0 = 0.0f; r1 = 0.0f; r2 = 0.0f; r3 = 1.0f;
                    }
                    
                    // rot_0 to rot_3 receive x, y, z, w in that order, so w is written last.
                    writer.Write(r0);
                    writer.Write(r1);
                    writer.Write(r2);
                    writer.Write(r3);
                }
            }

            Debug.Log("Exportation terminée !");
        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown, which can leave a partly written file on disk.
            Debug.LogError($"Export Error: {e.Message}");
        }
    }
}

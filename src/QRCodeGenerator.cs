/*
 * Builds a QR code PNG from qrText with ZXing, optionally stamps a logo in the centre, and writes
 * it into the Assets folder. GenerateQR encodes at the highest error correction level and copies
 * the bit matrix into a texture. It hands the texture to ApplyLogoWithSafeZone when a logo is set,
 * then uploads the pixels and saves the file, overwriting any earlier one of the same name.
 */
using System.IO;
using UnityEngine;
using ZXing;
using ZXing.Common;
using System.Collections.Generic;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

public class QRCodeGenerator : MonoBehaviour
{
    [Header("Contenu")]
    public string qrText = "https://votre-lien.com";
    public string fileName = "QRCode_Pro";
    
    [Header("Apparence")]
    public int size = 512;
    [Range(0.05f, 0.25f)]
    public float logoSizePercent = 0.18f;
    public bool addWhiteMarginToLogo = true;

    [Header("Logo")]
    public Texture2D logoTexture;

    [ContextMenu("Générer le QR Code")]
    public void GenerateQR()
    {
        if (string.IsNullOrEmpty(qrText)) return;

        var writer = new MultiFormatWriter();
        // The high correction level is what lets the centre logo cover modules while the code
        // still scans.
        var hints = new Dictionary<EncodeHintType, object>
        {
            { EncodeHintType.CHARACTER_SET, "UTF-8" },
            { EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.H }, // 30% de résilience
            { EncodeHintType.MARGIN, 1 }
        };

        BitMatrix bitMatrix = writer.encode(qrText, BarcodeFormat.QR_CODE, size, size, hints);
        Texture2D qrTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // Point filtering keeps module edges sharp when the texture is scaled.
        qrTex.filterMode = FilterMode.Point;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Texture rows count from the bottom while matrix rows count from the top, so y is
                // flipped to keep the code upright.
                bool val = bitMatrix[x, size - 1 - y]; 
                qrTex.SetPixel(x, y, val ? Color.black : Color.white);
            }
        }

        if (logoTexture != null)
        {
            ApplyLogoWithSafeZone(qrTex);
        }

        // Apply uploads every SetPixel change, including the logo's, before the PNG is encoded.
        qrTex.Apply();
        SaveTexture(qrTex);
    }

    private void ApplyLogoWithSafeZone(Texture2D qrTex)
    {
        // Example: size 512 at 0.18 gives a 92 pixel logo starting at 210 on both axes; with the 4
        // pixel margin, the white box spans 206 to 305.
        int logoPixelSize = Mathf.FloorToInt(size * logoSizePercent);
        int startX = (size - logoPixelSize) / 2;
        int startY = (size - logoPixelSize) / 2;

        int effectiveMargin = addWhiteMarginToLogo ? 4 : 0; 

        for (int y = -effectiveMargin; y < logoPixelSize + effectiveMargin; y++)
        {
            for (int x = -effectiveMargin; x < logoPixelSize + effectiveMargin; x++)
            {
                int currX = startX + x;
                int currY = startY + y;

                if (currX >= 0 && currX < size && currY >= 0 && currY < size)
                {
                    // Inside the logo square the logo is sampled and scaled to fit; in the margin
                    // ring only white is drawn, and only when the margin is on.
                    if (x >= 0 && x < logoPixelSize && y >= 0 && y < logoPixelSize)
                    {
                        Color logoPix = logoTexture.GetPixelBilinear((float)x / logoPixelSize, (float)y / logoPixelSize);
                        // Nearly transparent logo pixels become white when the margin is on;
                        // otherwise the QR modules underneath stay visible.
                        if (logoPix.a > 0.1f) 
                            qrTex.SetPixel(currX, currY, logoPix);
                        else if (addWhiteMarginToLogo)
                            qrTex.SetPixel(currX, currY, Color.white);
                    }
                    else if (addWhiteMarginToLogo)
                    {
                        qrTex.SetPixel(currX, currY, Color.white);
                    }
                }
            }
        }
    }

    private void SaveTexture(Texture2D tex)
    {
        byte[] bytes = tex.EncodeToPNG();
        string path = Application.dataPath + "/" + fileName + ".png";
        File.WriteAllBytes(path, bytes);
        Debug.Log($"<color=cyan><b>QR Code généré : </b></color>{path}");
    }
}

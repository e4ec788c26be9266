/*
 * Exercises the tool commands end to end, each test on a fresh TestHost. Every test writes input
 * files under the host's temporary root, sets tool fields and calls tool methods through Run, then
 * checks the files written and the lines logged. Scan builds COLMAP text folders moved by a known
 * similarity, so the aligner's output can be compared with a reference using Nums and the Near
 * tolerance. Decode reads generated QR images back with ZXing. Values given with set stay on the
 * host, so later calls in a test reuse them unless they are set again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

public class ToolsTests
{
    /// <summary>
    /// Writes each value with six decimals in the invariant culture, so pose lines read back the
    /// same under any locale.
    /// </summary>
    static string F(params float[] v) => string.Join(" ", v.Select(x => x.ToString("F6", CultureInfo.InvariantCulture)));
    /// <summary>
    /// Skips the leading image id and returns the seven pose numbers qw qx qy qz tx ty tz, so two
    /// pose lines compare without their ids or names.
    /// </summary>
    static float[] Nums(string line) => line.Split(' ').Skip(1).Take(7).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>A scan whose cameras (named a, b, c…) and two points are moved by p → s·r·p + t.</summary>
    static string Scan(string dir, string names, float s, Quaternion r, Vector3 t)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "cameras.txt"), "1 PINHOLE 64 48 50 50 32 24\n");
        string images = "";
        foreach (char n in names)
        {
            // The letter gives the camera's index and image id: a is 0 with id 1 and f is 5 with
            // id 6, so scans that share a letter share that camera.
            int k = n - 'a';
            // The world-to-camera rotation is a fixed per-letter turn followed by the inverse of
            // r, which cancels the scan's rotation once the aligner undoes it.
            Quaternion q = Quaternion.Euler(10 * k, 25 * k, 5 * k) * Quaternion.Inverse(r);
            // The camera centre is the per-letter base point moved by s, r and t, and COLMAP
            // stores minus the rotated centre as the translation; for b the base (1, 0.5, 0.3) is
            // rotated by r, scaled by s and shifted by t.
            Vector3 c = s * (r * new Vector3(k % 2, k / 2f, k * k * 0.3f)) + t, tc = -(q * c);
            images += $"{k + 1} {F(q.w, q.x, q.y, q.z, tc.x, tc.y, tc.z)} 1 {n}.jpg\n5 5 1\n";
        }
        File.WriteAllText(Path.Combine(dir, "images.txt"), images);
        // Point 1 is the moved origin, which is t itself, and point 2 is the moved (1, 2, 3), so a
        // correct alignment returns them to those coordinates.
        Vector3 p1 = s * (r * new Vector3(1, 2, 3)) + t;
        File.WriteAllText(Path.Combine(dir, "points3D.txt"), $"# pts\n1 {F(t.x, t.y, t.z)} 255 0 0 0.1 1 0\n2 {F(p1.x, p1.y, p1.z)} 0 255 0 0.1 2 0\n");
        return dir;
    }

    [Fact]
    public void AlignerBringsAMovedScaledRotatedCopyOntoTheReference()
    {
        var host = new TestHost();
        string reference = Scan(host.Dir("ref"), "abcde", 1, Quaternion.identity, Vector3.zero);
        string src = Scan(host.Dir("src"), "abcdf", 2.5f, Quaternion.Euler(20, 40, -15), new Vector3(4, -2, 1));
        string output = Path.Combine(host.Root, "aligned");
        host.Run($"set Tools.refColmapFolder {reference}", $"set Tools.srcColmapFolder {src}", $"set Tools.outputFolder {output}", "call Tools.AlignAndExport");

        // e and f are each on one side only.
        Assert.True(TestHost.Logged("4 images communes</color> (ignorés : 2 images non partagées)"));
        string[] want = File.ReadAllLines(Path.Combine(reference, "images.txt")), got = File.ReadAllLines(Path.Combine(output, "images.txt"));
        for (int i = 0; i < 8; i += 2)
            Assert.Equal(Nums(want[i]), Nums(got[i]), new Near());
        Assert.Equal("5 5 1", got[1]);
        string[] pts = File.ReadAllLines(Path.Combine(output, "points3D.txt"));
        Assert.Equal(new float[] { 0, 0, 0, 1, 2, 3 }, Nums(pts[1]).Take(3).Concat(Nums(pts[2]).Take(3)), new Near());
        Assert.EndsWith("0 255 0 0.1 2 0", pts[2]);
        Assert.True(File.Exists(Path.Combine(output, "cameras.txt")));

        // Only a and b in common: refused, nothing written.
        string few = Scan(host.Dir("few"), "abf", 2, Quaternion.identity, Vector3.one);
        host.Run($"set Tools.srcColmapFolder {few}", $"set Tools.outputFolder {output}2", "call Tools.AlignAndExport");
        Assert.True(TestHost.Logged("Pas assez d'images communes pour l'alignement. Ref: 5, Src: 3, Commun: 2"));
        Assert.False(Directory.Exists(output + "2"));
    }

    /// <summary>
    /// GetHashCode returns one constant so close values never differ by hash and Equals, with its
    /// 1e-3 tolerance, decides.
    /// </summary>
    class Near : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-3f;
        public int GetHashCode(float a) => 0;
    }

    [Fact]
    public void SequentialMergerTakesRefinedLinesAndRenumbersJpgImages()
    {
        var host = new TestHost();
        string assets = host.Dir("Assets");
        // b.jpg has no points line: the next pose line is not its points.
        File.WriteAllText(Path.Combine(assets, "images_raw.txt"),
            "# raw\n7 1 0 0 0 0 0 0 1 a.jpg\n1 1 10\n9 1 0 0 0 1 0 0 1 b.jpg\n3 1 0 0 0 2 0 0 1 c.jpg\n3 3 30\n4 1 0 0 0 3 0 0 1 d.png\n4 4 40\n");
        File.WriteAllText(Path.Combine(assets, "images_refine.txt"), "12 0.9 0.1 0 0 5 5 5 1 c.jpg\n3 3 99\n");
        // Expected: ids renumbered by position, so a goes from 7 to 1 and b from 9 to 2, and b
        // gets an empty points line. C's pose and points lines come from the refined file, with
        // its id 12 replaced by 3, and d.png stays as it was. The first three output lines are not
        // checked.
        host.Run("call Tools.Merge");
        Assert.Equal(new[] { "# Number of images: 4",
            "1 1 0 0 0 0 0 0 1 a.jpg", "1 1 10", "2 1 0 0 0 1 0 0 1 b.jpg", "",
            "3 0.9 0.1 0 0 5 5 5 1 c.jpg", "3 3 99", "4 1 0 0 0 3 0 0 1 d.png", "4 4 40" },
            File.ReadAllLines(Path.Combine(assets, "images_merged.txt")).Skip(3));
    }

    [Fact]
    public void PointMergerNumbersTheSecondFileAfterTheFirst()
    {
        var host = new TestHost();
        string assets = host.Dir("Assets");
        File.WriteAllText(Path.Combine(assets, "points3D_1.txt"), "# pts\n5 0 0 0 1 2 3 0.1 1 0\n120 1 1 1 1 2 3 0.1 1 1\n");
        File.WriteAllText(Path.Combine(assets, "points3D_2.txt"), "1  2 2 2 1 2 3 0.1 2 0\n\n# c\n7 3 3 3 1 2 3 0.1 2 1\n");
        // The second file's ids continue after 120, the first file's last and highest id, so 1 and
        // 7 become 121 and 122. Its blank and comment lines are dropped and the doubled space
        // collapses.
        host.Run("call Tools.MergeFiles");
        Assert.Equal(new[] { "# Number of points: 4", "5 0 0 0 1 2 3 0.1 1 0", "120 1 1 1 1 2 3 0.1 1 1", "121 2 2 2 1 2 3 0.1 2 0", "122 3 3 3 1 2 3 0.1 2 1" },
            File.ReadAllLines(Path.Combine(assets, "points3D_merged.txt")).Skip(2));
    }

    static Texture2D Load(string path) { var t = new Texture2D(2, 2); t.LoadImage(File.ReadAllBytes(path)); return t; }

    static string Decode(Texture2D tex)
    {
        Color32[] px = tex.GetPixels32();
        var rgba = new byte[px.Length * 4];
        for (int y = 0; y < tex.height; y++) // rangées de haut en bas
            for (int x = 0; x < tex.width; x++)
            {
                // Unity's pixel rows start at the bottom, so row y from the top is read from row
                // height - 1 - y; without the flip the reader would get a mirrored code.
                Color32 c = px[(tex.height - 1 - y) * tex.width + x];
                int o = (y * tex.width + x) * 4;
                rgba[o] = c.r; rgba[o + 1] = c.g; rgba[o + 2] = c.b; rgba[o + 3] = c.a;
            }
        var source = new RGBLuminanceSource(rgba, tex.width, tex.height, RGBLuminanceSource.BitmapFormat.RGBA32);
        return new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source)))?.Text;
    }

    [Fact]
    public void QrCodeDecodesToTheTextWithAndWithoutLogo()
    {
        var host = new TestHost();
        string assets = host.Dir("Assets"), logo = Path.Combine(host.Root, "logo.png");
        var red = new Texture2D(16, 16);
        red.SetPixels(Enumerable.Repeat(Color.red, 256).ToArray());
        File.WriteAllBytes(logo, red.EncodeToPNG());

        // The accented letter checks non-ASCII text. The second generation differs from the first
        // only by the logo and the file name.
        host.Run("set Tools.qrText https://example.org/scan?id=42 é", "set Tools.fileName plain", "call Tools.GenerateQR",
            $"set Tools.logoTexture {logo}", "set Tools.fileName logo", "call Tools.GenerateQR");
        Texture2D plain = Load(Path.Combine(assets, "plain.png")), withLogo = Load(Path.Combine(assets, "logo.png"));
        Assert.Equal(512, plain.width);
        Assert.Equal("https://example.org/scan?id=42 é", Decode(plain));
        Assert.Equal("https://example.org/scan?id=42 é", Decode(withLogo));
        // Index 256 * 512 + 256 is the centre pixel of the 512 by 512 image, which the red logo
        // must cover.
        Assert.Equal((Color32)Color.red, withLogo.GetPixels32()[256 * 512 + 256]);
        Assert.Equal((Color32)Color.white, withLogo.GetPixels32()[(210 - 2) * 512 + 256]); // marge blanche
    }

    [Fact]
    public void UpscalerChecksItsFolders()
    {
        var host = new TestHost();
        string output = Path.Combine(host.Root, "up");
        host.Run($"set Tools.inputFolderPath {host.Root}/missing", $"set Tools.outputFolderPath {output}", "call Tools.StartUpscaling");
        Assert.True(TestHost.Logged($"Le dossier d'entrée n'existe pas : {host.Root}/missing"));
        Assert.False(Directory.Exists(output));

        // With an existing input folder, the output folder is created before the upscaling
        // executable is looked for and reported missing.
        host.Run($"set Tools.inputFolderPath {host.Dir("in")}", "call Tools.StartUpscaling");
        Assert.True(Directory.Exists(output));
        Assert.True(TestHost.Logged("Impossible de trouver l'exécutable ici"));
    }

    [Fact]
    public void RulerTogglesAndClearsAndTheSceneShadersExist()
    {
        var host = new TestHost();
        Transform ruler = Host.Find("Regle").transform;
        var text = TestHost.Get<TMP_Text>("MeasureText");
        Assert.Equal(Vector3.zero, ruler.localScale);
        host.Run("call Measure.OnClick");
        Assert.Equal(Vector3.one, ruler.localScale);
        Assert.Equal("0.00 m", text.text);
        host.Run("call Measure.ClearMeasurement");
        Assert.Equal("", text.text);
        host.Run("call Measure.OnClick");
        Assert.Equal(Vector3.zero, ruler.localScale);

        // The shader and kernel that the scene names are in the build's Shaders folder.
        string shaders = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shaders");
        string material = TestHost.Get<ColmapLoader>("Loader").pointCloudMaterial.shader.name;
        Assert.Contains(Directory.GetFiles(shaders, "*.shader"), f => File.ReadAllText(f).Contains($"Shader \"{material}\""));
        var picker = TestHost.Get<GPUPicker>("Measure");
        // The compute file is named after the picker's shader and must declare the CSMain kernel
        // with 64 threads per group.
        string kernel = File.ReadAllText(Path.Combine(shaders, picker.shader.name + ".compute"));
        Assert.Contains("#pragma kernel CSMain", kernel);
        Assert.Contains("[numthreads(64, 1, 1)]", kernel);
    }
}

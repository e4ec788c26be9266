using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>AI masking and the automatic pipeline after it, with the tiny
/// stand-in models of tests/models: prompt "red" masks the red square at the top left of
/// MakeScan's images; instance 1 is the green stripes (x % 8 == 7).</summary>
public class MaskingTests
{
    static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>What the module download puts under the install location (SAM 3 models; DA3 and
    /// RAD modules) and what the build puts in StreamingAssets (the tokenizer's files).</summary>
    static void Install(bool models, bool modules)
    {
        string root = Path.Combine(PlayerPrefs.GetString("InstallLocation"), "SplataraScanModules");
        void Put(string file, string dir) { Directory.CreateDirectory(dir); File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true); }
        if (models)
        {
            foreach (var f in Directory.GetFiles(Path.Combine(Out, "models"), "*.onnx")) Put(f, Path.Combine(root, "SAM3"));
            foreach (var f in new[] { "vocab.json", "merges.txt" }) Put(Path.Combine(Out, "models", f), Application.streamingAssetsPath);
        }
        if (modules)
        {
            Put(Path.Combine(Out, "programs", "DA3Densify.exe"), Path.Combine(root, "DA3"));
            Put(Path.Combine(Out, "programs", "RadConverter.exe"), Path.Combine(root, "RAD"));
        }
    }

    static string AddScan(TestHost host, string name, int n)
    {
        string src = TestHost.MakeScan(host.Dir("src/" + name), n);
        host.Run($"call Project.AddScan {src}", "wait 1.5");
        return Path.Combine(TestHost.Get<ProjectManager>("Project").currentProjectPath, name);
    }

    static void Until(TestHost host, Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed.TotalSeconds < 60) host.Run("wait 0.1");
        Assert.True(done());
    }

    static string Text(string obj) => TestHost.Get<TMP_Text>(obj).text;

    // Texture rows count from the bottom: (5, 42) is in the red square, x 39 a green stripe.
    static Color Px(string file, int x, int y)
    {
        var t = new Texture2D(2, 2);
        t.LoadImage(File.ReadAllBytes(file));
        return t.GetPixel(x, y);
    }

    /// <summary>Turns a scan's PNG image into a JPG, in images.txt too.</summary>
    static string ToJpg(string png)
    {
        string jpg = Path.ChangeExtension(png, ".jpg"), images = Path.Combine(Path.GetDirectoryName(png), "images.txt");
        var tex = new Texture2D(2, 2); tex.LoadImage(File.ReadAllBytes(png));
        File.WriteAllBytes(jpg, tex.EncodeToJPG()); File.Delete(png);
        File.WriteAllText(images, File.ReadAllText(images).Replace(Path.GetFileName(png), Path.GetFileName(jpg)));
        return jpg;
    }

    static string[] Points(string scan) => File.ReadAllLines(Path.Combine(scan, "points3D.txt")).Where(l => !l.StartsWith("#")).ToArray();

    static void Mask(TestHost host, params string[] lines)
    {
        host.Run(lines.Concat(new[] { "call Masker.LaunchMaskage" }).ToArray());
        Until(host, () => Text("MaskProgress") == "ALL DONE");
    }

    [Fact]
    public void ManualMaskingOfTheSelectionThenInvertedFromTheMasterBackup()
    {
        var host = new TestHost();
        Install(true, false);
        string scan = AddScan(host, "scanA", 2), img1 = Path.Combine(scan, "frame_00001.png");
        // Image 2, a JPG, stays out of the selection.
        string jpg2 = ToJpg(Path.Combine(scan, "frame_00002.png"));
        string original = File.ReadAllText(Path.Combine(scan, "images.txt"));
        byte[] img2 = File.ReadAllBytes(jpg2);
        Color pixel = Px(img1, 40, 7);

        Mask(host, "set Masker.processOnlySelected true", "click frame_00001.png", "text MaskPrompt red");
        Assert.Equal(new Color(1, 0, 0, 1), Px(img1, 5, 42));
        Assert.Equal(0f, Px(img1, 40, 7).a);
        Assert.Equal(img2, File.ReadAllBytes(jpg2));
        Assert.Contains("frame_00002.jpg", File.ReadAllText(Path.Combine(scan, "images.txt")));
        // Point 2 was seen by image 1 at (40, 40) only, outside the mask.
        Assert.Single(Points(scan), l => l.StartsWith("1 "));
        Assert.Equal("5 5 1 40 40 -1", File.ReadAllLines(Path.Combine(scan, "images.txt"))[2]);
        Assert.Equal("Complete", Text("MaskCurrentStatus"));
        Assert.Equal("1 points", Text("PointsCount"));

        // Image and geometry come back from the master backup, made once, before inverting.
        Mask(host, "click frame_00001.png", "call Masker.ChangeMaskMode false");
        Assert.Equal(0f, Px(img1, 5, 42).a);
        Assert.Equal(pixel, Px(img1, 40, 7));
        Assert.Single(Points(scan), l => l.StartsWith("2 "));
        Assert.Equal("5 5 -1 40 40 2", File.ReadAllLines(Path.Combine(scan, "images.txt"))[2]);
        Assert.Equal(original, File.ReadAllText(Path.Combine(scan, "_MASTER_ORIGINAL", "images.txt")));
    }

    [Fact]
    public void SingleInstanceOnCpuTakesTheBestInstanceWhateverTheThreshold()
    {
        var host = new TestHost();
        Install(true, false);
        string scan = AddScan(host, "scanA", 1), img = Path.Combine(scan, "frame_00001.png");
        // "green" has no red: instance 0 scores -4, instance 1 (green) -1, under a threshold of 3.
        Mask(host, "call Masker.ChangeSelectAll false", "call Masker.SetHBackTypeVE false", "slider MaskDetection 1",
            "text MaskPrompt green", "click frame_00001.png");
        Assert.Equal(1f, Px(img, 39, 24).a);
        Assert.Equal(0f, Px(img, 44, 24).a);
        // The red square, even in a stripe's column: rows are not flipped on the CPU path.
        Assert.Equal(0f, Px(img, 7, 42).a);
        Assert.Empty(Points(scan));
        Assert.Equal("5 5 -1 40 40 -1", File.ReadAllLines(Path.Combine(scan, "images.txt"))[2]);
    }

    [Fact]
    public void AutomaticRunMasksEveryScanDensifiesAndConvertsTheSogToRad()
    {
        var host = new TestHost();
        Install(true, true);
        string a = AddScan(host, "scanA", 1);
        // scanB's image is a JPG, with a stale binary model beside it.
        string b = AddScan(host, "scanB", 1), png = Path.Combine(b, "frame_00001.png"), jpg = ToJpg(png);
        File.WriteAllText(Path.Combine(b, "points3D.bin"), "");

        // Select-all with a threshold of -2.4 keeps instance 1 (green, logit -1) as well.
        host.Run("splats 200", "text MaskPrompt red", "slider MaskDetection 0.1",
            "set TabContent.IsAutomaticProcessing true", "set TabContent.useDA3 true", "call Masker.LaunchMaskage");
        Until(host, () => TestHost.Logged("[RAD] converted") && Text("PointsCount") == "4 points");

        string img = Path.Combine(a, "frame_00001.png");
        Assert.Equal(1f, Px(img, 5, 42).a);
        Assert.Equal(1f, Px(img, 39, 24).a);
        Assert.Equal(0f, Px(img, 44, 24).a);
        Assert.True(File.Exists(png) && !File.Exists(jpg) && !File.Exists(Path.Combine(b, "points3D.bin")));
        Assert.Contains("frame_00001.png", File.ReadAllText(Path.Combine(b, "images.txt")));
        foreach (var scan in new[] { a, b })
        {
            Assert.True(Directory.Exists(Path.Combine(scan, "_MASTER_ORIGINAL")));
            // Point 2 masked out, then one point added by the densifier.
            Assert.Equal(new[] { "1 0 0 0", "2 0.01 0 0" }, Points(scan).Select(l => string.Join(" ", l.Split(' ').Take(4))));
        }
        string export = Path.Combine(host.Root, "export");
        Assert.True(File.Exists(Path.Combine(export, "scan.sog")));
        Assert.StartsWith("RAD stand-in from scan.sog", File.ReadAllText(Path.Combine(export, "scan.rad")));
        Assert.False(TestHost.Get<AutomaticPipeline>("TabContent").IsAutomaticProcessing);
        // A second run (every image selected) masks scanB's image, now a PNG, and still removes point 2.
        Mask(host, "hold LeftControl", "key A", "release LeftControl");
        Assert.Equal(new[] { "1 0 0 0" }, Points(b).Select(l => string.Join(" ", l.Split(' ').Take(4))));
    }

    [Fact]
    public void MissingModelsLeaveImagesAndGoStraightToTheEndStepWithoutDA3()
    {
        var host = new TestHost();
        Install(false, true);
        string scan = AddScan(host, "scanA", 1), img = Path.Combine(scan, "frame_00001.png");
        var before = new Texture2D(2, 2); before.LoadImage(File.ReadAllBytes(img));
        string points = File.ReadAllText(Path.Combine(scan, "points3D.txt"));

        host.Run("splats 100", "text MaskPrompt red", "set TabContent.IsAutomaticProcessing true", "call Masker.LaunchMaskage");
        Until(host, () => TestHost.Logged("[RAD] converted"));
        Assert.True(TestHost.Logged("[SAM] Les modèles IA ne sont pas téléchargés"));
        var after = new Texture2D(2, 2); after.LoadImage(File.ReadAllBytes(img));
        Assert.Equal(before.GetPixels32(), after.GetPixels32());
        Assert.Equal(points, File.ReadAllText(Path.Combine(scan, "points3D.txt")));
        Assert.False(TestHost.Logged("[DA3]"));
    }

    [Fact]
    public void TokenizerMergesPadsTo32AndDropsUnknownWords()
    {
        var tokenizer = new SimpleBPETokenizer();
        tokenizer.Load(Path.Combine(Out, "models", "vocab.json"), Path.Combine(Out, "models", "merges.txt"));
        // "red</w>" is 517, "green</w>" 523, "car</w>" 545; digits and "," are not in the vocabulary.
        int[] ids = tokenizer.Encode("Red, 42 GREEN car", 32);
        Assert.Equal(new[] { 49406, 517, 523, 545, 49407 }.Concat(new int[27]), ids);
        // "</w>" ends a word's last piece only: "reds" is "re" 514, "d" 67, "s</w>" 338.
        Assert.Equal(new[] { 49406, 514, 67, 338, 49407 }, tokenizer.Encode("reds", 32).Take(5));
    }
}

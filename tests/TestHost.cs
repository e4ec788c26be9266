using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Xunit;

// The engine stand-in is one static scene: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A host with its own player root, and small COLMAP scans written by the tests.</summary>
public class TestHost : Host
{
    public TestHost(params string[] modules) : base(Path.Combine(Path.GetTempPath(), "apptests", Guid.NewGuid().ToString("N")), modules) { }

    public string Dir(string name) { string d = Path.Combine(Root, name); Directory.CreateDirectory(d); return d; }

    public void Run(params string[] lines) { foreach (var l in lines) Execute(l); }

    public static T Get<T>(string obj) => Find(obj).GetComponent<T>();

    public static bool Logged(string part) { lock (Engine.Log) return Engine.Log.Exists(l => l.Contains(part)); }

    /// <summary>A scan of n images (w x h PNG, a red square at the top left) with one camera,
    /// poses along x, and points seen by the images: point 1 by all, point 2 by the first.</summary>
    public static string MakeScan(string dir, int n = 3, int w = 64, int h = 48)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "cameras.txt"), $"# Camera list\n1 PINHOLE {w} {h} 50 50 {w / 2} {h / 2}\n");
        var images = "# Image list\n";
        var track1 = "";
        for (int i = 1; i <= n; i++)
        {
            var tex = new Texture2D(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    tex.SetPixel(x, y, x < w / 4 && y >= h * 3 / 4 ? Color.red : new Color(0.2f, (x % 8) / 8f, i / 10f));
            File.WriteAllBytes(Path.Combine(dir, $"frame_{i:D5}.png"), tex.EncodeToPNG());
            images += $"{i} 1 0 0 0 {i * 0.5f} 0 3 1 frame_{i:D5}.png\n5 5 1 40 40 {(i == 1 ? 2 : -1)}\n";
            track1 += $" {i} 0";
        }
        File.WriteAllText(Path.Combine(dir, "images.txt"), images);
        File.WriteAllText(Path.Combine(dir, "points3D.txt"), $"# 3D point list\n1 0 0 0 255 0 0 0.1{track1}\n2 1 1 1 0 255 0 0.1 1 1\n");
        return dir;
    }
}

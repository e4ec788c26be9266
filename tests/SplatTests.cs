/*
 * Tests the splat editing and export chain: box selection and deletion in GsplatRenderer, PLY and
 * SOG export, the LOD list, the streaming packer that splits splats into a tree of chunk files,
 * and the local web server. Chunk decodes a packer folder back into positions, colours and scales
 * the way a reader does, so the round-trip and tree tests can compare the output with the
 * renderer's arrays. Splats come from the "splats n" command, exports go through the Splat object,
 * and results are read back from the written files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Gsplat;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class SplatTests
{
    static GsplatRenderer Splats => TestHost.Get<GsplatRenderer>("Splat");
    /// <summary>
    /// The exporter writes its SOG to this path; the tests read it after each export and redirect
    /// it with a set command.
    /// </summary>
    static string SogPath => TestHost.Get<Obnelin.SogMultiLodExporter>("Splat").path;

    static string[] LodRows() => Host.Find("LODList").transform.Cast<Transform>().Select(t => t.GetComponent<TMP_Text>().text).ToArray();

    /// <summary>
    /// Opens the .sog as a zip and parses its meta.json entry.
    /// </summary>
    static JObject SogMeta(string sog)
    {
        using (var zip = ZipFile.OpenRead(sog))
        using (var r = new StreamReader(zip.GetEntry("meta.json").Open())) return JObject.Parse(r.ReadToEnd());
    }

    /// <summary>Positions, colours and log scales of a packer chunk folder, decoded as a reader does.</summary>
    static (Vector3[] pos, Vector4[] col, Vector3[] scl) Chunk(string dir)
    {
        var meta = JObject.Parse(File.ReadAllText(Path.Combine(dir, "meta.json")));
        Color32[] Img(string f) { var t = new Texture2D(2, 2); t.LoadImage(File.ReadAllBytes(Path.Combine(dir, f))); return t.GetPixels32(); }
        Color32[] l = Img("means_l.webp"), u = Img("means_u.webp"), sh = Img("sh0.webp"), sc = Img("scales.webp");
        float[] mn = meta["means"]["mins"].ToObject<float[]>(), mx = meta["means"]["maxs"].ToObject<float[]>(), cb = meta["sh0"]["codebook"].ToObject<float[]>(), sb = meta["scales"]["codebook"].ToObject<float[]>();
        // Rebuilds a 16-bit value from the high and low bytes, maps it linearly from 0..65535 onto
        // the axis's min..max, then undoes the sign*log(1+|x|) encoding. For example, with min -2,
        // max 2 and both bytes 255 the value is 2, which decodes to exp(2)-1, about 6.39.
        float P(int k, byte hi, byte lo) { float d = Mathf.Lerp(mn[k], mx[k], (hi << 8 | lo) / 65535f); return Mathf.Sign(d) * (Mathf.Exp(Mathf.Abs(d)) - 1); }
        int n = (int)meta["count"];
        // Colour channels index the sh0 codebook and alpha is the byte divided by 255; scales are
        // plain codebook entries, so they stay in log space.
        return (Enumerable.Range(0, n).Select(i => new Vector3(P(0, u[i].r, l[i].r), P(1, u[i].g, l[i].g), P(2, u[i].b, l[i].b))).ToArray(),
                Enumerable.Range(0, n).Select(i => new Vector4(cb[sh[i].r], cb[sh[i].g], cb[sh[i].b], sh[i].a / 255f)).ToArray(),
                Enumerable.Range(0, n).Select(i => new Vector3(sb[sc[i].r], sb[sc[i].g], sb[sc[i].b])).ToArray());
    }

    [Fact]
    public void BoxSelectAddInvertAndDelete()
    {
        var host = new TestHost();
        host.Run("splats 200", "frames 1");
        // Cloned so the starting values survive while the renderer's own arrays change through
        // tinting and deletion.
        var pos = (Vector3[])Splats.GetPositions().Clone();
        var orig = (Vector4[])Splats.GetColors().Clone();
        var cam = Camera.main;
        // A splat is in a box when it projects in front of the camera, with screen x in [x0, x1]
        // and y in [100, 600].
        bool In(Vector3 s, float x0, float x1) => s.z > 0 && s.x >= x0 && s.x <= x1 && s.y >= 100 && s.y <= 600;
        var inBox = pos.Select(p => cam.WorldToScreenPoint(p)).Select(s => In(s, 100, 600) || In(s, 700, 1200)).ToArray();
        // The range makes sure the two boxes hold some but not all of the 200 splats, so both the
        // tint and the inversion have something to show.
        Assert.InRange(inBox.Count(b => b), 20, 180);

        // Two boxes, the second added with Ctrl held at release.
        host.Run("hold LeftShift", "mouse 100 100", "down left", "mouse 600 600", "up left",
                 "mouse 700 100", "down left", "mouse 1200 600", "hold LeftControl", "up left", "release LeftControl", "release LeftShift");
        Vector4 red = Color.red;
        Assert.Equal(inBox.Select((b, i) => b ? red : orig[i]), Splats.GetColors());
        host.Run("key I");
        Assert.Equal(inBox.Select((b, i) => b ? orig[i] : red), Splats.GetColors());

        // After the inversion the selection is everything outside the boxes, so Delete keeps
        // exactly the in-box splats, in their original order and with their colours restored.
        host.Run("key Delete");
        var kept = Enumerable.Range(0, 200).Where(i => inBox[i]).ToArray();
        Assert.Equal((uint)kept.Length, Splats.SplatCount);
        Assert.Equal(kept.Select(i => pos[i]), Splats.GetPositions());
        Assert.Equal(kept.Select(i => orig[i]), Splats.GetColors());
    }

    [Fact]
    public void PlyExportWritesHeaderAndValuesAndNothingOnCancel()
    {
        var host = new TestHost();
        host.Run("splats 3");
        // A zero quaternion, which the export must write as identity (0,0,0,1); the other
        // rotations are written normalised.
        Splats.GetRotations()[1] = Vector4.zero;
        // Every splat selected (tinted): the export keeps the colours of the splats.
        var orig = (Vector4[])Splats.GetColors().Clone();
        host.Run("key I");
        string ply = Path.Combine(host.Dir("out"), "s.ply");
        // A cancelled dialog writes no file, and nothing named Splat_Export_* in the working
        // directory either.
        host.Run("dialog cancel", "call Splat.OnClickExport");
        Assert.False(File.Exists(ply));
        Assert.Empty(Directory.GetFiles(".", "Splat_Export_*"));

        host.Run($"dialog {ply}", "call Splat.OnClickExport");
        var bytes = File.ReadAllBytes(ply);
        var text = System.Text.Encoding.ASCII.GetString(bytes);
        // 11 is the length of "end_header\n", so start is the offset of the first data byte.
        int start = text.IndexOf("end_header\n") + 11;
        var header = text.Substring(0, start).Split('\n');
        Assert.Equal(new[] { "ply", "format binary_little_endian 1.0", "element vertex 3" }, header.Take(3));
        var props = header.Where(h => h.StartsWith("property float ")).Select(h => h.Substring(15)).ToList();
        // 62 floats per vertex: 3 position, 3 normal, 3 f_dc, 45 f_rest (property indices 9 to
        // 53), opacity, 3 scales and 4 rotations.
        Assert.Equal(62, props.Count);
        Assert.Equal(new[] { "x", "y", "z", "nx", "ny", "nz", "f_dc_0", "f_dc_1", "f_dc_2", "f_rest_0" }, props.Take(10));
        Assert.Equal(new[] { "opacity", "scale_0", "scale_1", "scale_2", "rot_0", "rot_1", "rot_2", "rot_3" }, props.Skip(54));
        // The binary body is 3 vertices × 62 floats × 4 bytes = 744 bytes after the header.
        Assert.Equal(start + 3 * 62 * 4, bytes.Length);

        for (int i = 0; i < 3; i++)
        {
            // Reads property p of vertex i by its index in the header.
            float V(string p) => BitConverter.ToSingle(bytes, start + (i * 62 + props.IndexOf(p)) * 4);
            Vector3 p3 = Splats.GetPositions()[i], s = Splats.GetScales()[i];
            Vector4 c = orig[i], q = i == 1 ? new Vector4(0, 0, 0, 1) : Splats.GetRotations()[i].normalized;
            Assert.Equal(new[] { p3.x, p3.y, p3.z, c.x, c.y, c.z }, new[] { V("x"), V("y"), V("z"), V("f_dc_0"), V("f_dc_1"), V("f_dc_2") });
            // Opacity is stored as the logit of alpha, so alpha 0.5 gives 0; scales are stored as
            // their natural log.
            Assert.Equal(Mathf.Log(c.w / (1 - c.w)), V("opacity"), 4);
            Assert.Equal(Mathf.Log(s.y), V("scale_1"), 4);
            for (int k = 0; k < 4; k++) Assert.Equal(q[k], V("rot_" + k), 4);
        }
    }

    [Fact]
    public void SogExportDropsOutliersAndTransparentAndFixesColoursAsTheOptionsSay()
    {
        var host = new TestHost();
        host.Run("splats 40");
        // Splat 0 becomes a distant outlier and splat 1 becomes nearly transparent.
        Splats.GetPositions()[0] = new Vector3(500, 0, 0);
        Splats.GetColors()[1].w = 0.005f;
        host.Run("call Splat.ExportLodsRuntime");
        var meta = SogMeta(SogPath);
        // With the default options both are dropped (40 to 38), and colour fixing keeps every sh0
        // codebook entry inside (0, 1).
        Assert.Equal(38, (int)meta["count"]);
        Assert.True(meta["sh0"]["codebook"].Values<float>().All(v => v > 0 && v < 1));
        using (var zip = ZipFile.OpenRead(SogPath))
            Assert.Equal("means_l.webp means_u.webp meta.json quats.webp scales.webp sh0.webp", string.Join(" ", zip.Entries.Select(e => e.FullName).OrderBy(f => f)));

        // With both options off only the transparent splat is dropped (39), and unfixed colours
        // let codebook entries fall below -1.
        host.Run("set Splat.autoCleanOutliers false", "set Splat.fixColors false", "call Splat.ExportLodsRuntime");
        meta = SogMeta(SogPath);
        Assert.Equal(39, (int)meta["count"]);
        Assert.True(meta["sh0"]["codebook"].Values<float>().Min() < -1);

        // A file that cannot be written is not handed on to the RAD conversion.
        host.Run($"set Splat.path {host.Root}/missing/scan.sog", "set TabContent.IsAutomaticProcessing true", "call TabContent.LaunchEndStep");
        Assert.False(File.Exists(SogPath) || TestHost.Logged("[RAD]"));
    }

    [Fact]
    public void SogRoundTripsPositionsColoursAndScalesThroughThePacker()
    {
        var host = new TestHost();
        // 128 splats: the 256 start centroids, picked with replacement, hold equal neighbours.
        // Every splat selected (tinted) first: the export keeps their colours.
        host.Run("splats 128");
        var srcCol = (Vector4[])Splats.GetColors().Clone();
        host.Run("key I", "call Splat.ExportLodsRuntime");
        // Codebooks are ascending: the nearest-entry search stops at the first rise.
        foreach (var book in new[] { "scales", "sh0" })
        {
            // Each codebook must come out sorted in ascending order.
            var cb = SogMeta(SogPath)[book]["codebook"].Values<float>().ToArray();
            Assert.Equal(cb.OrderBy(v => v), cb);
        }

        string outDir = host.Dir("pack");
        // Adds the exported SOG as a LOD row and packs it into outDir; folder 0_0 carries the LOD
        // 0 prefix.
        host.Run($"dialog {SogPath}", "call LODList.AddLodExplorer", $"dialog {outDir}/lod-meta.json", "call Packer.PackStreamingSceneRuntime");
        var (pos, col, scl) = Chunk(Path.Combine(outDir, "0_0"));
        Assert.Equal(128, pos.Length);
        var srcPos = Splats.GetPositions(); var srcScl = Splats.GetScales();
        for (int i = 0; i < pos.Length; i++)
        {
            // The packer may reorder splats, so each decoded splat is matched to its nearest
            // source position before the values are compared.
            int j = Enumerable.Range(0, 128).OrderBy(k => (srcPos[k] - pos[i]).sqrMagnitude).First();
            Assert.True((srcPos[j] - pos[i]).magnitude < 1e-3f, "position " + i);
            // The expected colour is the source RGB times 0.28209479 plus 0.5, with alpha
            // unchanged; the tolerances absorb the 16-bit position, codebook colour and log-scale
            // quantisation.
            Vector4 want = srcCol[j] * 0.28209479f + new Vector4(0.5f, 0.5f, 0.5f, 0); want.w = srcCol[j].w;
            for (int k = 0; k < 4; k++) Assert.True(Mathf.Abs(want[k] - col[i][k]) < 0.02f, "colour " + i);
            // Scales are compared in log space, since the decoded values are codebook logs.
            for (int k = 0; k < 3; k++) Assert.True(Mathf.Abs(Mathf.Log(srcScl[j][k]) - scl[i][k]) < 0.1f, "scale " + i);
        }
    }

    [Fact]
    public void LodListAddsRefusesAndRenumbers()
    {
        var host = new TestHost();
        string sog = Path.Combine(host.Root, "a.sog"), txt = Path.Combine(host.Root, "a.txt");
        // In order: an empty row, a.sog added, a.txt refused with a log, then another empty row,
        // giving rows LOD 0 to 2 with a.sog at index 1.
        host.Run("call LODList.AddLOD", $"dialog {sog}", "call LODList.AddLodExplorer", $"dialog {txt}", "call LODList.AddLodExplorer", "call LODList.AddLOD", "frames 1");
        Assert.Equal(new[] { "LOD 0", "LOD 1", "LOD 2" }, LodRows());
        Assert.True(TestHost.Logged("This file is not a sog"));
        var row = Host.Find("LODList").transform.GetChild(1);
        Assert.Equal(sog, row.GetComponent<LodInputBehaviour>().lodPath);
        Assert.Equal("a.sog", row.Find("LodName").GetComponent<TMP_Text>().text);

        // RemoveLOD runs on the first object named LodRow(Clone); the remaining rows are
        // renumbered and a.sog moves to index 0.
        host.Run("call LodRow(Clone).RemoveLOD", "frames 1");
        Assert.Equal(new[] { "LOD 0", "LOD 1" }, LodRows());
        Assert.Equal(sog, Host.Find("LODList").transform.GetChild(0).GetComponent<LodInputBehaviour>().lodPath);
    }

    [Fact]
    public void PackerSplitsTheTreeAndFlushesChunksPerLod()
    {
        var host = new TestHost();
        string a = Path.Combine(host.Root, "a.sog"), outDir = host.Dir("pack");
        // The 400-splat export is copied aside because the next export overwrites SogPath with 150
        // splats.
        host.Run("splats 400", "call Splat.ExportLodsRuntime");
        File.Copy(SogPath, a);
        // The rows become a.sog, an empty row, gone.sog and the 150-splat SOG; binSize 64 caps the
        // splats per tree node.
        host.Run("splats 150", "call Splat.ExportLodsRuntime",
                 $"dialog {a}", "call LODList.AddLodExplorer", "call LODList.AddLOD", $"dialog {host.Root}/gone.sog", "call LODList.AddLodExplorer",
                 $"dialog {SogPath}", "call LODList.AddLodExplorer", "set Packer.binSize 64", $"dialog {outDir}/x.json", "call Packer.PackStreamingSceneRuntime");
        // The log names index 1, and only the two readable SOGs become LOD levels, as the checks
        // below show.
        Assert.True(TestHost.Logged("Fichier introuvable à l'index 1"));

        var meta = JObject.Parse(File.ReadAllText(Path.Combine(outDir, "lod-meta.json")));
        Assert.Equal(2, (int)meta["lodLevels"]);
        var files = meta["filenames"].Values<string>().ToList();
        var chunks = files.Select(f => Chunk(Path.Combine(outDir, Path.GetDirectoryName(f)))).ToList();
        var used = new int[files.Count]; var perLod = new int[2];
        // Walks the tree depth first with a stack; only nodes that have a lods object hold splats.
        var nodes = new Stack<JToken>(new[] { meta["tree"] });
        while (nodes.Count > 0)
        {
            var n = nodes.Pop();
            foreach (var c in n["children"] ?? new JArray()) nodes.Push(c);
            if (n["lods"] == null) continue;
            Vector3 V(string k) => new Vector3((float)n["bound"][k][0], (float)n["bound"][k][1], (float)n["bound"][k][2]);
            // The bounds are widened by 1e-3, so positions at a box edge still count as inside
            // after 16-bit quantisation.
            var bounds = new Bounds(); bounds.SetMinMax(V("min") - Vector3.one * 1e-3f, V("max") + Vector3.one * 1e-3f);
            // The node's splats, summed over all LODs, must number 1 to binSize (64).
            Assert.InRange(((JObject)n["lods"]).Properties().Sum(p => (int)p.Value["count"]), 1, 64);
            foreach (var p in ((JObject)n["lods"]).Properties())
            {
                int lod = int.Parse(p.Name), file = (int)p.Value["file"], off = (int)p.Value["offset"], cnt = (int)p.Value["count"];
                // Each LOD entry points to a file whose name starts with that LOD's number, and
                // its offset..offset+count slice must lie inside the node's box.
                Assert.StartsWith(lod + "_", files[file]);
                Assert.All(chunks[file].pos.Skip(off).Take(cnt), q => Assert.True(bounds.Contains(q)));
                used[file] += cnt; perLod[lod] += cnt;
            }
        }
        // Every splat of both LODs is placed exactly once: 400 and 150.
        Assert.Equal(new[] { 400, 150 }, perLod);
        // Each chunk file is used to its full length, and each chunk holds 1 to 64 splats.
        Assert.Equal(chunks.Select(c => c.pos.Length), used);
        Assert.All(used, u => Assert.InRange(u, 1, 64));
    }

    [Fact]
    public void LocalServerServesTheFileWithCorsAndStopsAtQuit()
    {
        var host = new TestHost();
        string file = Path.Combine(host.Dir("srv"), "m.sog"), url = "http://127.0.0.1:8081/m.sog";
        var data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(file, data);
        // Console output is captured to read the viewer URL, and it is restored in finally even if
        // the call throws.
        var console = Console.Out; var printed = new StringWriter();
        Console.SetOut(printed);
        try { host.Run($"call WebServer.OpenViewerWithModel {file}"); } finally { Console.SetOut(console); }
        // The printed link carries the served file's URL as an escaped url query parameter.
        Assert.Contains("?url=" + Uri.EscapeDataString(url), printed.ToString());

        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        {
            var get = http.GetAsync(url).Result;
            Assert.Equal(data, get.Content.ReadAsByteArrayAsync().Result);
            Assert.Equal("*", get.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // A CORS preflight: OPTIONS must return 200 and include OPTIONS among the allowed
            // methods.
            var options = http.SendAsync(new HttpRequestMessage(HttpMethod.Options, url)).Result;
            Assert.Equal(HttpStatusCode.OK, options.StatusCode);
            Assert.Contains("OPTIONS", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
            // Deleting the file turns the same request into a 404 while the server keeps running,
            // with no interruption logged.
            File.Delete(file);
            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(url).Result.StatusCode);
            Assert.False(TestHost.Logged("Serveur local interrompu"));

            // After quit nothing listens on the port, so the request itself throws instead of
            // returning a status.
            host.Run("quit");
            Assert.ThrowsAny<Exception>(() => http.GetAsync(url).Result);
        }
    }
}

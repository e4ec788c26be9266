/*
 * Drives the viewer the way a user would, through Host commands that call scene methods, click,
 * hover, press keys, move sliders and the mouse, and advance frames or time. The tests then read
 * scene objects found by name. Load adds a generated scan, waits until the loading bar reaches 100
 * and runs one more frame before returning the loader. Thumb, Frustums and Text look up timeline
 * thumbnails, frustum objects tagged Frust, and label texts. ColmapTextFiles instead calls the
 * loader's static parsers directly on files it writes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Host;
using static TestHost;

public class ViewerTests
{
    // Adds a scan of n images and waits for its load.
    static ColmapLoader Load(TestHost host, int n)
    {
        host.Run($"call Project.AddScan {MakeScan(host.Dir("src/scan"), n)}");
        Loaded();
        host.Run("frames 1");
        return Get<ColmapLoader>("Loader");
    }
    /// <summary>
    /// Asserts on RunUntil's result, so a load whose bar never reaches 100 fails the test here.
    /// </summary>
    static void Loaded() => Assert.True(Engine.RunUntil(() => Get<ProgressBar>("LoadingBar").currentPercent == 100f));

    /// <summary>
    /// Transform.Find returns the first child with that name, so when two scans share frame names
    /// it picks whichever thumbnail comes first in the timeline.
    /// </summary>
    static Transform Thumb(string name) => Find("Timeline").transform.Find(name);
    static GameObject[] Frustums() => GameObject.FindGameObjectsWithTag("Frust");
    static string Text(string obj) => Get<TMP_Text>(obj).text;

    [Fact]
    public void LoadShowsThumbnailsFrustumsStatsAndFramesTheCamera()
    {
        var host = new TestHost();
        // The camera size is set before the load, so the frustums must be created with scale 2.
        host.Run("slider CameraSize 2");
        var loader = Load(host, 3);
        // Thumbnails keep the 64 by 48 aspect at height 90, so each is 64 * 90 / 48 = 120 pixels
        // wide.
        Assert.Equal(Enumerable.Repeat((64 * 90 / 48, 90), 3), Find("Timeline").transform.Cast<Transform>().Select(t => t.GetComponent<RawImage>().texture).Select(t => (t.width, t.height)));
        // The timeline list is private and is read by reflection; every entry must have a positive
        // sharpness.
        var timeline = (IList)typeof(ColmapLoader).GetField("globalTimeline", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(loader);
        Assert.All(timeline.Cast<ColmapLoader.TimelineEntry>(), e => Assert.True(e.sharpness > 0));

        Assert.Equal(3, Frustums().Length);
        Assert.All(Frustums(), f => { Assert.Equal(2f, f.GetComponent<CameraFrustumDrawer>().frustumScale); Assert.Equal(24, f.GetComponent<LineRenderer>().positionCount); });
        Assert.Equal(2, loader.loadedScans.Single().pointBuffer.count);
        Assert.Equal(("3 images", "2 points"), (Text("ImagesCount"), Text("PointsCount")));

        var orbit = Get<PointCloudOrbit>("Main Camera");
        var b = new Bounds(Frustums()[0].transform.position, Vector3.zero);
        foreach (var f in Frustums()) b.Encapsulate(f.transform.position);
        // The orbit target must sit at the centre of the box around all camera positions.
        Assert.True(Vector3.Distance(b.center, orbit.target.position) < 1e-4f);

        Assert.True(Find("LoadingBar").activeSelf);
        host.Run("wait 1.2");
        Assert.False(Find("LoadingBar").activeSelf);
    }

    [Fact]
    public void TgaImagesAndRawscanFramesAreRead()
    {
        var host = new TestHost();
        string project = Get<ProjectManager>("Project").currentProjectPath;
        // Both folders sit inside the current project, which LoadProjectFolder reads; raw has
        // cameras.txt but no images.txt.
        string scan = Directory.CreateDirectory(Path.Combine(project, "raw")).FullName, bad = Directory.CreateDirectory(Path.Combine(project, "bad")).FullName;
        File.WriteAllText(Path.Combine(scan, "cameras.txt"), "1 PINHOLE 8 6 5 5 4 3\n");
        // An 8x6 32-bit TGA, pixels stored BGRA.
        var tga = new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 8, 0, 6, 0, 32, 0 }.Concat(Enumerable.Repeat(new byte[] { 30, 20, 10, 255 }, 48).SelectMany(x => x));
        File.WriteAllBytes(Path.Combine(scan, "image.tga"), tga.ToArray());
        // Two whole 1280x960 RGBA frames, then a truncated one; the bad header is refused.
        foreach (var (dir, header) in new[] { (scan, "HYPER_RAW_V1"), (bad, "HYPER_RAW_V0") })
            using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "my_scan.rawscan"))))
            {
                // The header goes out as bare characters with no length prefix, then each frame as
                // a 4-byte length followed by its bytes.
                w.Write(header.ToCharArray());
                for (int f = 1; f <= 3; f++)
                {
                    var px = new byte[1280 * 960 * 4];
                    // Every fourth byte, the red channel, is 60 times the frame number and the
                    // rest are 255, so frame 2 reads red 120.
                    for (int i = 0; i < px.Length; i++) px[i] = (byte)(i % 4 == 0 ? f * 60 : 255);
                    w.Write(px.Length);
                    // The third frame declares its full length but only 100 bytes follow, so only
                    // two frames are complete.
                    w.Write(px, 0, f == 3 ? 100 : px.Length);
                }
            }

        host.Run($"call Loader.LoadProjectFolder {project}");
        Loaded();
        Assert.Equal(new[] { "frame_00001.png", "frame_00002.png" }, Directory.GetFiles(scan, "*.png").Select(Path.GetFileName).OrderBy(x => x));
        Assert.Empty(Directory.GetFiles(bad, "*.png"));
        var frame = new Texture2D(2, 2);
        frame.LoadImage(File.ReadAllBytes(Path.Combine(scan, "frame_00002.png")));
        Assert.Equal((1280, 960, (byte)120), (frame.width, frame.height, frame.GetPixels32()[0].r));

        // The timeline holds the TGA and the two frames; the TGA thumbnail's first pixel must read
        // 10, 20, 30, the stored colour bytes in reverse order.
        Assert.Equal(3, Find("Timeline").transform.childCount);
        var thumb = (Texture2D)Thumb("image.tga").GetComponent<RawImage>().texture;
        Assert.Equal(new Color32(10, 20, 30, 255), thumb.GetPixels32()[0]);
        // No frustum for these frames: none lights, the preview still shows.
        host.Run("hover frame_00001.png");
        Assert.True(Engine.RunUntil(() => Get<RawImage>("Preview").texture != null));
    }

    [Fact]
    public void ThumbnailsSelectPreviewAndHighlightTheirFrustum()
    {
        var host = new TestHost();
        Load(host, 5);
        // Index is the thumbnail's place in the timeline, which may differ from the frame number,
        // so the range is checked by index.
        int Index(int i) => Thumb($"frame_{i:D5}.png").GetComponent<TimelineImage>().index;
        bool[] Selected() => Enumerable.Range(1, 5).Select(i => Thumb($"frame_{i:D5}.png").Find("StrokeFrame").localScale == Vector3.one).ToArray();

        host.Run("click frame_00002.png", "hold LeftShift", "click frame_00004.png", "release LeftShift");
        // The shift-click selects every thumbnail whose index lies between the two clicked ones,
        // both included.
        int lo = Math.Min(Index(2), Index(4)), hi = Math.Max(Index(2), Index(4));
        Assert.Equal(Enumerable.Range(1, 5).Select(i => Index(i) >= lo && Index(i) <= hi), Selected());
        host.Run("hold LeftControl", "click frame_00004.png", "release LeftControl");
        Assert.False(Selected()[3]);
        // The range held hi - lo + 1 thumbnails, and the control-click removed one.
        Assert.Equal(hi - lo, Selected().Count(s => s));
        host.Run("hold LeftControl", "key A", "release LeftControl");
        Assert.All(Selected(), Assert.True);
        host.Run("click frame_00003.png");
        Assert.Equal(new[] { false, false, true, false, false }, Selected());

        var preview = Get<RawImage>("Preview");
        float Alpha(GameObject f) => f.GetComponent<LineRenderer>().material.color.a;
        host.Run("hover frame_00001.png");
        Assert.True(Engine.RunUntil(() => preview.texture != null));
        Assert.Equal((0.7f, 64, 48), (Find("PreviewFrame").transform.localScale.x, preview.texture.width, preview.texture.height));
        // While hovering, the hovered frame's frustum has alpha 0.6 and the other four have 0.2.
        Assert.Equal(new[] { 0.2f, 0.2f, 0.2f, 0.2f, 0.6f }, Frustums().Select(Alpha).OrderBy(a => a));
        host.Run("leave frame_00001.png");
        Assert.Equal(Vector3.zero, Find("PreviewFrame").transform.localScale);
        Assert.Null(preview.texture);
        Assert.All(Frustums(), f => Assert.Equal(0.2f, Alpha(f)));

        // A second scan with the same frame names, then scan A's frame 2 deleted (its frustums
        // come back last): hovering A's frame 1 lights that frustum alone.
        host.Run($"call Project.AddScan {MakeScan(host.Dir("src/scanB"), 2)}", "wait 1", "click frame_00002.png", "key Delete", "frames 2", "hover frame_00001.png");
        var scanA = Get<ColmapLoader>("Loader").loadedScans[0];
        // The frustums are compared as objects, so scan B's frustum with the same name must stay
        // at 0.2.
        Assert.Equal(scanA.cameraObjects.Where(c => c.name == "frame_00001.png"), Frustums().Where(f => Alpha(f) == 0.6f));
        // After scan A's refresh its images come last: a click selects the image clicked, scan B's.
        host.Run("leave frame_00001.png", $"call Loader.RefreshScan3D {scanA.folderPath}", "wait 0.5", "click frame_00001.png");
        // Exactly one thumbnail is selected, and it is the first one named frame_00001.png.
        Assert.Same(Thumb("frame_00001.png"), Find("Timeline").transform.Cast<Transform>().Single(t => t.Find("StrokeFrame").localScale == Vector3.one));
    }

    [Fact]
    public void DeleteKeyRewritesColmapFilesAndReloads()
    {
        var host = new TestHost();
        var loader = Load(host, 3);
        string scan = loader.loadedScans.Single().folderPath, images = File.ReadAllText(Path.Combine(scan, "images.txt"));
        host.Run("click frame_00001.png", "key Delete", "frames 2");

        Assert.False(File.Exists(Path.Combine(scan, "frame_00001.png")));
        // Blank lines aside, the rewritten images.txt keeps the comment line and drops image 1's
        // pose and points lines.
        Assert.Equal(images.Split('\n').Where(l => l != "").Where((l, i) => i == 0 || i > 2), File.ReadAllLines(Path.Combine(scan, "images.txt")));
        // Image 1 leaves point 1's track; point 2, seen by image 1 only, is dropped.
        Assert.Equal(new[] { "# 3D point list", "1 0 0 0 255 0 0 0.1 2 0 3 0" }, File.ReadAllLines(Path.Combine(scan, "points3D.txt")));
        // A single backup folder under _refine_backups keeps images.txt as it was before the
        // delete.
        string backup = Directory.GetDirectories(Path.Combine(scan, "_refine_backups")).Single();
        Assert.Equal(images, File.ReadAllText(Path.Combine(backup, "images.txt")));

        Assert.Equal(2, Find("Timeline").transform.childCount);
        Assert.Equal(("2 images", "1 points"), (Text("ImagesCount"), Text("PointsCount")));
    }

    [Fact]
    public void ViewSettingsAndMouseMoveTheView()
    {
        var host = new TestHost();
        var loader = Load(host, 2);
        host.Run("slider PointSize 2", "slider CameraSize 3", "slider CaO 0.5", "slider CaS 5");
        // The slider value is scaled by 0.1, so 2 gives _PointSize 0.2.
        Assert.All(loader.loadedScans, s => Assert.Equal(0.2f, s.materialInstance.GetFloat("_PointSize"), 5));
        // The first line position lies 0.1 times the camera size from the frustum's origin, so 3
        // gives 0.3.
        Assert.All(Frustums(), f => Assert.Equal(0.1f * 3, Vector3.Distance(f.GetComponent<LineRenderer>().GetPosition(0), f.transform.position), 4));
        var orbit = Get<PointCloudOrbit>("Main Camera");
        // CaO sets the orbit speed as given and CaS sets the pan speed times 0.01, so 5 gives
        // 0.05.
        Assert.Equal((0.5f, 0.05f), (orbit.orbitSpeed, orbit.panSpeed));

        var cam = orbit.transform;
        var rot = cam.rotation;
        // A left drag of 60 by 20 pixels must turn the camera by more than a degree; the right
        // drag below moves the target instead.
        host.Run("mouse 640 360", "frames 1", "down left", "mouse 700 380", "frames 1", "up left");
        Assert.True(Quaternion.Angle(rot, cam.rotation) > 1f);
        var target = orbit.target.position;
        host.Run("down right", "mouse 640 360", "frames 1", "up right");
        Assert.True(Vector3.Distance(target, orbit.target.position) > 0.01f);
        float d = orbit.distance;
        host.Run("scroll 5");
        Assert.True(orbit.distance < d);
        // Outside the view: no zoom, no orbit.
        d = orbit.distance; rot = cam.rotation;
        // The negative mouse position is outside the view, so neither the scroll nor the drag may
        // change the distance or the rotation.
        host.Run("mouse -50 -50", "frames 1", "scroll 5", "down left", "mouse -10 -90", "frames 1", "up left");
        Assert.Equal(d, orbit.distance);
        Assert.Equal(rot, cam.rotation);

        // rot was taken after the last manual move, so the turn checked next comes from the auto
        // orbit, which the left click then stops.
        host.Run("call Main Camera.ToggleAutoOrbit", "wait 0.2");
        Assert.True(Quaternion.Angle(rot, cam.rotation) > 0.5f);
        host.Run("down left", "up left");
        Assert.False(orbit.isAutoOrbiting);
    }

    [Fact]
    public void CaptureListAndCapturesFolder()
    {
        var host = new TestHost();
        // The explorer.exe stand-in, on PATH as in the README's start command.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/programs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The captures folder sits under the InstallLocation player preference; OpenCapturesFolder
        // must create it and log no exception.
        string capture = Path.Combine(PlayerPrefs.GetString("InstallLocation"), "SplataraScanModules/capture");
        host.Run("call TabContent.OpenCapturesFolder");
        Assert.True(Directory.Exists(capture));
        Assert.False(Logged("Exception"));

        Directory.CreateDirectory(Path.Combine(capture, "capB"));
        Directory.CreateDirectory(Path.Combine(capture, "capA"));
        // The rows are compared after sorting, so their listing order is not checked.
        host.Run("call QuestWatcher.ListQuestFolders", "frames 1");
        Assert.Equal(new[] { "capA", "capB" }, Find("CaptureList").transform.Cast<Transform>().Select(t => t.Find("ScanName").GetComponent<TMP_Text>().text).OrderBy(x => x));
        // A click on a row adds that capture only, after a re-list too.
        host.Run("call QuestWatcher.ListQuestFolders", "frames 1", "click ScanRow(Clone)", "wait 0.5");
        // After the re-list and one row click, the project must hold exactly one folder.
        Assert.Single(Directory.GetDirectories(Get<ProjectManager>("Project").currentProjectPath));
        Assert.False(Logged("Exception"));
    }

    [Fact]
    public void StatsShowFpsWithItsDecimal()
    {
        new TestHost();
        var stats = Get<StatsBehaviour>("Stats");
        // Waits for an FPS value with a nonzero decimal, so the label check shows the decimal is
        // kept.
        Assert.True(Engine.RunUntil(() => !stats.GetCurrentFPS().ToString("F1").EndsWith(".0")));
        Assert.Equal(string.Format("FPS: {0:F1}\nAvg: {1:F1}", stats.GetCurrentFPS(), stats.GetAverageFPS()), Text("FPSCount"));
    }

    [Fact]
    public void VrToggleAndRigHeight()
    {
        var host = new TestHost();
        var (headset, icon) = (Find("Headset"), Get<ButtonManager>("VR"));
        host.Run("call VR.OnClick");
        // The icon reads vrOff while the headset is active and vrOn while it is not.
        Assert.Equal((true, "vrOff"), (headset.activeSelf, icon.buttonIcon.name));
        host.Run("call VR.OnClick");
        Assert.Equal((false, "vrOn"), (headset.activeSelf, icon.buttonIcon.name));

        var rig = Find("[BuildingBlock] Camera Rig").transform;
        float y = rig.position.y;
        host.Run("call VRHeight.Up", "call VRHeight.Up", "call VRHeight.Down");
        // Two ups and one down leave one step up, so each step moves the rig by 0.15 in y.
        Assert.Equal(y + 0.15f, rig.position.y, 4);
    }

    [Fact]
    public void ColmapTextFilesParse()
    {
        string dir = new TestHost().Dir("colmap");
        string Write(string name, string text) { File.WriteAllText(Path.Combine(dir, name), text); return Path.Combine(dir, name); }

        // The comment and blank lines are skipped, and paramsArray holds the four numbers after
        // the width and height.
        Assert.Equal(new[] { 500f, 320f, 240f, 0.1f }, ColmapLoader.LoadCameras(Write("cameras.txt", "# c\n\n1 SIMPLE_RADIAL 640 480 500 320 240 0.1\n")).Single().paramsArray);

        // A quarter turn about y with t = (1, 2, 3); the second image has an empty points line.
        var poses = ColmapLoader.LoadImagesPoses(Write("images.txt", "# i\n1 0.7071068 0 0.7071068 0 1 2 3 1 a.png\n\n2 1 0 0 0 0 0 0 1 b.png\n1 2 3\n"), null);
        // The blank line after a.png is taken as its points line, so b.png is still read as the
        // second pose.
        Assert.Equal(new[] { "a.png", "b.png" }, poses.Select(p => p.imageName));
        // translation is the camera centre, not COLMAP's t: -Rᵀt for this quarter turn is (3, -2,
        // -1), which becomes (3, 2, -1) with y negated, as for the points below.
        Assert.True(Vector3.Distance(new Vector3(3, 2, -1), poses[0].translation) < 1e-4f);
        // rotation is the inverse of the stored quarter turn, a -90 degree turn about y, which the
        // y negation leaves unchanged.
        Assert.True(Quaternion.Angle(new Quaternion(0, -0.7071068f, 0, 0.7071068f), poses[0].rotation) < 0.01f);

        // Twelve points near the origin and one far outlier, left out of the bounds.
        var text = "# p\n1 1 2 3 255 128 0 0.1 1 0\n" + string.Concat(Enumerable.Range(2, 11).Select(i => $"{i} 0.{i} 0 0 0 0 0 0\n")) + "13 1000 0 0 0 0 0 0\n";
        var (points, bounds) = ColmapLoader.LoadPoints(Write("points3D.txt", text));
        // The stored (1, 2, 3) comes back with y negated.
        Assert.Equal(new Vector3(1, -2, 3), points[0].position);
        // The bounds reach only 1 in x, not 1000, since the far point is left out, and take their
        // y from the negated point.
        Assert.Equal((1f, -2f, 3f), (bounds.max.x, bounds.min.y, bounds.max.z));
    }
}

/*
 * Tests the setup panel, which downloads module zips from a local ModuleServer into an install
 * location, moves data there from the older location, and reports progress or errors in
 * SetupStatus. It also tests the RealityScan file picker and the project export and import. Each
 * test starts a TestHost with its own module list, issues commands, then waits with
 * Engine.RunUntil until the panel hides or an error shows, and only then checks files, PlayerPrefs
 * and list rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using Xunit;

public class SetupTests
{
    static string Status => TestHost.Get<TMP_Text>("SetupStatus").text;
    /// <summary>
    /// The setup panel counts as hidden when its scale is zero.
    /// </summary>
    static bool Hidden => Host.Find("Setup").transform.localScale == Vector3.zero;
    static string[] Rows(string list) => Host.Find(list).transform.Cast<Transform>()
        .Select(t => t.Find("ScanName").GetComponent<TMP_Text>().text).OrderBy(x => x).ToArray();

    /// <summary>A new folder holding the given zips (name, entries), to be served.</summary>
    static string Zips(params (string zip, (string name, byte[] data)[] entries)[] zips)
    {
        // Each call gets its own GUID-named folder under the temp path, so separate tests do not
        // share served files.
        string dir = Path.Combine(Path.GetTempPath(), "apptests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var (zip, entries) in zips)
            using (var archive = ZipFile.Open(Path.Combine(dir, zip), ZipArchiveMode.Create))
                foreach (var (name, data) in entries)
                    using (var s = archive.CreateEntry(name, CompressionLevel.NoCompression).Open()) s.Write(data, 0, data.Length);
        return dir;
    }

    [Fact]
    public void FirstRunMovesOldDataThenDownloadsInChunksAndUnzips()
    {
        // A fixed seed gives the same 200003 bytes on every run, and the test compares them byte
        // for byte after extraction.
        var data = new byte[200003];
        new System.Random(6).NextBytes(data);
        // TestHost takes name=url module pairs. The last argument here is false; the next test
        // passes true for a server that ignores ranges, so this test covers the chunked download.
        var server = ModuleServer.Start(Zips(("DA3.zip", new[] { ("bin/model.bin", data), ("DA3Densify.exe", new byte[] { 1 }) })), ModuleServer.FreePort(), false);
        try
        {
            var host = new TestHost("DA3=" + server.Url + "DA3.zip");
            string persistent = Application.persistentDataPath, install = Path.Combine(host.Root, "install");
            string mods = Path.Combine(install, "SplataraScanModules");
            // First run: the default location is shown and already recorded for the working project.
            Assert.Equal(persistent, TestHost.Get<TMP_InputField>("InstallLocation").text);
            Assert.StartsWith(persistent, TestHost.Get<ProjectManager>("Project").currentProjectPath);
            // Old data sits both in SplataraScanModules/capture and in a top-level capture folder
            // under persistentDataPath, so the move must merge the two into one capture folder.
            File.WriteAllText(Path.Combine(host.Dir("persistent/SplataraScanModules/capture/capA"), "a.txt"), "a");
            File.WriteAllText(Path.Combine(host.Dir("persistent/capture/capB"), "b.txt"), "b");

            host.Run($"text InstallLocation {install}", "call Setup.OnClickStart");
            // Passing Status as the message shows the last status text if neither condition is
            // reached; "frames 2" then lets the UI catch up before the checks.
            Assert.True(Engine.RunUntil(() => Hidden || Status.StartsWith("Error")), Status);
            host.Run("frames 2");

            Assert.Equal(100f, TestHost.Get<ProgressBar>("SetupProgress").currentPercent);
            Assert.Equal(install, PlayerPrefs.GetString("InstallLocation"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(mods, "DA3/bin/model.bin")));
            Assert.True(File.Exists(Path.Combine(mods, "DA3/DA3Densify.exe")));
            // The exact, ordinal-sorted listing shows that only DA3 and capture end up in the
            // modules folder, so DA3.zip is not left there.
            Assert.Equal(new[] { "DA3", "capture" }, Directory.GetFileSystemEntries(mods).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            Assert.True(File.Exists(Path.Combine(mods, "capture/capA/a.txt")) && File.Exists(Path.Combine(mods, "capture/capB/b.txt")));
            // Both old folders must be gone once their contents have moved.
            Assert.False(Directory.Exists(Path.Combine(persistent, "SplataraScanModules")) || Directory.Exists(Path.Combine(persistent, "capture")));
            Assert.Equal(new[] { "capA", "capB" }, Rows("CaptureList"));

            // The same folder with a trailing separator: nothing is moved onto itself and lost.
            File.WriteAllText(Path.Combine(mods, "keep.txt"), "k");
            // Clearing the status first makes the wait below see a new "Process Finished !" and
            // not text left from the first run.
            TestHost.Get<TMP_Text>("SetupStatus").text = "";
            // The trailing separator names the same folder written another way; keep.txt surviving
            // shows the folder was not moved onto itself.
            host.Run($"text InstallLocation {install}/", "call Setup.OnClickStart");
            Assert.True(Engine.RunUntil(() => Status == "Process Finished !" || Status.StartsWith("Error")), Status);
            Assert.True(File.Exists(Path.Combine(mods, "keep.txt")));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void DownloadFallsBackToOneStreamAndShowsErrors()
    {
        // 5000 bytes cycling through 0 to 255 by the byte cast; both entries use the same array.
        var ok = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        // The first entry's path climbs out of the extraction folder; NEXT.zip is listed in the
        // module list but never written to the served folder.
        string served = Zips(("EVIL.zip", new[] { ("../escaped.txt", ok), ("ok.txt", ok) }));
        var plain = ModuleServer.Start(served, ModuleServer.FreePort(), true);
        try
        {
            var host = new TestHost("EVIL=" + plain.Url + "EVIL.zip", "NEXT=" + plain.Url + "NEXT.zip");
            string mods = Path.Combine(Application.persistentDataPath, "SplataraScanModules");
            host.Run("call Setup.OnClickStart");
            Assert.True(Engine.RunUntil(() => Hidden || Status.StartsWith("Error")), Status);
            host.Run("frames 3");

            // The unsafe entry aborts the module: the error stays, the panel stays open, the zip
            // (downloaded whole, in one stream, from a server that ignores ranges) is kept.
            Assert.StartsWith("Error: Archive entry is outside", Status);
            Assert.False(Hidden);
            // The kept zip matches the served one byte for byte, so the single-stream download
            // fetched the whole file before extraction stopped.
            Assert.Equal(File.ReadAllBytes(Path.Combine(served, "EVIL.zip")), File.ReadAllBytes(Path.Combine(mods, "EVIL.zip")));
            Assert.False(File.Exists(Path.Combine(mods, "escaped.txt")));
            // The missing NEXT folder shows that processing stops at the first module that fails.
            Assert.False(Directory.Exists(Path.Combine(mods, "NEXT")));

            // An unreachable server, after a move of the older folder that lists its captures.
            TestHost.Get<WindowsContentManager>("Setup").modules = new List<WindowsContentManager.ModuleData>
                { new WindowsContentManager.ModuleData { folderName = "DA3", link = $"http://127.0.0.1:{ModuleServer.FreePort()}/DA3.zip" } };
            // A capture in the old modules folder, which the move to the new location should carry
            // along and list.
            Directory.CreateDirectory(Path.Combine(mods, "capture/capA"));
            host.Run($"text InstallLocation {host.Dir("new")}", "call Setup.OnClickStart");
            // Excluding "Archive" skips the error still shown from the first part, so the wait
            // ends only on the new connection error.
            Assert.True(Engine.RunUntil(() => Status.StartsWith("Error: ") && !Status.Contains("Archive")), Status);
            host.Run("frames 3");
            Assert.StartsWith("Error: ", Status);
            Assert.False(Hidden);
            // capA is listed even though the download failed, so the move runs before the
            // download.
            Assert.Equal(new[] { "capA" }, Rows("CaptureList"));
        }
        finally { plain.Stop(); }
    }

    [Fact]
    public void RealityScanLocationIsSavedAndAWrongFileRefused()
    {
        var host = new TestHost();
        string other = Path.Combine(host.Dir("rs"), "Other.exe"), rs = Path.Combine(host.Dir("rs"), "RealityScan.exe");
        var panel = Host.Find("RSSetPanel").transform;
        // NeedRS false hides the panel; NeedRS true shows it while no RealityScan path is stored.
        host.Run("call RSPicker.NeedRS false");
        Assert.Equal(Vector3.zero, panel.localScale);
        // A file not named RealityScan.exe is refused: nothing is saved under RS, a message is
        // logged and the panel stays open.
        host.Run("call RSPicker.NeedRS true", $"dialog {other}", "call RSPicker.OpenFileExplorer");
        Assert.Equal(Vector3.one, panel.localScale);
        Assert.False(PlayerPrefs.HasKey("RS"));
        Assert.True(TestHost.Logged("This file is not RealityScan.exe"));

        host.Run($"dialog {rs}", "call RSPicker.OpenFileExplorer");
        // The accepted path is stored in PlayerPrefs under RS and on the refiner, and the panel
        // closes.
        Assert.Equal(rs, PlayerPrefs.GetString("RS"));
        Assert.Equal(rs, TestHost.Get<ColmapRefiner>("Refiner").realityScanExePath);
        Assert.Equal(Vector3.zero, panel.localScale);
        // With a path stored, asking again keeps the panel hidden.
        host.Run("call RSPicker.NeedRS true");
        Assert.Equal(Vector3.zero, panel.localScale);
    }

    [Fact]
    public void ExportAndImportTheProject()
    {
        var host = new TestHost();
        string scan = TestHost.MakeScan(host.Dir("src/scanA")), outDir = host.Dir("out");
        string imported = Path.GetDirectoryName(TestHost.MakeScan(host.Dir("Imported/scanB"), 2));
        var notif = TestHost.Get<NotificationManager>("SaveNotification");
        host.Run($"call Project.AddScan {scan}", "wait 0.5");

        // No name, then a cancelled dialog: nothing is copied.
        host.Run("call FolderExporter.ExportProject", "text ProjectName Site", "dialog cancel", "call FolderExporter.ExportProject");
        Assert.Empty(Directory.GetFileSystemEntries(outDir));
        Assert.Equal("Site", TestHost.Get<TMP_Text>("Title").text);

        host.Run($"dialog {outDir}", "call FolderExporter.ExportProject");
        Assert.True(File.Exists(Path.Combine(outDir, "Site/scanA/images.txt")));
        // One successful export opens the save notification once.
        Assert.Equal(1, notif.openCount);
        // With includeRootFolder, the currentProject folder itself is nested under the named
        // folder.
        host.Run("set FolderExporter.includeRootFolder true", $"dialog {outDir}", "call FolderExporter.ExportProject");
        Assert.True(File.Exists(Path.Combine(outDir, "Site/currentProject/scanA/images.txt")));

        // Importing a folder named Imported renames the project after it and adds its scanB next
        // to the existing scanA, and the loader loads both scans.
        host.Run($"dialog {imported}", "call FolderExporter.ImportFolder", "wait 1.5");
        Assert.Equal("Imported", TestHost.Get<TMP_InputField>("ProjectName").text);
        Assert.Equal("Imported", TestHost.Get<TMP_Text>("Title").text);
        Assert.Equal(new[] { "scanA", "scanB" }, Rows("ScanList"));
        Assert.Equal(2, TestHost.Get<ColmapLoader>("Loader").loadedScans.Count);

        // An export into the working project itself does not copy itself over and over.
        string project = TestHost.Get<ProjectManager>("Project").currentProjectPath;
        // Exporting into the working project puts the copy inside its own source; the second check
        // shows the copy does not contain itself again.
        host.Run($"dialog {project}", "call FolderExporter.ExportProject");
        Assert.True(File.Exists(Path.Combine(project, "Imported/currentProject/scanB/images.txt")));
        Assert.False(Directory.Exists(Path.Combine(project, "Imported/currentProject/Imported/currentProject")));
    }
}

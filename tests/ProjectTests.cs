/*
 * Drives the scene through TestHost command strings, then reads the UI objects, files and loader
 * state that result. It covers adding and removing scans in a project, and how the tab bar shows
 * one tab and collapses.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ProjectTests
{
    /// <summary>
    /// Reads the ScanName label of each child row under ScanList in hierarchy order; the first test
    /// sorts because the two adds may finish in either order.
    /// </summary>
    static string[] Rows() => Host.Find("ScanList").transform.Cast<Transform>()
        .Select(t => t.Find("ScanName").GetComponent<TMP_Text>().text).ToArray();

    [Fact]
    public void AddTwoScansListThemAndRemoveOne()
    {
        var host = new TestHost();
        string a = TestHost.MakeScan(host.Dir("src/scanA")), b = TestHost.MakeScan(host.Dir("src/scanB"), 2);
        var project = TestHost.Get<ProjectManager>("Project");
        var loader = TestHost.Get<ColmapLoader>("Loader");

        // The waits give the scan copy and load time to finish before the list and counts are
        // read.
        host.Run($"call Project.AddScan {a}", "wait 0.5", $"call Project.AddScan {b}", "wait 1.5");
        Assert.Equal(new[] { "scanA", "scanB" }, Rows().OrderBy(x => x));
        Assert.True(File.Exists(Path.Combine(project.currentProjectPath, "scanB", "images.txt")));
        Assert.Equal(2, loader.loadedScans.Count);
        // MakeScan's default scan plus the two-image scanB gives 5, so the default scan holds 3;
        // removing scanA leaves scanB's 2.
        Assert.Equal("5 images", TestHost.Get<TMP_Text>("ImagesCount").text);

        host.Run("call Project.RemoveScan scanA", "wait 1.5");
        Assert.Equal(new[] { "scanB" }, Rows());
        Assert.False(Directory.Exists(Path.Combine(project.currentProjectPath, "scanA")));
        Assert.Equal("scanB", loader.loadedScans.Single().folderName);
        Assert.Equal("2 images", TestHost.Get<TMP_Text>("ImagesCount").text);
    }

    [Fact]
    public void TabsShowOneTabAndCollapse()
    {
        var host = new TestHost();
        var content = Host.Find("TabContent").transform;
        var buttons = Host.Find("Tabs").transform;
        // Start opens tab 1.
        Assert.True(content.GetChild(1).gameObject.activeSelf);
        // Opening tab 4 must show only content child 4 and make only its own button
        // non-interactable, across all six children.
        host.Run("call TabContent.OpenTab 4");
        for (int i = 0; i < 6; i++)
        {
            Assert.Equal(i == 4, content.GetChild(i).gameObject.activeSelf);
            Assert.Equal(i != 4, buttons.GetChild(i).GetComponent<Button>().interactable);
        }
        Assert.True(content.Find("Stroke").gameObject.activeSelf);

        // Collapse hides the content by scaling it to zero rather than deactivating it, and makes
        // every tab button interactable again.
        host.Run("call TabContent.Collapse");
        Assert.Equal(Vector3.zero, content.localScale);
        Assert.All(Enumerable.Range(0, 6), i => Assert.True(buttons.GetChild(i).GetComponent<Button>().interactable));
        host.Run("call TabContent.ShowScanList false");
        Assert.Equal(Vector3.zero, Host.Find("ScanList").transform.localScale);
    }
}

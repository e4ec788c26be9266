// The start: a console program that does the engine's part. It builds the scene that the Unity
// project would hold (objects, names and references the scripts look up), runs the frame loop and
// turns commands (a script file or standard input) into what a user does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Gsplat;
using Michsky.MUIP;
using Obnelin;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Plays the engine's part. It wires every scene object the scripts expect, then turns each text
/// command into frames, input, reflected calls or field writes on those objects.
/// </summary>
public class Host
{
    /// <summary>
    /// Absolute path of the player root. The SOG export path is built under it.
    /// </summary>
    public readonly string Root;
    /// <summary>
    /// Set only by the quit command. Main stops reading input once it is true.
    /// </summary>
    public bool Quitted { get; private set; }

    /// <summary>
    /// Arguments are "--root DIR", "--module NAME=LINK" (repeatable) and a script path. Any other
    /// argument becomes the script, so the last one wins, and a trailing "--root" with no value
    /// also becomes the script. For example, "--root p --module DA3=x run.txt" gives root "p",
    /// modules ["DA3=x"] and script "run.txt".
    /// </summary>
    public static int Main(string[] args)
    {
        string root = "player", script = null;
        var modules = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
            else if (args[i] == "--module" && i + 1 < args.Length) modules.Add(args[++i]);
            else script = args[i];
        }
        var host = new Host(root, modules);
        TextReader input = script == null ? Console.In : new StreamReader(script);
        string line;
        while (!host.Quitted && (line = input.ReadLine()) != null) host.Execute(line);
        // Reaching the end of input without a quit command still runs the quit step, so
        // Engine.Quit is called before the program returns.
        if (!host.Quitted) host.Execute("quit");
        return 0;
    }

    /// <summary>Builds the scene under the player root and runs its first frame.</summary>
    public Host(string root, IEnumerable<string> modules = null)
    {
        // The root is made absolute before Engine.Reset. The first frame runs only after
        // BuildScene has assigned every reference, so components see a fully wired scene.
        Root = Path.GetFullPath(root);
        Engine.Reset(Root);
        BuildScene(modules ?? new string[0]);
        Engine.Frame();
    }

    // ---------------------------------------------------------------- scene

    static GameObject Make(string name, Transform parent, params Type[] components)
    {
        // Every object gets a RectTransform first, then the listed components. Passing false keeps
        // the local position and scale instead of the world ones.
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }
    /// <summary>
    /// Makes an object with one component and returns that component.
    /// </summary>
    static T Ui<T>(string name, Transform parent) where T : Component => Make(name, parent, typeof(T)).GetComponent<T>();
    /// <summary>
    /// The Slider sits on the same object as its SliderManager and becomes its mainSlider, which
    /// the slider command and Describe both read.
    /// </summary>
    static SliderManager SliderUi(string name, Transform parent, float min, float max, float value)
    {
        var s = Ui<SliderManager>(name, parent);
        s.mainSlider = s.gameObject.AddComponent<Slider>();
        // SetValueWithoutNotify sets the starting value without firing onValueChanged.
        s.mainSlider.minValue = min; s.mainSlider.maxValue = max; s.mainSlider.SetValueWithoutNotify(value);
        return s;
    }

    /// <summary>
    /// Child order and names matter here, because scripts and commands find objects by name.
    /// </summary>
    void BuildScene(IEnumerable<string> modules)
    {
        // Prefabs live under an inactive holder: not found by name, not updated.
        var prefabs = Make("Prefabs", null); prefabs.SetActive(false);
        var scanRow = Make("ScanRow", prefabs.transform, typeof(Button));
        Ui<TextMeshProUGUI>("ScanName", scanRow.transform);
        var lodRow = Make("LodRow", prefabs.transform, typeof(TextMeshProUGUI), typeof(LodInputBehaviour));
        Ui<TextMeshProUGUI>("LodName", lodRow.transform);
        var thumb = Ui<RawImage>("Thumbnail", prefabs.transform);
        thumb.gameObject.AddComponent<CameraThumbnail>();
        Make("StrokeFrame", thumb.transform);
        // Made without Make, so it has a plain Transform, and Describe prints its position.
        var cameraPrefab = new GameObject("CameraPose"); cameraPrefab.transform.SetParent(prefabs.transform, false);

        var canvas = Make("Canvas", null).transform;
        var view = Make("View", canvas);
        ((RectTransform)view.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        view.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);

        // Setup first: a first run has its install location before the working project is made.
        var install = Ui<TMP_InputField>("InstallLocation", canvas);
        var setup = Ui<WindowsContentManager>("Setup", canvas);
        setup.statusText = Ui<TextMeshProUGUI>("SetupStatus", setup.transform);
        setup.progressBar = Ui<ProgressBar>("SetupProgress", setup.transform);
        // Each module string is split at its first '=': "DA3=x" gives folderName "DA3" and link
        // "x", while "RAD" with no '=' gives an empty link.
        setup.modules = modules.Select(m => m.Split(new[] { '=' }, 2))
            .Select(p => new WindowsContentManager.ModuleData { folderName = p[0], link = p.Length > 1 ? p[1] : "" }).ToList();

        var watcher = Ui<QuestWatcherUI>("QuestWatcher", canvas);
        watcher.loadingBar = Ui<ProgressBar>("LoadingBar", canvas);
        watcher.capturePrefab = scanRow;
        watcher.content = Make("CaptureList", canvas).transform;
        setup.scanlist = watcher;

        var tabContent = Ui<TabsBehaviour>("TabContent", canvas);
        // Six tab panels and then a Stroke object, followed by six buttons and then another
        // Stroke, in this child order.
        for (int i = 0; i < 6; i++) Make("Tab" + i, tabContent.transform);
        Make("Stroke", tabContent.transform);
        var tabs = Make("Tabs", canvas);
        for (int i = 0; i < 6; i++) Ui<Button>("TabButton" + i, tabs.transform);
        Make("Stroke", tabs.transform);
        var automatic = tabContent.gameObject.AddComponent<AutomaticPipeline>();
        // ColmapRefiner reaches the pipeline through this component on TabContent, by calling
        // GameObject.Find("TabContent").
        tabContent.gameObject.AddComponent<WindowsFolderPicker>().automatic = automatic;

        var scanList = Make("ScanList", canvas);
        var project = Ui<ProjectManager>("Project", canvas);
        // The scan row prefab is shared with the QuestWatcher capture list.
        project.scanPrefab = scanRow; project.content = scanList.transform;

        var title = Ui<TextMeshProUGUI>("Title", canvas);
        var projectName = Ui<TMP_InputField>("ProjectName", canvas);
        var exporter = Ui<FolderExporter>("FolderExporter", canvas);
        exporter.Title = title;
        exporter.saveNotif = Ui<NotificationManager>("SaveNotification", canvas).gameObject;
        // The title is refreshed on every change to the project name, not only when editing ends.
        projectName.onValueChanged.AddListener(_ => exporter.RefreshTitle());

        var previewFrame = Make("PreviewFrame", canvas);
        var preview = Ui<RawImage>("Preview", previewFrame.transform);
        var timeline = Make("Timeline", canvas);
        var loader = Ui<ColmapLoader>("Loader", canvas);
        loader.showDatasetSample = (RectTransform)preview.transform;
        loader.pointCloudMaterial = new Material(Shader.Find("Custom/PointCloud"));
        loader.cameraPrefab = cameraPrefab;
        loader.scrollContent = (RectTransform)timeline.transform;
        loader.rawImagePrefab = thumb;

        var stats = Ui<StatsBehaviour>("Stats", canvas);
        stats.imagesCount = Ui<TextMeshProUGUI>("ImagesCount", stats.transform);
        stats.pointsCount = Ui<TextMeshProUGUI>("PointsCount", stats.transform);
        stats.FPSCount = Ui<TextMeshProUGUI>("FPSCount", stats.transform);

        // The MainCamera tag is what Camera.main looks up.
        var camObj = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        var orbit = camObj.AddComponent<PointCloudOrbit>();
        orbit.uiArea = (RectTransform)view.transform;

        // View settings: sliders wired as the scene wires them.
        var settings = Make("ViewSettings", canvas).transform;
        // Each slider gets its listener right after it is made, so the slider command reaches the
        // handler through onValueChanged.
        tabContent.pointsSize = SliderUi("PointSize", settings, 0.1f, 5f, 0.5f);
        tabContent.pointsSize.mainSlider.onValueChanged.AddListener(loader.setPointSize);
        tabContent.camerasSlider = SliderUi("CameraSize", settings, 0.1f, 10f, 0.5f);
        var sizeCamera = tabContent.camerasSlider.gameObject.AddComponent<SizeCamera>();
        tabContent.camerasSlider.mainSlider.onValueChanged.AddListener(_ => sizeCamera.OnValueChange());
        tabContent.OrbitSpeed = SliderUi("CaO", settings, 0.01f, 1f, 0.1f);
        tabContent.OrbitSpeed.mainSlider.onValueChanged.AddListener(_ => orbit.SetOrbitSpeed());
        tabContent.panSpeed = SliderUi("CaS", settings, 0.1f, 10f, 1f);
        tabContent.panSpeed.mainSlider.onValueChanged.AddListener(_ => orbit.SetPanSpeed());

        // Measurement.
        Make("Regle", canvas);
        var picker = Ui<GPUPicker>("Measure", canvas);
        picker.shader = new ComputeShader { name = "PointPicker" };
        picker.renderCamera = camObj.GetComponent<Camera>();
        picker.renderPanel = (RectTransform)view.transform;
        picker.loader = loader;
        picker.resultText = Ui<TextMeshProUGUI>("MeasureText", canvas);

        // Masking.
        Ui<TMP_InputField>("MaskPrompt", canvas);
        SliderUi("MaskDetection", canvas, 0f, 1f, 0.5f);
        Make("MaskOptions", canvas);
        var masker = Ui<SemanticMasker>("Masker", canvas);
        var batch = masker.gameObject.AddComponent<ColmapBatchMasker>();
        batch.project = project.gameObject;
        batch.globalStatusText = Ui<TextMeshProUGUI>("MaskGlobalStatus", masker.transform);
        batch.currentStatusText = Ui<TextMeshProUGUI>("MaskCurrentStatus", masker.transform);
        batch.globalProgressText = Ui<TextMeshProUGUI>("MaskProgress", masker.transform);
        // GameObject.Find works here because these objects were just made under the active Canvas.
        GameObject.Find("MaskPrompt").GetComponent<TMP_InputField>().onEndEdit.AddListener(_ => masker.SetPrompt());
        GameObject.Find("MaskDetection").GetComponent<SliderManager>().mainSlider.onValueChanged.AddListener(_ => masker.SetDetectionThreshold());

        Ui<ColmapRefiner>("Refiner", canvas);
        Make("RSSetPanel", canvas);
        Ui<RealityScanPathPicker>("RSPicker", canvas);

        // Splats, LODs and the web viewer.
        var lodList = Ui<LodListBehaviour>("LODList", canvas);
        lodList.LODPrefab = lodRow; lodList.content = lodList.transform;
        // The Splat object sits at the scene root and holds the renderer plus four components that
        // read from it.
        var splat = Make("Splat", null, typeof(GsplatRenderer), typeof(SogMultiLodExporter), typeof(RuntimeRadConverter), typeof(GsplatEditor), typeof(GsplatExporter));
        var renderer = splat.GetComponent<GsplatRenderer>();
        splat.GetComponent<SogMultiLodExporter>().sourceRenderer = renderer;
        splat.GetComponent<SogMultiLodExporter>().path = Path.Combine(Root, "export", "scan.sog");
        // The export folder is created up front so the SOG exporter can write into it.
        Directory.CreateDirectory(Path.Combine(Root, "export"));
        splat.GetComponent<GsplatEditor>().renderer = renderer;
        splat.GetComponent<GsplatEditor>().editorCamera = camObj.GetComponent<Camera>();
        splat.GetComponent<GsplatExporter>().renderer = renderer;
        Ui<SogStreamingPacker>("Packer", canvas);
        Ui<LocalGaussianServer>("WebServer", canvas);

        // VR.
        var rig = new GameObject("[BuildingBlock] Camera Rig");
        // The headset starts inactive under the rig, so only the inactive search in Find can reach
        // it by name.
        var headset = new GameObject("Headset"); headset.transform.SetParent(rig.transform); headset.SetActive(false);
        var vr = Ui<VRBehaviour>("VR", canvas);
        vr.gameObject.AddComponent<ButtonManager>();
        vr.headset = headset; vr.vrOn = new Sprite { name = "vrOn" }; vr.vrOff = new Sprite { name = "vrOff" };
        Ui<VRUpDown>("VRHeight", canvas);

        // Inspector tools.
        Make("Tools", null, typeof(ColmapAlignerRobust), typeof(ColmapFinalSequentialMerger), typeof(Point3DMerger), typeof(QRCodeGenerator), typeof(UpscalerTool));
    }

    // ---------------------------------------------------------------- commands

    /// <summary>Runs one command line; errors are printed and the host goes on.</summary>
    public void Execute(string line)
    {
        // Blank lines and lines starting with '#' are skipped. The command is the first word and
        // the rest is trimmed, so "slider  PointSize 2" gives cmd "slider" and rest "PointSize 2".
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        string[] parts = line.Split(new[] { ' ' }, 2);
        string cmd = parts[0], rest = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            // Most commands end with one or more frames. The set, mouse, dialog, splats and print
            // commands run none, so their effect shows on the next frame.
            switch (cmd)
            {
                case "frames": for (int i = int.Parse(rest); i > 0; i--) Engine.Frame(); break;
                // Measures real elapsed time and keeps running frames until it passes. A zero or
                // negative value runs no frame at all.
                case "wait": { var sw = System.Diagnostics.Stopwatch.StartNew(); while (sw.Elapsed.TotalSeconds < Num(rest)) Engine.Frame(); break; }
                case "call": Call(rest); break;
                case "set": Set(rest); break;
                // Setting value, not SetValueWithoutNotify, fires onValueChanged. So "slider
                // PointSize 2" calls loader.setPointSize(2) inside that frame. A SliderManager's
                // mainSlider is used before a plain Slider.
                case "slider": { var (obj, v) = Split2(rest); var g = Find(obj); var s = g.GetComponent<SliderManager>()?.mainSlider ?? g.GetComponent<Slider>(); Engine.Frame(() => s.value = Num(v)); break; }
                // The text is set first and onEndEdit is then called with it, as when the user
                // finishes editing.
                case "text": { var (obj, v) = Split2(rest); var f = Find(obj).GetComponent<TMP_InputField>(); Engine.Frame(() => { f.text = v; f.onEndEdit.Invoke(v); }); break; }
                // Press, frame, release, frame: the key is held for exactly one frame.
                case "key": { var k = Key(rest); Input.Press(k); Engine.Frame(); Input.Release(k); Engine.Frame(); break; }
                case "hold": Input.Press(Key(rest)); Engine.Frame(); break;
                case "release": Input.Release(Key(rest)); Engine.Frame(); break;
                // Only moves the pointer. Hover and click read this position later.
                case "mouse": { var (x, y) = Split2(rest); Input.MoveMouse(new Vector2(Num(x), Num(y))); break; }
                case "down": Input.Press(Button(rest)); Engine.Frame(); break;
                case "up": Input.Release(Button(rest)); Engine.Frame(); break;
                case "scroll": Input.Scroll(Num(rest)); Engine.Frame(); break;
                case "hover": Pointer(rest, "OnPointerEnter"); break;
                case "leave": Pointer(rest, "OnPointerExit"); break;
                case "click": Pointer(rest, "OnPointerClick"); break;
                // Stores an empty string for "cancel", otherwise the path made absolute against
                // the current directory.
                case "dialog": Environment.SetEnvironmentVariable("DIALOG_ANSWER", rest == "cancel" ? "" : Path.GetFullPath(rest)); break;
                case "splats": FillSplats(int.Parse(rest)); break;
                case "print": Console.WriteLine(Describe(Find(rest).transform, "")); break;
                case "quit": Engine.Quit(); Quitted = true; break;
                default: Console.WriteLine("Host error: unknown command '" + cmd + "'"); break;
            }
        }
        catch (Exception e)
        {
            // A method called through reflection wraps its exception in TargetInvocationException,
            // so the inner message is printed instead.
            Console.WriteLine("Host error: " + line + ": " + (e is TargetInvocationException t ? t.InnerException.Message : e.Message));
        }
    }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same whatever the machine's locale.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Splits at the first space only, so the second part may hold spaces. With no space, the
    /// second part is empty.
    /// </summary>
    static (string, string) Split2(string s)
    {
        var p = s.Split(new[] { ' ' }, 2);
        return (p[0], p.Length > 1 ? p[1] : "");
    }
    // OBJ.MEMBER [ARG]: the object's name may hold spaces ("Main Camera"), so the spec ends at the
    // first space after its first dot.
    static (string, string) SplitSpec(string s)
    {
        // For "Main Camera.enabled false", the first dot is at index 11 and the first space after
        // it is at 19, giving spec "Main Camera.enabled" and arg "false". With no dot, Math.Max
        // turns -1 into 0 and the first space splits.
        int sp = s.IndexOf(' ', Math.Max(0, s.IndexOf('.')));
        return sp < 0 ? (s, "") : (s.Substring(0, sp), s.Substring(sp + 1).Trim());
    }
    /// <summary>
    /// Case-insensitive enum names, so "space" gives KeyCode.Space.
    /// </summary>
    static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
    /// <summary>
    /// "right" or "1" gives Mouse1, "middle" or "2" gives Mouse2, and anything else gives the left
    /// button.
    /// </summary>
    static KeyCode Button(string s) => s == "right" || s == "1" ? KeyCode.Mouse1 : s == "middle" || s == "2" ? KeyCode.Mouse2 : KeyCode.Mouse0;

    /// <summary>An object by name: active ones first, then inactive ones.</summary>
    public static GameObject Find(string name)
    {
        // GameObject.Find sees only active objects. The fallback also searches inactive ones, such
        // as the prefabs and the headset, and takes the first exact name match. Duplicate names
        // such as "Stroke" resolve to whichever comes first.
        var go = GameObject.Find(name) ?? UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
        if (go == null) throw new ArgumentException("no object named '" + name + "'");
        return go;
    }

    static (GameObject, string) Target(string spec)
    {
        // The split is at the last dot, so names like "a.b.Member" keep "a.b" as the object. A dot
        // at index 0 or no dot at all is rejected.
        int dot = spec.LastIndexOf('.');
        if (dot <= 0) throw new ArgumentException("expected OBJ.MEMBER, got '" + spec + "'");
        return (Find(spec.Substring(0, dot)), spec.Substring(dot + 1));
    }

    void Call(string rest)
    {
        var (spec, arg) = SplitSpec(rest);
        var (go, method) = Target(spec);
        // Components are searched in order. The first instance method of any visibility with that
        // name is used, provided it takes no parameter when there is no argument, or one parameter
        // otherwise. The argument is converted to that parameter's type and the call runs inside a
        // frame.
        foreach (var c in go.GetComponents<Component>())
        {
            var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == (arg == "" ? 0 : 1));
            if (m == null) continue;
            object[] args = arg == "" ? new object[0] : new[] { Convert(arg, m.GetParameters()[0].ParameterType) };
            Engine.Frame(() => m.Invoke(c, args));
            return;
        }
        throw new ArgumentException("no component of '" + go.name + "' has " + method + (arg == "" ? "()" : "(arg)"));
    }

    void Set(string rest)
    {
        var (spec, value) = SplitSpec(rest);
        var (go, member) = Target(spec);
        foreach (var c in go.GetComponents<Component>())
        {
            // For each component, a field of any visibility is tried before a public writable
            // property. The value is written right away, outside any frame.
            var f = c.GetType().GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) { f.SetValue(c, Convert(value, f.FieldType)); return; }
            var p = c.GetType().GetProperty(member, BindingFlags.Instance | BindingFlags.Public);
            if (p != null && p.CanWrite) { p.SetValue(c, Convert(value, p.PropertyType)); return; }
        }
        throw new ArgumentException("no component of '" + go.name + "' has " + member);
    }

    /// <summary>
    /// For example, "a;;b" becomes ["a", "b"] for a List&lt;string&gt;, "fast" matches an enum
    /// value case-insensitively, and "1.5" becomes a float through ChangeType with the invariant
    /// culture.
    /// </summary>
    static object Convert(string v, Type t)
    {
        if (t == typeof(string)) return v;
        if (t.IsEnum) return Enum.Parse(t, v, true);
        if (t == typeof(List<string>)) return v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (t == typeof(Texture2D)) { var tex = new Texture2D(2, 2); tex.LoadImage(File.ReadAllBytes(v)); return tex; } // an image asset dropped on the field
        return System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
    }

    void Pointer(string name, string handler)
    {
        var go = Find(name);
        // The event takes the mouse position from before the frame runs.
        var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
        Engine.Frame(() =>
        {
            foreach (var c in go.GetComponents<Component>())
            {
                var m = c.GetType().GetMethod(handler, new[] { typeof(PointerEventData) });
                // The handler is called only when some interface of the component declares a
                // method with that name, as the pointer handler interfaces do. A public method
                // with the same name alone is not enough.
                if (m != null && c.GetType().GetInterfaces().Any(i => i.GetMethod(handler) != null)) m.Invoke(c, new object[] { data });
            }
            // A click also invokes any Button's onClick listeners directly, such as the AddScan
            // listener on the capture rows.
            if (handler == "OnPointerClick") go.GetComponent<Button>()?.onClick.Invoke();
        });
    }

    /// <summary>What importing a splat asset does: fills the renderer with N varied splats.</summary>
    static void FillSplats(int n)
    {
        // The fixed seed gives the same splats for the same count on every run. With n = 0, the
        // arrays are empty and the count is 0.
        var r = UnityEngine.Object.FindObjectOfType<GsplatRenderer>();
        var rnd = new System.Random(1234);
        float F(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
        var pos = new Vector3[n]; var col = new Vector4[n]; var scl = new Vector3[n]; var rot = new Vector4[n];
        for (int i = 0; i < n; i++)
        {
            pos[i] = new Vector3(F(-2, 2), F(-2, 2), F(-2, 2));
            // Colour xyz lies in -1.5..1.5 and opacity w in 0.05..1.
            col[i] = new Vector4(F(-1.5f, 1.5f), F(-1.5f, 1.5f), F(-1.5f, 1.5f), F(0.05f, 1f));
            scl[i] = new Vector3(F(0.005f, 0.1f), F(0.005f, 0.1f), F(0.005f, 0.1f));
            var q = Quaternion.Euler(F(0, 360), F(0, 360), F(0, 360));
            // The quaternion from random Euler angles is stored as x, y, z, w.
            rot[i] = new Vector4(q.x, q.y, q.z, q.w);
        }
        r.UpdateRuntimeData(pos, col, scl, rot, (uint)n);
    }

    /// <summary>
    /// At most three decimals with the invariant culture, so (1, 0.5, 0) prints as "(1, 0.5, 0)".
    /// </summary>
    static string F3(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);

    /// <summary>The object's state: active, scale, texts, slider, children.</summary>
    public static string Describe(Transform t, string indent)
    {
        var g = t.gameObject;
        var s = $"{indent}{g.name} active={g.activeInHierarchy} scale={F3(t.localScale)}";
        // UI objects show only their scale, while plain Transforms also show their world position.
        if (!(t is RectTransform)) s += " position=" + F3(t.position);
        var text = g.GetComponent<TMP_Text>(); if (text != null) s += $" text=\"{text.text}\"";
        var input = g.GetComponent<TMP_InputField>(); if (input != null) s += $" input=\"{input.text}\"";
        var slider = g.GetComponent<SliderManager>()?.mainSlider ?? g.GetComponent<Slider>();
        if (slider != null) s += " slider=" + slider.value.ToString(CultureInfo.InvariantCulture);
        var button = g.GetComponent<UnityEngine.UI.Button>(); if (button != null) s += " interactable=" + button.interactable;
        var bar = g.GetComponent<ProgressBar>(); if (bar != null) s += " percent=" + bar.currentPercent.ToString("0.#", CultureInfo.InvariantCulture);
        var raw = g.GetComponent<RawImage>(); if (raw != null && raw.texture != null) s += $" texture={raw.texture.width}x{raw.texture.height}";
        // Each level adds two spaces to the indent. Children are expanded at indents of 0, 2 and
        // 4, so an object at indent 6 is printed without its children, which limits output to
        // three levels below the named object.
        if (indent.Length > 4) return s;
        foreach (Transform c in t) s += "\n" + Describe(c, indent + "  ");
        return s;
    }
}

/*
 * Cuts out the parts of a texture that match comma-separated text prompts, using three ONNX
 * networks run through Inference Engine workers. InitializeEngine loads the tokenizer and the
 * vision encoder, text encoder and decoder, each on its own chosen backend. ApplyMasking encodes
 * the image once, then for each prompt encodes the text, runs the decoder on the shared image
 * features, and merges the masks into one 288×288 score grid by per-pixel maximum.
 * GenerateMaskedTexture resamples that grid to the image size and keeps or clears each pixel. Any
 * runtime failure releases all workers, so the next ApplyMasking call reinitializes from scratch.
 */
using UnityEngine;
using UnityEngine.UI;
using Unity.InferenceEngine;
using System.IO;
using System.Linq;
using System;
using TMPro;
using Michsky.MUIP;

public class SemanticMasker : MonoBehaviour
{
    [Header("SAM 3 Models")]
    public string visionEncoderFileName = "vision-encoder-fp16.onnx";
    public string textEncoderFileName = "text-encoder-fp16.onnx";
    public string decoderFileName = "decoder-fp16.onnx";

    [Header("SAM Settings")]
    public string prompt = "people"; 
    public bool selectAllInstances = true;
    
    [Range(-5f, 5f)] 
    public float detectionThreshold = 0;
    /// <summary>
    /// When false, pixels the model detects are kept; when true, only the undetected pixels are
    /// kept.
    /// </summary>
    public bool invertMask = false;

    [Header("Hardware")]
    [Tooltip("Mettre sur CPU pour économiser la VRAM (plus lent).")]
    public BackendType visionEncoderDevice = BackendType.GPUCompute;
    public BackendType textEncoderDevice = BackendType.GPUCompute; 
    public BackendType visionDecoderDevice = BackendType.GPUCompute;

    private Worker _visionWorker;
    private Worker _textWorker;
    private Worker _decoderWorker;
    private SimpleBPETokenizer _tokenizer;

    /// <summary>
    /// False after ReleaseMemory or a failed load, which makes ApplyMasking retry InitializeEngine.
    /// </summary>
    private bool _isInitialized = false;

    /// <summary>
    /// Side length of the square image fed to the vision encoder; both input paths resize to it.
    /// </summary>
    private const int SAM_INPUT_SIZE = 1008;
    /// <summary>
    /// Side length of each decoded mask; the decoder output is read as consecutive blocks of 288 ×
    /// 288 = 82,944 values.
    /// </summary>
    private const int MASK_RES = 288;

    void Start()
    {
    }
	
	/// <summary>
	/// Inverted: a true argument means keep the detected regions, so invertMask becomes false.
	/// </summary>
	public void ChangeMaskMode(bool isMask) { invertMask = !isMask; }
	public void ChangeSelectAll(bool selAll) { selectAllInstances = selAll; }
	public void SetPrompt() { prompt = GameObject.Find("MaskPrompt").GetComponent<TMP_InputField>().text; }
	
	public void SetDetectionThreshold()
	{
		Slider detSlider = GameObject.Find("MaskDetection")?.GetComponent<SliderManager>()?.mainSlider;
		// Maps a slider value of 0..1 onto -3..3: 0.5 gives 0 and 0.75 gives 1.5. Lerp clamps
		// values outside 0..1.
		if (detSlider != null) { detectionThreshold = Mathf.Lerp(-3f, 3f, detSlider.value); }
	}
    
	/// <summary>
	/// Frees all three workers and clears the initialized flag; the tokenizer is kept until the
	/// next initialization replaces it.
	/// </summary>
	public void ReleaseMemory()
    {
        _visionWorker?.Dispose(); _visionWorker = null;
        _textWorker?.Dispose(); _textWorker = null;
        _decoderWorker?.Dispose(); _decoderWorker = null;
        _isInitialized = false;
        Resources.UnloadUnusedAssets();
        GC.Collect();
    }
	
	/// <summary>
	/// Switches all three networks together; the choice takes effect only when InitializeEngine
	/// next creates the workers.
	/// </summary>
	public void SetHBackTypeVE(bool isGPU)
	{
		if (isGPU) { visionEncoderDevice = BackendType.GPUCompute; textEncoderDevice = BackendType.GPUCompute; visionDecoderDevice = BackendType.GPUCompute;}
		else { visionEncoderDevice = BackendType.CPU; visionDecoderDevice = BackendType.CPU; textEncoderDevice = BackendType.CPU; }
	}

    public void InitializeEngine()
    {
        // Disposes any existing workers first, so backends chosen since the last load take effect.
        if (_isInitialized) ReleaseMemory();

        try
        {
            _tokenizer = new SimpleBPETokenizer();
            string streamingFolder = Application.streamingAssetsPath;
            // Load reports its own errors and leaves the tokenizer not ready; Encode then returns
            // all-zero ids rather than throwing here.
            _tokenizer.Load(Path.Combine(streamingFolder, "vocab.json"), Path.Combine(streamingFolder, "merges.txt"));

            // On pointe vers le NOUVEAU dossier SAM3
            string modelsFolder = Path.Combine(PlayerPrefs.GetString("InstallLocation"), "SplataraScanModules/SAM3");
			string vEncPath = Path.Combine(modelsFolder, visionEncoderFileName);
			string tEncPath = Path.Combine(modelsFolder, textEncoderFileName);
			string decPath = Path.Combine(modelsFolder, decoderFileName);
			
			// If any model is missing, the method returns with no workers and the flag false, so
			// ApplyMasking falls back to the original texture.
			if (!File.Exists(vEncPath) || !File.Exists(tEncPath) || !File.Exists(decPath)) {
				Debug.LogError("[SAM] Les modèles IA ne sont pas téléchargés sur l'appareil !" + vEncPath); 
				return; 
			}
			
			_visionWorker = new Worker(ModelLoader.Load(vEncPath), visionEncoderDevice);
            _textWorker = new Worker(ModelLoader.Load(tEncPath), textEncoderDevice);
            _decoderWorker = new Worker(ModelLoader.Load(decPath), visionDecoderDevice);
            _isInitialized = true;
            Debug.Log("[SAM] Moteur IA initialisé avec succès depuis le stockage local.");
        }
        catch (Exception e) { Debug.LogError("[SAM Init Error] " + e.Message); ReleaseMemory(); }
    }

    public Texture2D ApplyMasking(Texture2D originalTexture)
    {
        // Initializes lazily on first use, or after a failure has released the workers.
        if (!_isInitialized || _visionWorker == null) InitializeEngine();
        if (_visionWorker == null) return originalTexture;

        Tensor<float> inputTensor = null;
        try
        {
            // "people, car" gives two prompts. Empty pieces between commas are removed, but a
            // piece of only spaces survives as an empty string.
            string[] prompts = prompt.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();

            // --- VISION ENCODER ---
			if (visionEncoderDevice == BackendType.CPU)
			{
				// The CPU path fills the tensor itself with bilinear resizing; the GPU path lets
				// TextureConverter resize into a preallocated tensor.
				inputTensor = ConvertTextureToCpuTensor(originalTexture, SAM_INPUT_SIZE);
			}
			else
			{
				inputTensor = new Tensor<float>(new TensorShape(1, 3, SAM_INPUT_SIZE, SAM_INPUT_SIZE), true);
				TextureTransform transform = new TextureTransform().SetDimensions(SAM_INPUT_SIZE, SAM_INPUT_SIZE, -1).SetTensorLayout(TensorLayout.NCHW);
				TextureConverter.ToTensor(originalTexture, inputTensor, transform);
			}

            _visionWorker.SetInput("images", inputTensor);
            _visionWorker.Schedule();

            // The image is encoded once per call, and these features are reused as decoder inputs
            // for every prompt.
            var fpn0 = _visionWorker.PeekOutput("fpn_feat_0"); 
			var fpn1 = _visionWorker.PeekOutput("fpn_feat_1");
            var fpn2 = _visionWorker.PeekOutput("fpn_feat_2"); 
			var pos2 = _visionWorker.PeekOutput("fpn_pos_2");

			float[] accumulatedMasks = new float[MASK_RES * MASK_RES];
            // Starting at -100 keeps a pixel below the zero cut-off unless some accepted mask
            // scores it positive. With no prompts or no accepted instance, every pixel counts as
            // undetected.
            for (int i = 0; i < accumulatedMasks.Length; i++) accumulatedMasks[i] = -100f;

            foreach (string currentPrompt in prompts)
            {
                // The text encoder takes exactly 32 ids, and zero ids are padding.
                int[] tokens = _tokenizer.Encode(currentPrompt, 32);
                // The attention mask is 1 for real tokens and 0 for padding: ids [start, a, b,
                // end, 0, …] give [1, 1, 1, 1, 0, …].
                int[] mask = tokens.Select(x => x == 0 ? 0 : 1).ToArray();

                using (var tIds = new Tensor<int>(new TensorShape(1, 32), tokens))
                using (var tMask = new Tensor<int>(new TensorShape(1, 32), mask))
                {
                    _textWorker.SetInput("input_ids", tIds);
                    _textWorker.SetInput("attention_mask", tMask);
                    _textWorker.Schedule();

                    // The decoder is rerun for each prompt, with the same image features and this
                    // prompt's text features.
                    var textFeats = _textWorker.PeekOutput("text_features");
                    var textMask = _textWorker.PeekOutput("text_mask");

                    // --- DECODER ---
                    _decoderWorker.SetInput("fpn_feat_0", fpn0); 
					_decoderWorker.SetInput("fpn_feat_1", fpn1);
                    _decoderWorker.SetInput("fpn_feat_2", fpn2); 
					_decoderWorker.SetInput("fpn_pos_2", pos2);
                    _decoderWorker.SetInput("prompt_features", textFeats); 
					_decoderWorker.SetInput("prompt_mask", textMask);
                    _decoderWorker.Schedule();

					// Les sorties lues par PeekOutput appartiennent au worker : on ne les libère pas.
					var pMasks = _decoderWorker.PeekOutput("pred_masks") as Tensor<float>;
                    var pLogits = _decoderWorker.PeekOutput("pred_logits") as Tensor<float>;
                    float[] logits = pLogits.DownloadToArray();
                    float[] masksData = pMasks.DownloadToArray();
                    // Merges this prompt's accepted masks into the shared grid by per-pixel
                    // maximum, so the prompts combine as a union.
                    AccumulateMasks(logits, masksData, accumulatedMasks);
                }
            }
            // Resamples the merged grid to the original size; GetPixels there needs a CPU-readable
            // texture.
            return GenerateMaskedTexture(originalTexture, accumulatedMasks);
        }
        catch (Exception e)
        {
            Debug.LogError("[SAM Runtime Error] " + e.Message);
            // Dropping all workers on any runtime error forces a full reload on the next call, and
            // the caller gets the unmodified texture.
            ReleaseMemory();
            return originalTexture;
        }
        finally
        {
            // Only the input tensor is owned here, and it is freed on success and on failure
            // alike.
            inputTensor?.Dispose();
        }
    }

	/// <summary>
	/// Builds a 1×3×size×size planar tensor: all red values, then all green, then all blue, each in
	/// row-major order.
	/// </summary>
	private Tensor<float> ConvertTextureToCpuTensor(Texture2D source, int targetSize)
    {
        Color[] pixels = source.GetPixels();
        int w = source.width; int h = source.height;
        float[] floatData = new float[3 * targetSize * targetSize];
        int channelSize = targetSize * targetSize; 
        
        for (int y = 0; y < targetSize; ++y) {
            // Dividing by size - 1 maps the first and last output rows and columns exactly onto
            // the source edges.
            float v = (float)y / (targetSize - 1);
            for (int x = 0; x < targetSize; ++x) {
                float u = (float)x / (targetSize - 1);
                Color pixel = SampleColorBilinear(pixels, w, h, u, v);
                int i = (y * targetSize) + x;
                floatData[i] = pixel.r; 
				floatData[channelSize + i] = pixel.g; 
				floatData[2 * channelSize + i] = pixel.b;
            }
        }
        return new Tensor<float>(new TensorShape(1, 3, targetSize, targetSize), floatData);
    }

    /// <summary>
    /// Bilinear colour lookup with u and v in 0..1. v is flipped because GetPixels starts at the
    /// bottom row, so v = 0 reads the top row of the texture.
    /// </summary>
    private Color SampleColorBilinear(Color[] pixels, int w, int h, float u, float v)
    {
        float px = u * (w - 1); float py = (1f - v) * (h - 1);
        int x0 = Mathf.FloorToInt(px); int y0 = Mathf.FloorToInt(py);
        // Clamping x1 and y1 keeps the right and top edges in range: at u = 1, x0 = x1 = w - 1 and
        // fx = 0.
        int x1 = Mathf.Min(x0 + 1, w - 1); int y1 = Mathf.Min(y0 + 1, h - 1);
        float fx = px - x0; float fy = py - y0;
        Color c00 = pixels[y0 * w + x0]; Color c10 = pixels[y0 * w + x1];
        Color c01 = pixels[y1 * w + x0]; Color c11 = pixels[y1 * w + x1];
        return Color.Lerp(Color.Lerp(c00, c10, fx), Color.Lerp(c01, c11, fx), fy);
    }

    /// <summary>
    /// Reads 200 query logits and treats masksData as 200 consecutive 288×288 blocks, so query i
    /// starts at i × 82,944.
    /// </summary>
    private void AccumulateMasks(float[] logits, float[] masksData, float[] accum)
    {
        if (selectAllInstances)
        {
            for (int i = 0; i < 200; i++)
            {
                // Keeps every query whose logit exceeds the threshold; if none does, this prompt
                // adds nothing.
                if (logits[i] > detectionThreshold)
                {
                    int offset = i * (MASK_RES * MASK_RES);
                    for (int j = 0; j < accum.Length; j++) accum[j] = Mathf.Max(accum[j], masksData[offset + j]);
                }
            }
        }
        else
        {
            // Single-instance mode takes the highest-scoring query even when its logit is below
            // detectionThreshold.
            float best = float.MinValue; 
			int idx = 0;
            for (int i = 0; i < 200; i++) if (logits[i] > best) { best = logits[i]; idx = i; }
            int off = idx * (MASK_RES * MASK_RES);
            for (int j = 0; j < accum.Length; j++) accum[j] = Mathf.Max(accum[j], masksData[off + j]);
        }
    }

    /// <summary>
    /// Builds a new RGBA32 texture the size of the original. Kept pixels copy the source colour
    /// with alpha 1, and the rest become transparent white.
    /// </summary>
    private Texture2D GenerateMaskedTexture(Texture2D original, float[] maskData)
    {
        int w = original.width; int h = original.height;
        Texture2D output = new Texture2D(w, h, TextureFormat.RGBA32, false);
        Color[] origPixels = original.GetPixels();
        Color[] outPixels = new Color[w * h];
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                // Dividing by w and h rather than w - 1 and h - 1 means the last column samples at
                // u = (w - 1) / w, not exactly 1.
                float u = (float)x / w; float v = (float)y / h;
                float val = SampleBilinearFloat(maskData, MASK_RES, MASK_RES, u, v);
                int i = (y * w) + x;
                bool isMasked = (val > 0f);
                // A positive score counts as detected. The pixel is kept when its state matches
                // the mode: detected pixels normally, undetected ones when invertMask is set.
                if ((invertMask && !isMasked) || (!invertMask && isMasked)) {
                    Color c = origPixels[i]; c.a = 1f; outPixels[i] = c;
                } else outPixels[i] = new Color(1, 1, 1, 0);
            }
        }
        output.SetPixels(outPixels); output.Apply();
        return output;
    }
	
	public void ForceResetEngine()
	{
		Debug.Log("[SAM] Force Reset Engine : Nettoyage complet...");
		ReleaseMemory(); // Libère memoire
		InitializeEngine(); // Reinitialise les moteurs
	}

    /// <summary>
    /// Uses the same bilinear scheme over a row-major float grid. The flipped v turns bottom-up
    /// texture rows into top-down mask rows, so y = 0 reads mask row 287.
    /// </summary>
    private float SampleBilinearFloat(float[] data, int w, int h, float u, float v) {
        float px = u * (w - 1); float py = (1f - v) * (h - 1);
        int x0 = Mathf.FloorToInt(px); int y0 = Mathf.FloorToInt(py);
        int x1 = Mathf.Min(x0 + 1, w - 1); int y1 = Mathf.Min(y0 + 1, h - 1);
        float fx = px - x0; float fy = py - y0;
        return Mathf.Lerp(Mathf.Lerp(data[y0 * w + x0], data[y0 * w + x1], fx), Mathf.Lerp(data[y1 * w + x0], data[y1 * w + x1], fx), fy);
    }

    /// <summary>
    /// Frees the workers when the component is destroyed.
    /// </summary>
    void OnDestroy() { ReleaseMemory(); }
}

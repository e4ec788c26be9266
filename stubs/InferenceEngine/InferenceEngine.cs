// Stand-in for Unity's Inference Engine package (Unity.InferenceEngine, formerly Sentis): it
// runs ONNX models on ONNX Runtime's CPU execution provider (NuGet Microsoft.ML.OnnxRuntime),
// whatever BackendType is asked for. Only the members that SemanticMasker uses are here.
// Tensors live in managed arrays: a tensor read with PeekOutput is a copy that stays valid after
// the worker runs again or is disposed, so it can be fed to another worker as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using UnityEngine;

namespace Unity.InferenceEngine
{
    /// <summary>Where Unity would run a model. Every value runs on ONNX Runtime's CPU here.</summary>
    public enum BackendType
    {
        GPUCompute = 1,
        CPU = 2,
    }

    /// <summary>Memory order of an image tensor.</summary>
    public enum TensorLayout
    {
        NCHW = 1,
    }

    /// <summary>The dimensions of a tensor, outermost first.</summary>
    public struct TensorShape
    {
        private readonly int[] _dims;

        public TensorShape(params int[] dims)
        {
            if (dims == null) throw new ArgumentNullException(nameof(dims));
            foreach (int d in dims)
                if (d < 0) throw new ArgumentException("TensorShape dimensions must not be negative: " + string.Join(", ", dims));
            _dims = (int[])dims.Clone();
        }

        public int rank => _dims?.Length ?? 0;

        /// <summary>The number of elements: the product of the dimensions (1 for a scalar).</summary>
        public int length
        {
            get
            {
                long n = 1;
                if (_dims != null) foreach (int d in _dims) n *= d;
                if (n > int.MaxValue) throw new OverflowException("Tensor too large: " + this);
                return (int)n;
            }
        }

        public int this[int axis] => _dims[axis < 0 ? axis + rank : axis];

        public int[] ToArray() => _dims == null ? new int[0] : (int[])_dims.Clone();

        internal long[] ToLongArray() => ToArray().Select(d => (long)d).ToArray();

        public override string ToString() => "(" + string.Join(", ", ToArray()) + ")";
    }

    /// <summary>A tensor whose elements are held in a managed array.</summary>
    public abstract class Tensor : IDisposable
    {
        private TensorShape _shape;
        protected bool disposed;

        protected Tensor(TensorShape shape) { _shape = shape; }

        public TensorShape shape => _shape;

        public virtual void Dispose() { disposed = true; }

        internal bool isDisposed => disposed;

        /// <summary>The elements as float, int, long or Float16, for the element type a model
        /// input declares. A new array unless the type is the tensor's own.</summary>
        internal abstract Array ElementsAs(TensorElementType type, string inputName);

        protected void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(GetType().Name, "The tensor was disposed.");
        }
    }

    /// <summary>A tensor of float or int elements, as in Unity.</summary>
    public class Tensor<T> : Tensor where T : unmanaged
    {
        private T[] _data;

        public Tensor(TensorShape shape, bool clearOnInit = true) : base(shape)
        {
            CheckElementType();
            _data = new T[shape.length];
        }

        /// <summary>Copies the first shape.length elements of data.</summary>
        public Tensor(TensorShape shape, T[] data) : base(shape)
        {
            CheckElementType();
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length < shape.length)
                throw new ArgumentException($"Tensor data has {data.Length} elements, shape {shape} needs {shape.length}.");
            _data = new T[shape.length];
            Array.Copy(data, _data, _data.Length);
        }

        // Takes ownership of data, without copying it.
        internal Tensor(TensorShape shape, T[] data, bool own) : base(shape) { _data = data; }

        /// <summary>A copy of the elements, in row-major order.</summary>
        public T[] DownloadToArray()
        {
            ThrowIfDisposed();
            return (T[])_data.Clone();
        }

        /// <summary>The tensor's own array, for TextureConverter and tests; not a copy.</summary>
        internal T[] Data { get { ThrowIfDisposed(); return _data; } }

        public override void Dispose()
        {
            base.Dispose();
            _data = null;
        }

        internal override Array ElementsAs(TensorElementType type, string inputName)
        {
            ThrowIfDisposed();
            if (_data is float[] f)
            {
                switch (type)
                {
                    case TensorElementType.Float: return f;
                    case TensorElementType.Float16: return f.Select(v => (Float16)v).ToArray();
                    case TensorElementType.Double: return f.Select(v => (double)v).ToArray();
                    case TensorElementType.Int64: return f.Select(v => (long)v).ToArray();
                    case TensorElementType.Int32: return f.Select(v => (int)v).ToArray();
                    case TensorElementType.Bool: return f.Select(v => v != 0f).ToArray();
                }
            }
            else if (_data is int[] n)
            {
                switch (type)
                {
                    case TensorElementType.Int64: return n.Select(v => (long)v).ToArray();
                    case TensorElementType.Int32: return n;
                    case TensorElementType.Float: return n.Select(v => (float)v).ToArray();
                    case TensorElementType.Float16: return n.Select(v => (Float16)(float)v).ToArray();
                    case TensorElementType.Double: return n.Select(v => (double)v).ToArray();
                    case TensorElementType.Bool: return n.Select(v => v != 0).ToArray();
                }
            }
            throw new NotSupportedException($"Cannot feed a Tensor<{typeof(T).Name}> to model input '{inputName}' of type {type}.");
        }

        private static void CheckElementType()
        {
            if (typeof(T) != typeof(float) && typeof(T) != typeof(int))
                throw new NotSupportedException("Tensor<" + typeof(T).Name + ">: only float and int tensors exist.");
        }
    }

    /// <summary>A model file, read by a Worker.</summary>
    public class Model
    {
        internal readonly string path;

        internal Model(string path) { this.path = path; }
    }

    public static class ModelLoader
    {
        /// <summary>Checks that the file exists; the ONNX file itself is read by each Worker.</summary>
        public static Model Load(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("Model file not found: " + full, full);
            return new Model(full);
        }
    }

    /// <summary>Runs one model with ONNX Runtime on the CPU.</summary>
    public class Worker : IDisposable
    {
        private InferenceSession _session;
        private readonly Dictionary<string, Tensor> _inputs = new Dictionary<string, Tensor>();
        // Outputs of the last Schedule, kept in ONNX Runtime's memory and copied on first peek.
        private Dictionary<string, OrtValue> _outputs = new Dictionary<string, OrtValue>();
        private IDisposable _outputOwner;
        private readonly Dictionary<string, Tensor> _peeked = new Dictionary<string, Tensor>();

        public Worker(Model model, BackendType backendType)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            using (var options = new SessionOptions())
            {
                options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                _session = new InferenceSession(model.path, options);
            }
        }

        /// <summary>Sets an input by name; the tensor is read when Schedule runs. Names that the
        /// model does not declare are ignored at Schedule.</summary>
        public void SetInput(string name, Tensor input)
        {
            ThrowIfDisposed();
            if (name == null) throw new ArgumentNullException(nameof(name));
            _inputs[name] = input ?? throw new ArgumentNullException(nameof(input));
        }

        /// <summary>Runs the model now, on the inputs set so far.</summary>
        public void Schedule()
        {
            ThrowIfDisposed();
            ReleaseOutputs();

            var names = new List<string>();
            var values = new List<OrtValue>();
            try
            {
                foreach (var kv in _session.InputMetadata)
                {
                    if (!_inputs.TryGetValue(kv.Key, out Tensor t))
                        throw new InvalidOperationException($"Model input '{kv.Key}' was not set.");
                    names.Add(kv.Key);
                    values.Add(ToOrtValue(t, kv.Key, kv.Value));
                }
                var outputNames = _session.OutputMetadata.Keys.ToList();
                using (var runOptions = new RunOptions())
                {
                    var results = _session.Run(runOptions, names, values, outputNames);
                    _outputOwner = results;
                    int i = 0;
                    foreach (OrtValue v in results) _outputs[outputNames[i++]] = v;
                }
            }
            finally
            {
                foreach (var v in values) v.Dispose();
            }
        }

        /// <summary>An output of the last Schedule: a Tensor&lt;float&gt; for float, float16 and
        /// double outputs, a Tensor&lt;int&gt; for integer and bool outputs. It keeps its values
        /// after the worker runs again.</summary>
        public Tensor PeekOutput(string name)
        {
            ThrowIfDisposed();
            if (_peeked.TryGetValue(name, out Tensor cached) && !cached.isDisposed) return cached;
            if (!_outputs.TryGetValue(name, out OrtValue value))
            {
                if (_session.OutputMetadata.ContainsKey(name))
                    throw new InvalidOperationException($"Output '{name}' is not available: call Schedule first.");
                throw new ArgumentException($"The model has no output '{name}'.", nameof(name));
            }
            Tensor t = FromOrtValue(value, name);
            _peeked[name] = t;
            return t;
        }

        public void Dispose()
        {
            if (_session == null) return;
            ReleaseOutputs();
            _inputs.Clear();
            _session.Dispose();
            _session = null;
        }

        private void ReleaseOutputs()
        {
            _peeked.Clear();
            _outputs.Clear();
            _outputOwner?.Dispose();
            _outputOwner = null;
        }

        private void ThrowIfDisposed()
        {
            if (_session == null) throw new ObjectDisposedException(nameof(Worker));
        }

        private static OrtValue ToOrtValue(Tensor t, string name, NodeMetadata meta)
        {
            if (!meta.IsTensor) throw new NotSupportedException($"Model input '{name}' is not a tensor.");
            long[] shape = t.shape.ToLongArray();
            int[] declared = meta.Dimensions;
            if (declared != null && declared.Length != shape.Length)
                throw new ArgumentException($"Input '{name}' has shape {t.shape}, the model expects rank {declared.Length}.");
            Array data = t.ElementsAs(meta.ElementDataType, name);
            switch (data)
            {
                case float[] a: return OrtValue.CreateTensorValueFromMemory(a, shape);
                case int[] a: return OrtValue.CreateTensorValueFromMemory(a, shape);
                case long[] a: return OrtValue.CreateTensorValueFromMemory(a, shape);
                case double[] a: return OrtValue.CreateTensorValueFromMemory(a, shape);
                case bool[] a: return OrtValue.CreateTensorValueFromMemory(a, shape);
                case Float16[] a: return OrtValue.CreateTensorValueFromMemory(a, shape);
            }
            throw new NotSupportedException($"Model input '{name}': unsupported element type {meta.ElementDataType}.");
        }

        private static Tensor FromOrtValue(OrtValue v, string name)
        {
            var info = v.GetTensorTypeAndShape();
            var shape = new TensorShape(info.Shape.Select(d => checked((int)d)).ToArray());
            switch (info.ElementDataType)
            {
                case TensorElementType.Float:
                    return new Tensor<float>(shape, v.GetTensorDataAsSpan<float>().ToArray(), true);
                case TensorElementType.Float16:
                {
                    var src = v.GetTensorDataAsSpan<Float16>();
                    var dst = new float[src.Length];
                    for (int i = 0; i < dst.Length; i++) dst[i] = (float)src[i];
                    return new Tensor<float>(shape, dst, true);
                }
                case TensorElementType.Double:
                {
                    var src = v.GetTensorDataAsSpan<double>();
                    var dst = new float[src.Length];
                    for (int i = 0; i < dst.Length; i++) dst[i] = (float)src[i];
                    return new Tensor<float>(shape, dst, true);
                }
                case TensorElementType.Int32:
                    return new Tensor<int>(shape, v.GetTensorDataAsSpan<int>().ToArray(), true);
                case TensorElementType.Int64:
                {
                    var src = v.GetTensorDataAsSpan<long>();
                    var dst = new int[src.Length];
                    for (int i = 0; i < dst.Length; i++) dst[i] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, src[i]));
                    return new Tensor<int>(shape, dst, true);
                }
                case TensorElementType.Bool:
                {
                    var src = v.GetTensorDataAsSpan<bool>();
                    var dst = new int[src.Length];
                    for (int i = 0; i < dst.Length; i++) dst[i] = src[i] ? 1 : 0;
                    return new Tensor<int>(shape, dst, true);
                }
            }
            throw new NotSupportedException($"Model output '{name}': unsupported element type {info.ElementDataType}.");
        }
    }

    /// <summary>How TextureConverter maps a texture to a tensor.</summary>
    public class TextureTransform
    {
        /// <summary>-1 means: take it from the tensor's shape.</summary>
        public int width { get; private set; } = -1;
        public int height { get; private set; } = -1;
        public int channels { get; private set; } = -1;
        public TensorLayout tensorLayout { get; private set; } = TensorLayout.NCHW;

        public TextureTransform SetDimensions(int width = -1, int height = -1, int channels = -1)
        {
            this.width = width; this.height = height; this.channels = channels;
            return this;
        }

        public TextureTransform SetTensorLayout(TensorLayout layout)
        {
            tensorLayout = layout;
            return this;
        }
    }

    public static class TextureConverter
    {
        /// <summary>
        /// Resizes the texture bilinearly to the transform's size (or the tensor's) and writes its
        /// channels (R, G, B, then A if 4 are asked for) as values 0..1 into the tensor, laid out
        /// NCHW. Tensor row 0 is the TOP of the image, while GetPixels row 0 is its bottom.
        /// </summary>
        public static void ToTensor(Texture2D texture, Tensor<float> tensor, TextureTransform transform)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (tensor == null) throw new ArgumentNullException(nameof(tensor));
            transform = transform ?? new TextureTransform();
            TensorShape s = tensor.shape;
            if (s.rank != 4) throw new ArgumentException("ToTensor needs a rank 4 tensor, got " + s);
            int tc = s[1], th = s[2], tw = s[3];
            int w = transform.width > 0 ? transform.width : tw;
            int h = transform.height > 0 ? transform.height : th;
            int c = transform.channels > 0 ? transform.channels : tc;
            if (s[0] != 1 || w != tw || h != th || c != tc)
                throw new ArgumentException($"Tensor shape {s} does not fit {c} channels of {w}x{h} in {transform.tensorLayout}.");
            if (c > 4) throw new ArgumentException("At most 4 channels: " + c);

            Color[] pixels = texture.GetPixels();
            int sw = texture.width, sh = texture.height;
            if (pixels == null || pixels.Length < sw * sh || sw <= 0 || sh <= 0)
                throw new ArgumentException("The texture has no pixels.");

            float[] dst = tensor.Data;
            int plane = w * h;
            // Pixel-centre sampling, as a GPU's bilinear filter with clamped edges.
            float sx = (float)sw / w, sy = (float)sh / h;
            var x0s = new int[w]; var x1s = new int[w]; var fxs = new float[w];
            for (int x = 0; x < w; x++)
            {
                float px = Math.Max(0f, Math.Min(sw - 1f, (x + 0.5f) * sx - 0.5f));
                x0s[x] = (int)px; x1s[x] = Math.Min(x0s[x] + 1, sw - 1); fxs[x] = px - x0s[x];
            }
            var v = new float[4];
            for (int y = 0; y < h; y++)
            {
                // Tensor row y counts from the top, texture rows count from the bottom.
                float py = Math.Max(0f, Math.Min(sh - 1f, (h - 1 - y + 0.5f) * sy - 0.5f));
                int y0 = (int)py, y1 = Math.Min(y0 + 1, sh - 1);
                float fy = py - y0;
                for (int x = 0; x < w; x++)
                {
                    Color c00 = pixels[y0 * sw + x0s[x]], c10 = pixels[y0 * sw + x1s[x]];
                    Color c01 = pixels[y1 * sw + x0s[x]], c11 = pixels[y1 * sw + x1s[x]];
                    float fx = fxs[x];
                    v[0] = Bilerp(c00.r, c10.r, c01.r, c11.r, fx, fy);
                    v[1] = Bilerp(c00.g, c10.g, c01.g, c11.g, fx, fy);
                    v[2] = Bilerp(c00.b, c10.b, c01.b, c11.b, fx, fy);
                    v[3] = Bilerp(c00.a, c10.a, c01.a, c11.a, fx, fy);
                    int i = y * w + x;
                    for (int ch = 0; ch < c; ch++) dst[ch * plane + i] = v[ch];
                }
            }
        }

        private static float Bilerp(float a00, float a10, float a01, float a11, float fx, float fy)
        {
            float top = a00 + (a10 - a00) * fx;
            float bottom = a01 + (a11 - a01) * fx;
            return top + (bottom - top) * fy;
        }
    }
}

/*
 * Reads every splat from a GsplatRenderer, filters and adjusts the splats, and writes them as one
 * zip archive of quantized textures plus a JSON description. ExportLodsRuntime gathers the
 * per-splat arrays and drops splats that are nearly transparent or, when cleaning is on, outside a
 * box around a sampled mean position, then hands the survivors to ExportSogFile. That method sorts
 * splats along a Morton curve so splats close in space sit near each other in the textures, and
 * picks a texture size that is a multiple of four. It writes positions, rotations, scales and
 * colors as separate images; scales and colors are byte indices into 256-entry codebooks built by
 * a one-dimensional k-means. The position bounds and both codebooks go into meta.json, written
 * last, so a reader can turn the bytes back into values.
 */
using System;
using UnityEngine;
using System.IO;
using System.IO.Compression;
using System.Text;
using Gsplat;
using Object = UnityEngine.Object;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Obnelin
{
    public class SogMultiLodExporter : MonoBehaviour
    {
        [Header("Settings")]
        [Tooltip("Si coché, supprime les points isolés très loin qui cassent la grille SOG.")]
        public bool autoCleanOutliers = true;
        
        [Tooltip("Convertit les couleurs SH (gris/sombre) en RGB visible.")]
        public bool fixColors = true;
        
        public GsplatRenderer sourceRenderer;
        public string path;
        
        /// <summary>
        /// Multiplier applied per channel when fixColors is on: a value of 0 maps to 0.5 and a
        /// value of 1 to about 0.782.
        /// </summary>
        private const float SH_C0 = 0.28209479177387814f;

        /// <summary>
        /// Returns early without writing anything when there is no renderer, the renderer has no
        /// splats, or path is empty.
        /// </summary>
        public void ExportLodsRuntime()
        {
            if (sourceRenderer == null) sourceRenderer = GetComponent<GsplatRenderer>();
            if (sourceRenderer == null || sourceRenderer.SplatCount == 0) return;
            if (string.IsNullOrEmpty(path)) return;

            Debug.Log("[SOG] Lecture GPU...");
            // All four arrays are indexed by the same splat index i, so they are assumed to hold
            // at least count entries each.
            int count = (int)sourceRenderer.SplatCount;
            Vector3[] rawPos = sourceRenderer.GetPositions();
            Vector4[] rawCol = GsplatEditor.UntintedColors(sourceRenderer); 
            Vector3[] rawScl = sourceRenderer.GetScales();
            Vector4[] rawRot = sourceRenderer.GetRotations();

            // --- 1. CALCUL POUR NETTOYAGE ---
            Bounds safeBounds = new Bounds();
            if (autoCleanOutliers)
            {
                Vector3 avgCenter = Vector3.zero;
                // Samples about 1000 evenly spaced splats for the mean. For example, with count
                // 250000 the step is 250, giving 1000 samples; below 1000 splats the step is 1 and
                // every splat is used.
                int step = Mathf.Max(1, count / 1000);
                int sampleCount = 0;
                for (int i = 0; i < count; i += step) { avgCenter += rawPos[i]; sampleCount++; }
                if (sampleCount > 0) avgCenter /= sampleCount;
                safeBounds.center = avgCenter;
                // The kept region is a box 200 units on each side centred on the sampled mean;
                // safeBounds is only read when autoCleanOutliers is set.
                safeBounds.extents = Vector3.one * 100f; // Grande zone tolérée
            }

            // Nettoyage Parallèle
            var validSplats = new ConcurrentBag<Splat>();
            // Each index is handled independently, so survivors are collected in a ConcurrentBag;
            // the bag keeps no order, and the Morton sort later sets the texture layout.
            Parallel.For(0, count, (i) =>
            {
                Vector3 p = rawPos[i];
                if (autoCleanOutliers)
                {
                    // The position tests run only when cleaning is on; with it off, every position
                    // is kept.
                    if (!safeBounds.Contains(p)) return;
                    if (float.IsNaN(p.x) || float.IsInfinity(p.x)) return;
                }

                Vector4 c = rawCol[i];
                if (fixColors)
                {
                    // Only RGB is remapped; alpha is left as read and is what the transparency
                    // test below checks.
                    c.x = c.x * SH_C0 + 0.5f;
                    c.y = c.y * SH_C0 + 0.5f;
                    c.z = c.z * SH_C0 + 0.5f;
                }
                // Splats with alpha under 0.01 are dropped whether or not cleaning is on.
                if (c.w < 0.01f) return; // Transparent

                validSplats.Add(new Splat
                {
                    pos = p,
                    rot = rawRot[i],
                    scl = rawScl[i],
                    col = c             
                });
            });

            Splat[] splats = validSplats.ToArray();
            Debug.Log($"[SOG] Export de {splats.Length} splats (Total bruts: {count})");
            if (splats.Length == 0) { Debug.LogError("Tous les points ont été filtrés ! Vérifie les Bounds."); return; }

            // A false result means ExportSogFile already logged the exception, so nothing more is
            // done here.
            if (!ExportSogFile(path, splats)) return;
            Debug.Log("[SOG] Fichier écrit !");

            // Conversion runs only after a successful write, and only when the automatic flag is
            // set on the picker found on the object named TabContent; it starts on this same
            // GameObject with the same path.
            if (GameObject.Find("TabContent").GetComponent<WindowsFolderPicker>().automatic.IsAutomaticProcessing)
            {
                GetComponent<RuntimeRadConverter>().StartConversion(path);
            }
        }

        /// <summary>
        /// Returns true once the archive is fully written and disposed, or false after logging the
        /// message of any exception thrown while writing.
        /// </summary>
        private bool ExportSogFile(string path, Splat[] splats)
        {
            int count = splats.Length;
            
            // Allocation optimisée
            Vector3[] pos = new Vector3[count];
            Vector4[] rot = new Vector4[count];
            Vector3[] scl = new Vector3[count];
            Vector4[] col = new Vector4[count];

            // Copie parallèle
            Parallel.For(0, count, i =>
            {
                pos[i] = splats[i].pos;
                rot[i] = splats[i].rot;
                scl[i] = splats[i].scl;
                col[i] = splats[i].col;
            });

            // Morton Code (Z-Order)
            int[] indices = GenerateMortonIndices(pos, count);

            // Réorganisation
            pos = Reorder(pos, indices);
            // Every attribute is gathered with the same index array, so entry i of each array
            // still describes the same splat after sorting.
            rot = Reorder(rot, indices);
            scl = Reorder(scl, indices);
            col = Reorder(col, indices);

            // Layout
            int width = Mathf.CeilToInt(Mathf.Sqrt(count) / 4f) * 4;
            // Width is the square root rounded up to a multiple of four, and height is rounded up
            // to a multiple of four with a minimum of 4. For example, 1000 splats give sqrt 31.6,
            // then 8 times 4 = 32 width, and ceil(1000/32) = 32 height, so 1024 pixels; the 24
            // spare pixels stay zeroed.
            int height = Mathf.Max(4, Mathf.CeilToInt((float)count / width));
            height = Mathf.CeilToInt(height / 4f) * 4;
            int texPixels = width * height;

            try {
                // FileMode.Create replaces any existing file at path; the zip must be disposed
                // before the file so its directory is written.
                using (var fileStream = new FileStream(path, FileMode.Create)) {
                    using (var zip = new ZipArchive(fileStream, ZipArchiveMode.Create)) {

                        // 1. POSITIONS
                        ProcessPositions(zip, pos, width, height, texPixels, count, out float[] mins, out float[] maxs);

                        // 2. ROTATIONS
                        ProcessRotations(zip, rot, width, height, texPixels, count);

                        // 3. SCALES (K-MEANS OPTIMISÉ)
                        float[] scalesCb = ProcessScalesKMeans(zip, scl, width, height, texPixels, count);

                        // 4. COULEURS (K-MEANS OPTIMISÉ)
                        float[] shCb = ProcessColorsKMeans(zip, col, width, height, texPixels, count);

                        // 5. META
                        var meta = new MetaFile {
                            version = 2, count = count, antialias = false,
                            means = new MetaBounds { mins = mins, maxs = maxs, files = new[] { "means_l.webp", "means_u.webp" } },
                            scales = new MetaCodebook { codebook = scalesCb, files = new[] { "scales.webp" } },
                            quats = new MetaFiles { files = new[] { "quats.webp" } },
                            sh0 = new MetaCodebook { codebook = shCb, files = new[] { "sh0.webp" } }
                        };
                        // meta.json is written last because it needs the bounds and codebooks
                        // returned by the earlier steps.
                        WriteEntry(zip, "meta.json", Encoding.UTF8.GetBytes(JsonUtility.ToJson(meta, true)));
                    }
                }
                return true;
            } catch (Exception e) { Debug.LogError(e.Message); return false; }
        }

        // --- K-MEANS ACCÉLÉRÉ AVEC PARTITIONNEUR ---
        private float[] RunKMeans(float[] d, int k, int it)
        {
            // Builds k centroids over the values in d, stopping after at most it iterations or
            // when no centroid moves 0.0001 or more; an empty input returns k zeros.
            if (d.Length == 0) return new float[k];
            int len = d.Length;
            
            // Init aléatoire
            float[] cent = new float[k];
            // A fixed seed on Unity's shared generator gives the same sequence of sample indices
            // on each call; samples may repeat, giving duplicate centroids.
            UnityEngine.Random.InitState(42);
            for (int i = 0; i < k; i++) cent[i] = d[UnityEngine.Random.Range(0, len)];
            Array.Sort(cent);
            
            float[] nc = new float[k];
            int[] nt = new int[k];
            
            // The sums and counts are cleared each pass because they are rebuilt from scratch for
            // the current centroids.
            for (int iter = 0; iter < it; iter++) {
                Array.Clear(nc, 0, k);
                Array.Clear(nt, 0, k);
                object lockObj = new object();

                // Partitionner le travail pour éviter l'overhead de Task
                var rangePartitioner = Partitioner.Create(0, len);
                
                // Each range accumulates into its own local arrays, so the shared totals are
                // locked only once per range rather than once per value.
                Parallel.ForEach(rangePartitioner, (range) => {
                    float[] lSum = new float[k];
                    int[] lCount = new int[k];
                    
                    for (int i = range.Item1; i < range.Item2; i++) {
                        float v = d[i];
                        int best = 0; 
                        float minD = float.MaxValue;
                        // Optimisation: Linéaire car k petit
                        for(int j=0; j<k; j++) {
                            // With centroids sorted ascending, distance falls and then rises, so
                            // once it grows past the best found the rest can be skipped; equal
                            // distances keep scanning.
                            float dist = Math.Abs(v - cent[j]);
                            if(dist < minD) { minD = dist; best = j; }
                            else if (iter > 0 && dist > minD) break;
                        }
                        lSum[best] += v;
                        lCount[best]++;
                    }
                    
                    lock (lockObj) {
                        for(int w=0; w<k; w++) { nc[w] += lSum[w]; nt[w] += lCount[w]; }
                    }
                });

                float moved = 0;
                for(int i=0; i<k; i++) {
                    // A centroid that received no values keeps its previous position instead of
                    // dividing by zero.
                    if(nt[i] > 0) {
                        float val = nc[i] / nt[i];
                        moved = Mathf.Max(moved, Mathf.Abs(val - cent[i]));
                        cent[i] = val;
                    }
                }
                // Sorting keeps cent ascending, which both the early break above and FindNearest rely on;
                // codebook indices in the textures refer to this sorted order.
                Array.Sort(cent);
                // moved is the largest shift of any single centroid in this pass.
                if (moved < 0.0001f) break;
            }
            return cent;
        }

        /// <summary>
        /// Returns the index of the closest codebook entry, scanning the ascending codebook and
        /// stopping once distances start to grow; ties keep the first entry, and a codebook of up
        /// to 256 entries fits in a byte.
        /// </summary>
        private byte FindNearest(float v, float[] c) {
            int i = 0; float d = float.MaxValue;
            for (int k = 0; k < c.Length; k++) {
                float e = Math.Abs(v - c[k]);
                if (e < d) { d = e; i = k; } else if (e > d) break;
            }
            return (byte)i;
        }
        
        /// <summary>
        /// R, G and B values are pooled into one codebook, so each channel stores an index into the
        /// same 256 values, while alpha is stored directly as clamp01 times 255, truncated.
        /// </summary>
        private float[] ProcessColorsKMeans(ZipArchive z, Vector4[] c, int w, int h, int tp, int n) {
            float[] all = new float[n * 3];
            Parallel.For(0, n, i => { all[i * 3] = c[i].x; all[i * 3 + 1] = c[i].y; all[i * 3 + 2] = c[i].z; });
            float[] cb = RunKMeans(all, 256, 10);
            
            Color32[] p = new Color32[tp];
            Parallel.For(0, n, i => { 
                p[i] = new Color32(FindNearest(c[i].x, cb), FindNearest(c[i].y, cb), FindNearest(c[i].z, cb), (byte)(Mathf.Clamp01(c[i].w) * 255)); 
            });
            WriteTexture(z, "sh0.webp", p, w, h);
            return cb;
        }

        /// <summary>
        /// Scales are coded in log space with one codebook shared by all three axes; values at or
        /// below 1e-6 are clamped first, so zero scales become ln(1e-6), about -13.8.
        /// </summary>
        private float[] ProcessScalesKMeans(ZipArchive z, Vector3[] s, int w, int h, int tp, int n) {
            float[] all = new float[n * 3];
            Parallel.For(0, n, i => {
                // The same log transform is recomputed below when indexing, so both passes must
                // stay identical.
                all[i * 3] = Mathf.Log(Mathf.Max(s[i].x, 1e-6f));
                all[i * 3 + 1] = Mathf.Log(Mathf.Max(s[i].y, 1e-6f));
                all[i * 3 + 2] = Mathf.Log(Mathf.Max(s[i].z, 1e-6f));
            });
            float[] cb = RunKMeans(all, 256, 10);

            Color32[] p = new Color32[tp];
            Parallel.For(0, n, i => { 
                p[i] = new Color32(
                    FindNearest(Mathf.Log(Mathf.Max(s[i].x, 1e-6f)), cb), 
                    FindNearest(Mathf.Log(Mathf.Max(s[i].y, 1e-6f)), cb), 
                    FindNearest(Mathf.Log(Mathf.Max(s[i].z, 1e-6f)), cb), 
                    255); 
            });
            WriteTexture(z, "scales.webp", p, w, h);
            return cb;
        }

        /// <summary>
        /// Positions are compressed with sign(v)*ln(|v|+1), then scaled to 16 bits over their own
        /// min and max and split across two textures.
        /// </summary>
        private void ProcessPositions(ZipArchive z, Vector3[] p, int w, int h, int tp, int n, out float[] mn, out float[] mx) {
            Vector3[] lp = new Vector3[n];
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            for(int i=0; i<n; i++){
                // For example, x = -9 becomes -ln(10), about -2.303, while values near zero stay
                // close to linear.
                float x = Mathf.Sign(p[i].x) * Mathf.Log(Mathf.Abs(p[i].x) + 1);
                float y = Mathf.Sign(p[i].y) * Mathf.Log(Mathf.Abs(p[i].y) + 1);
                float zz = Mathf.Sign(p[i].z) * Mathf.Log(Mathf.Abs(p[i].z) + 1);
                lp[i] = new Vector3(x,y,zz);
                min = Vector3.Min(min, lp[i]); max = Vector3.Max(max, lp[i]);
            }
            // The bounds are those of the log-transformed coordinates, which is what meta.json
            // must carry for decoding.
            mn = new[]{min.x, min.y, min.z}; mx = new[]{max.x, max.y, max.z};
            
            // A zero span is replaced by 1 so the division below stays finite; every splat then
            // gets 0 on that axis.
            float dx=max.x-min.x; if(dx<1e-9)dx=1; 
            float dy=max.y-min.y; if(dy<1e-9)dy=1; 
            float dz=max.z-min.z; if(dz<1e-9)dz=1;

            Color32[] l = new Color32[tp]; Color32[] hi = new Color32[tp];
            Parallel.For(0, n, i => {
                // For example, a value at 61% of the span rounds to about 40000, stored as low
                // byte 64 and high byte 156.
                int dxi = Mathf.Clamp(Mathf.RoundToInt(65535 * (lp[i].x - min.x) / dx), 0, 65535);
                int dyi = Mathf.Clamp(Mathf.RoundToInt(65535 * (lp[i].y - min.y) / dy), 0, 65535);
                int dzi = Mathf.Clamp(Mathf.RoundToInt(65535 * (lp[i].z - min.z) / dz), 0, 65535);
                
                l[i] = new Color32((byte)(dxi & 255), (byte)(dyi & 255), (byte)(dzi & 255), 255);
                hi[i] = new Color32((byte)(dxi >> 8), (byte)(dyi >> 8), (byte)(dzi >> 8), 255);
            });
            WriteTexture(z, "means_l.webp", l, w, h); WriteTexture(z, "means_u.webp", hi, w, h);
        }

        /// <summary>
        /// Each quaternion is stored as its three smallest components, with the dropped one
        /// recoverable from unit length.
        /// </summary>
        private void ProcessRotations(ZipArchive z, Vector4[] r, int w, int h, int tp, int n) {
            Color32[] p = new Color32[tp];
            float s2 = Mathf.Sqrt(2f);
            Parallel.For(0, n, i => {
                Quaternion q = new Quaternion(r[i].x, r[i].y, r[i].z, r[i].w).normalized;
                float[] a = { q.x, q.y, q.z, q.w };
                // m is the index of the component with the largest magnitude, which is the one
                // left out.
                int m = 0; float mx = Mathf.Abs(a[0]);
                for(int j=1; j<4; j++) if(Mathf.Abs(a[j]) > mx) { mx = Mathf.Abs(a[j]); m = j; }
                // Flipping all signs gives the same rotation and makes the dropped component
                // positive, so its sign need not be stored.
                if(a[m] < 0) for(int j=0; j<4; j++) a[j] *= -1;
                // The other three components have magnitude at most 1/sqrt(2), so multiplying by
                // sqrt(2) spreads them over -1 to 1 before mapping to 0 to 255.
                for(int j=0; j<4; j++) a[j] *= s2;
                
                int[] idx = (m==0)?new[]{1,2,3} : ((m==1)?new[]{0,2,3} : ((m==2)?new[]{0,1,3} : new[]{0,1,2}));
                // Alpha holds 252 plus m; for the identity rotation m is 3, giving alpha 255 and
                // 127 in each colour channel.
                p[i] = new Color32(
                    (byte)Mathf.Clamp(255 * (a[idx[0]] * 0.5f + 0.5f), 0, 255),
                    (byte)Mathf.Clamp(255 * (a[idx[1]] * 0.5f + 0.5f), 0, 255),
                    (byte)Mathf.Clamp(255 * (a[idx[2]] * 0.5f + 0.5f), 0, 255),
                    (byte)(252 + m)
                );
            });
            WriteTexture(z, "quats.webp", p, w, h);
        }

        /// <summary>
        /// Returns splat indices in ascending Morton code, so index r[k] is the splat placed at
        /// pixel k.
        /// </summary>
        private int[] GenerateMortonIndices(Vector3[] p, int n) {
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            for(int i=0;i<n;i++){ min=Vector3.Min(min,p[i]); max=Vector3.Max(max,p[i]); }
            // Each axis size has a floor of 1e-5 to avoid division by zero when all positions
            // match on that axis.
            Vector3 sz=max-min; sz.x=Mathf.Max(sz.x,1e-5f); sz.y=Mathf.Max(sz.y,1e-5f); sz.z=Mathf.Max(sz.z,1e-5f);
            MortonIndex[] m = new MortonIndex[n];
            Parallel.For(0, n, i => {
                m[i].i = i;
                // Each axis is quantized to 10 bits, 0 to 1023, before interleaving.
                m[i].c = EncodeMorton3(
                    (uint)Mathf.Clamp((p[i].x-min.x)/sz.x*1023, 0, 1023),
                    (uint)Mathf.Clamp((p[i].y-min.y)/sz.y*1023, 0, 1023),
                    (uint)Mathf.Clamp((p[i].z-min.z)/sz.z*1023, 0, 1023)
                );
            });
            // Sorting compares only the codes, so splats with equal codes may end up in any order.
            Array.Sort(m);
            int[] r = new int[n]; for(int i=0;i<n;i++) r[i]=m[i].i;
            return r;
        }

        // --- NOUVELLE IMPLÉMENTATION MORTON >= 64 BITS ---
        // Empêche le chevauchement des bits et les erreurs d'index
        private ulong EncodeMorton3(uint x, uint y, uint z) {
            // Interleaves the bits as x, y, z, x, y, z upward from bit 0, giving a 30-bit code.
            return Part1By2(x) | (Part1By2(y) << 1) | (Part1By2(z) << 2);
        }
        
        // "Part 1 By 2" : Écarte les 10 bits pour qu'ils occupent une place tous les 3 bits.
        // Les bits sont valides jusqu'à l'index (10-1)*3 = 27. Les bits 28+ restent à 0.
        private ulong Part1By2(uint a) {
            // The shift-and-mask steps move bit b to bit 3b; for example, 3 (binary 11) becomes 9
            // (binary 1001).
            ulong x = a & 0x3FF; // On s'assure de ne prendre que 10 bits (0-1023)
            
            // Masques standards pour écarter les bits
            x = (x | (x << 16)) & 0x030000FF;
            x = (x | (x << 8))  & 0x0300F00F;
            x = (x | (x << 4))  & 0x030C30C3;
            x = (x | (x << 2))  & 0x09249249;
            return x;
        }

        /// <summary>
        /// Gathers rather than scatters: destination position i receives source element idx[i].
        /// </summary>
        private T[] Reorder<T>(T[] s, int[] idx) {
            T[] d = new T[idx.Length]; for(int i=0;i<idx.Length;i++) d[i]=s[idx[i]]; return d;
        }

        /// <summary>
        /// Builds a linear RGBA32 texture without mipmaps, encodes it as PNG and stores those bytes
        /// under the given entry name; p must hold exactly w*h pixels.
        /// </summary>
        private void WriteTexture(ZipArchive z, string n, Color32[] p, int w, int h) {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            t.SetPixels32(p); t.Apply();
            // The texture is destroyed right after encoding, since only the encoded bytes are
            // kept.
            byte[] d = t.EncodeToPNG(); Object.DestroyImmediate(t);
            WriteEntry(z, n, d);
        }

        /// <summary>
        /// Creates a new zip entry and writes the whole byte array into it.
        /// </summary>
        private void WriteEntry(ZipArchive z, string n, byte[] d) {
            using (var s = z.CreateEntry(n).Open()) s.Write(d, 0, d.Length);
        }

        /// <summary>
        /// Serialized with JsonUtility into meta.json, with its field names as the JSON keys.
        /// </summary>
        [Serializable] private class MetaFile { public int count; public bool antialias; public MetaBounds means; public MetaCodebook scales; public MetaFiles quats; public MetaCodebook sh0; public int version = 2; }
        [Serializable] private class MetaBounds { public float[] mins; public float[] maxs; public string[] files; }
        [Serializable] private class MetaCodebook { public float[] codebook; public string[] files; }
        [Serializable] private class MetaFiles { public string[] files; }
        /// <summary>
        /// Ordering uses only the Morton code; i carries the original splat index through the sort.
        /// </summary>
        private struct MortonIndex : IComparable<MortonIndex> { public int i; public ulong c; public int CompareTo(MortonIndex o) => c.CompareTo(o.c); }
        /// <summary>
        /// Holds one splat that passed filtering, with its colour already adjusted if fixColors is
        /// on.
        /// </summary>
        private struct Splat { public Vector3 pos; public Vector4 rot; public Vector3 scl; public Vector4 col; }
    }
}

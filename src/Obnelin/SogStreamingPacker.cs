/*
 * Packs an ordered list of splat LOD archives (zip files with a meta.json and five quantized
 * textures) into a spatially chunked streaming layout plus one lod-meta.json index.
 * PackStreamingSceneRuntime collects the paths from the scene UI and picks an output folder.
 * ProcessPacking then reads every archive through ReadAndDequantize, tagging each splat with its
 * list index as LOD level, and splits all levels together with BuildBTree. AssignToChunksRecursive
 * hands each leaf's per-LOD groups to a StreamingWriter, which buffers per LOD and flushes full
 * chunks through SogFolderWriter into "{lod}_{n}" folders. Only after the final flush does
 * SerializeMasterMeta write the tree with its file/offset/count references, because those are
 * filled in during assignment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using UnityEngine;

namespace Obnelin
{
    public class SogStreamingPacker : MonoBehaviour
    {
        /// <summary>
        /// List position is the LOD level: element 0 becomes level 0 in every splat, chunk folder
        /// name and lods key.
        /// </summary>
        [Header("Entrée (Ordre Important !)")]
        [Tooltip("Liste ordonnée des fichiers .sog (Element 0 = LOD0, Element 1 = LOD1, etc.)")]
        public List<string> inputSogFiles = new List<string>();

        /// <summary>
        /// binSize limits both tree leaves and chunk buffers. A leaf is only split while it holds
        /// more than this many splats, and a buffer is flushed before it would exceed it.
        /// </summary>
        [Header("Paramètres de l'Octree")]
        [Tooltip("Nombre de splats max par fichier dossier (65536 recommandé).")]
        public int binSize = 65536;

        // =================================================================================
        // 1. UI ACTIONS
        // =================================================================================

        public void ClearInputFiles()
        {
            inputSogFiles.Clear();
            Debug.Log("[Packer] Liste vidée.");
        }

        /// <summary>
        /// Rebuilds inputSogFiles from the scene and then packs. It requires a GameObject named
        /// "LODList" with a LodListBehaviour, and each child of its content transform gives one
        /// path in child order.
        /// </summary>
        public void PackStreamingSceneRuntime()
        {
            ClearInputFiles();

            LodListBehaviour lodComponent = GameObject.Find("LODList").GetComponent<LodListBehaviour>();

            foreach (Transform entry in lodComponent.content.transform)
            {
                if (entry.GetComponent<LodInputBehaviour>())
                {
                    inputSogFiles.Add(entry.GetComponent<LodInputBehaviour>().lodPath);
                }
                
            }
            // Children with an empty lodPath are dropped here, so later entries move up and take
            // the lower LOD numbers.
            inputSogFiles.RemoveAll(s => string.IsNullOrEmpty(s));

            if (inputSogFiles.Count == 0)
            {
                Debug.LogError("[Packer] La liste des fichiers est vide.");
                return;
            }

            // A null or empty result, as tested on the next line, ends the call without writing
            // anything.
            string outFile = WindowsFileBrowser.SaveFile("Exporter la scène Streaming (Sauvegarder lod-meta.json)", "lod-meta", "json", "JSON File (*.json)\0*.json\0");
            if (string.IsNullOrEmpty(outFile)) return;

            // Only the chosen folder is used. The index is always written as "lod-meta.json", and
            // chunk folders go beside it.
            string exportPath = Path.GetDirectoryName(outFile);

            if (Path.GetFileName(outFile).ToLower() != "lod-meta.json")
            {
                Debug.LogWarning("[Packer] Le fichier sera renommé 'lod-meta.json'.");
            }

            ProcessPacking(exportPath);
        }

        // =================================================================================
        // 2. MAIN PROCESSING
        // =================================================================================

        private void ProcessPacking(string exportPath)
        {
            // Invariant culture is set for the whole run because SogFolderWriter formats floats
            // with interpolated strings and ToString("G7"), which follow the current culture. A
            // comma decimal separator would break the JSON. The finally block restores the
            // original culture on every exit path, including the early returns.
            var originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
                // A. Vérification des fichiers dans l'ordre de la liste
                List<string> orderedLodFiles = new List<string>();
                for (int i = 0; i < inputSogFiles.Count; i++)
                {
                    // Missing files are skipped with an error rather than aborting. Because LOD
                    // numbers come from positions in orderedLodFiles, a skipped entry shifts every
                    // later file down one level.
                    if (File.Exists(inputSogFiles[i]))
                    {
                        orderedLodFiles.Add(inputSogFiles[i]);
                    }
                    else
                    {
                        Debug.LogError($"[Packer] Fichier introuvable à l'index {i}, ignoré : {inputSogFiles[i]}");
                    }
                }

                if (orderedLodFiles.Count == 0) return;

                // B. Lecture et Dequantization des points avec association au LOD
                Debug.Log($"[Packer] Traitement de {orderedLodFiles.Count} niveaux de LOD (basé sur l'ordre de la liste)...");
                List<Splat> globalPoints = new List<Splat>();

                // On utilise l'index de la liste comme niveau de LOD officiel (0, 1, 2...)
                for (int lodLevel = 0; lodLevel < orderedLodFiles.Count; lodLevel++)
                {
                    string path = orderedLodFiles[lodLevel];
                    Debug.Log($"[Packer] Lecture LOD {lodLevel} : {Path.GetFileName(path)}...");
                    
                    // A file that fails to read returns an empty list, so its level number is
                    // still used but contributes no splats.
                    List<Splat> pointsFromThisFile = ReadAndDequantize(path, lodLevel);
                    globalPoints.AddRange(pointsFromThisFile);
                }

                if (globalPoints.Count == 0)
                {
                    Debug.LogError("[Packer] Aucun point chargé.");
                    return;
                }

                // C. Construction de l'Octree (Spatial uniquement)
                Debug.Log("[Packer] Construction de l'Octree...");
                // Bounds are taken over every LOD at once, so all levels share one tree and each
                // leaf can reference several levels.
                Vector3 min = globalPoints[0].pos, max = globalPoints[0].pos;
                foreach (var p in globalPoints)
                {
                    min = Vector3.Min(min, p.pos);
                    max = Vector3.Max(max, p.pos);
                }
                BNode root = BuildBTree(globalPoints, min, max);

                // D. Écriture Streaming (flush uniquement sur BinSize)
                Debug.Log("[Packer] Écriture des chunks...");
                StreamingWriter writer = new StreamingWriter(exportPath, binSize);
                // Leaves are visited depth-first, left before right, so spatially neighbouring
                // leaves tend to land in the same chunk of each LOD. WriteAllChunks must follow to
                // write the partly filled last buffers.
                AssignToChunksRecursive(root, writer);
                writer.WriteAllChunks(); // Flush final

                // E. Génération JSON LodMetaSpec.v1
                Debug.Log("[Packer] Génération lod-meta.json...");
                // writer.Filenames and the lodRefs stored on the nodes are both complete only at
                // this point, after assignment and the final flush.
                string json = SerializeMasterMeta(orderedLodFiles.Count, writer.Filenames, root);
                File.WriteAllText(Path.Combine(exportPath, "lod-meta.json"), json);

                Debug.Log($"[Packer] SUCCÈS ! {writer.Filenames.Count} chunks générés.");
            }
            catch (Exception e) { Debug.LogError("[Packer Error] " + e.Message + "\n" + e.StackTrace); }
            finally { Thread.CurrentThread.CurrentCulture = originalCulture; }
        }

        // =================================================================================
        // 3. READ & DEQUANTIZE with LOD Level
        // =================================================================================

        private List<Splat> ReadAndDequantize(string zipPath, int lodLevel)
        {
            List<Splat> list = new List<Splat>();
            try
            {
                // Only meta.json and the five textures are read from the archive. If meta.json is
                // absent, an empty list is returned.
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveEntry metaEntry = zip.GetEntry("meta.json"); 
                    if (metaEntry == null) return list;
                    string jsonRaw;
                    using (StreamReader reader = new StreamReader(metaEntry.Open()))
                    {
                        jsonRaw = reader.ReadToEnd();
                    }
                    
                    // JsonUtility fills only the fields declared in InternalMeta: count, means
                    // mins/maxs, and the scales and sh0 codebooks. Other keys are ignored.
                    InternalMeta meta = JsonUtility.FromJson<InternalMeta>(jsonRaw);
                    
                    Texture2D tL = LoadTex(ReadZipBytes(zip, "means_l.webp")), 
                              tU = LoadTex(ReadZipBytes(zip, "means_u.webp")), 
                              tQ = LoadTex(ReadZipBytes(zip, "quats.webp")), 
                              tS = LoadTex(ReadZipBytes(zip, "scales.webp")), 
                              tSH = LoadTex(ReadZipBytes(zip, "sh0.webp"));
                              
                    // If any texture is missing, the whole file contributes no points. Textures
                    // already loaded are destroyed on this path too.
                    if (tU == null || tL == null || tQ == null || tS == null || tSH == null) { foreach (var t in new[] { tL, tU, tQ, tS, tSH }) if (t != null) DestroyImmediate(t); return list; }
                    
                    // Pixel i of each texture belongs to splat i. SogFolderWriter.Save writes the
                    // same flat index order with SetPixels32.
                    Color32[] pL = tL.GetPixels32(), pU = tU.GetPixels32(), pQ = tQ.GetPixels32(), pS = tS.GetPixels32(), pSH = tSH.GetPixels32();
                    
                    Vector3 minPos = new Vector3(meta.means.mins[0], meta.means.mins[1], meta.means.mins[2]);
                    Vector3 maxPos = new Vector3(meta.means.maxs[0], meta.means.maxs[1], meta.means.maxs[2]);

                    Splat[] temp = new Splat[meta.count];
                    // Each iteration writes only its own slot of temp, so the loop runs in
                    // parallel without locking.
                    System.Threading.Tasks.Parallel.For(0, meta.count, i =>
                    {
                        // Each axis is a 16-bit value split across two textures: the high byte
                        // from means_u and the low byte from means_l. For example, u=0x12 and
                        // l=0x34 give 0x1234 = 4660, and 4660/65535 ≈ 0.0711.
                        float qx = (pU[i].r << 8 | pL[i].r) / 65535f, qy = (pU[i].g << 8 | pL[i].g) / 65535f, qz = (pU[i].b << 8 | pL[i].b) / 65535f;

                        float dx = Mathf.Lerp(minPos.x, maxPos.x, qx);
                        float dy = Mathf.Lerp(minPos.y, maxPos.y, qy);
                        float dz = Mathf.Lerp(minPos.z, maxPos.z, qz);
                        // The lerped value lives in a log space, and sign(d)·(e^|d|−1) inverts the
                        // writer's sign(x)·ln(|x|+1). For example, d=1 gives x ≈ 1.718, and d=−1
                        // gives x ≈ −1.718.
                        Vector3 tPos = new Vector3(Mathf.Sign(dx) * (Mathf.Exp(Mathf.Abs(dx)) - 1), Mathf.Sign(dy) * (Mathf.Exp(Mathf.Abs(dy)) - 1), Mathf.Sign(dz) * (Mathf.Exp(Mathf.Abs(dz)) - 1));

                        // Each scale byte is an index into the 256-entry codebook that the writer
                        // builds. One codebook serves all three axes.
                        Vector3 tScale = new Vector3(meta.scales.codebook[pS[i].r], meta.scales.codebook[pS[i].g], meta.scales.codebook[pS[i].b]);
                        Vector4 tCol = new Vector4(meta.sh0.codebook[pSH[i].r], meta.sh0.codebook[pSH[i].g], meta.sh0.codebook[pSH[i].b], pSH[i].a / 255f);
                        // Bytes 0..255 map to −1..1 for x, y and z (0 → −1, 255 → 1). The w
                        // component keeps the raw alpha byte value unscaled, matching the writer's
                        // (byte)rot.w.
                        Vector4 tRot = new Vector4(pQ[i].r / 255f * 2f - 1f, pQ[i].g / 255f * 2f - 1f, pQ[i].b / 255f * 2f - 1f, pQ[i].a);

                        temp[i] = new Splat { 
                            pos = tPos, 
                            rot = tRot, 
                            scl = tScale, 
                            col = tCol, 
                            lodLevel = lodLevel
                        };
                    });
                    
                    list.AddRange(temp);
                    
                    // The decoded textures are Unity objects created in LoadTex, so they are
                    // destroyed explicitly once their pixels have been copied out.
                    DestroyImmediate(tL); DestroyImmediate(tU); DestroyImmediate(tQ); DestroyImmediate(tS); DestroyImmediate(tSH);
                }
            }
            catch (Exception e) { Debug.LogError("Erreur lecture " + Path.GetFileName(zipPath) + ": " + e.Message); }
            // On an exception, the splats gathered so far are returned (none, since temp is added
            // only at the end). The caller then carries on with the next LOD.
            return list;
        }

        // =================================================================================
        // 4. OCTREE & STREAMING
        // =================================================================================

        private class BNode { 
            /// <summary>
            /// min/max is this node's box from the midpoint splits, not the tight bounds of its
            /// splats. Only leaves get splats and lodRefs; inner nodes keep their empty list.
            /// </summary>
            public Vector3 min, max; 
            public List<Splat> splats = new List<Splat>(); 
            public BNode left, right; 
            public Dictionary<int, MetaLodRef> lodRefs = new Dictionary<int, MetaLodRef>(); 
        }

        /// <summary>
        /// fileIndex indexes StreamingWriter.Filenames, and offset/count locate a leaf's run of one
        /// LOD inside that chunk.
        /// </summary>
        public struct MetaLodRef
        {
            public int fileIndex;
            public int offset;
            public int count;
        }

        private BNode BuildBTree(List<Splat> points, Vector3 min, Vector3 max)
        {
            BNode node = new BNode { min = min, max = max };
            // The leaf takes the caller's list itself, without copying it.
            if (points.Count <= binSize) { 
                node.splats = points; 
                return node; 
            }

            Vector3 size = max - min;
            // The split goes along the longest box axis, and ties fall to the later axis. For
            // example, size (4,4,1) gives x>y false and then y>z true, so axis 1.
            int axis = (size.x > size.y && size.x > size.z) ? 0 : (size.y > size.z ? 1 : 2);
            // The split is the spatial midpoint, not the median. This is why one side can come out
            // empty.
            float split = (min[axis] + max[axis]) * 0.5f;

            var left = points.Where(p => p.pos[axis] < split).ToList();
            // Points exactly on the split go right, which matches rightMin starting at split.
            var right = points.Where(p => p.pos[axis] >= split).ToList();

            // If every point lies on one side, as with identical positions, splitting stops. The
            // leaf then keeps all of them even beyond binSize.
            if (left.Count == 0 || right.Count == 0) { 
                node.splats = points; 
                return node; 
            }

            Vector3 leftMax = max; leftMax[axis] = split;
            Vector3 rightMin = min; rightMin[axis] = split;

            node.left = BuildBTree(left, min, leftMax);
            node.right = BuildBTree(right, rightMin, max);
            return node;
        }

        private void AssignToChunksRecursive(BNode n, StreamingWriter w)
        {
            if (n == null) return;
            // Splats are grouped by LOD so each level of a leaf becomes one contiguous run in that
            // level's chunk stream.
            if (n.splats.Count > 0) {
                // On groupe les splats par niveau de LOD ici
                var splatsByLod = n.splats.GroupBy(s => s.lodLevel);
                foreach (var group in splatsByLod) {
                    n.lodRefs[group.Key] = w.AddSplats(group.ToList(), group.Key);
                }
            }
            AssignToChunksRecursive(n.left, w);
            AssignToChunksRecursive(n.right, w);
        }

        private class StreamingWriter
        {
            /// <summary>
            /// Root is the export folder, and Limit is the splat count at which a per-LOD buffer is
            /// flushed.
            /// </summary>
            public string Root; 
            public int Limit; 
            /// <summary>
            /// Filenames is shared by all LODs, in order of first use, and its positions are the
            /// fileIndex values written to the JSON.
            /// </summary>
            public List<string> Filenames = new List<string>();
            private Dictionary<int, ChunkBuffer> lodBuffers = new Dictionary<int, ChunkBuffer>(); 
            private class ChunkBuffer { 
                public int FileIdx; 
                public List<Splat> Data = new List<Splat>(); 
            }

            public StreamingWriter(string r, int l) { 
                Root = r; 
                Limit = l; 
            }

            public MetaLodRef AddSplats(List<Splat> splats, int lod)
            {
                // Buffers are created lazily per LOD, and FileIdx starts at 0, so chunk folders
                // run "{lod}_0", "{lod}_1" and so on.
                if (!lodBuffers.ContainsKey(lod)) lodBuffers[lod] = new ChunkBuffer();
                var buf = lodBuffers[lod];
                
                // The buffer is flushed before adding if the group would overflow it. With Limit
                // 65536, a buffer holding 60000 plus 10000 more flushes first, and the new run
                // starts at offset 0 in the next file. A group larger than Limit is still added
                // whole.
                if (buf.Data.Count + splats.Count > Limit) Flush(lod);
                
                int offset = buf.Data.Count;
                buf.Data.AddRange(splats);
                
                // The name is built after any flush, so it points to the chunk that will actually
                // receive these splats. It matches the folder that Flush later creates.
                string fname = $"{lod}_{buf.FileIdx}/meta.json";
                if (!Filenames.Contains(fname)) Filenames.Add(fname);
                
                return new MetaLodRef { fileIndex = Filenames.IndexOf(fname), offset = offset, count = splats.Count };
            }

            private void Flush(int lod)
            {
                var buf = lodBuffers[lod];
                // An empty buffer writes no folder and keeps its FileIdx.
                if (buf.Data.Count == 0) return;
                
                string d = Path.Combine(Root, $"{lod}_{buf.FileIdx}");
                Directory.CreateDirectory(d);
                
                SogFolderWriter.Write(d, buf.Data.ToArray());
                
                buf.Data.Clear();
                buf.FileIdx++;
            }

            public void WriteAllChunks()
            {
                // The keys are copied before looping over them.
                foreach(var l in lodBuffers.Keys.ToList()) {
                    Flush(l);
                }
            }
        }

        // =================================================================================
        // 5. SOG SERIALIZATION
        // =================================================================================

        public static class SogFolderWriter
        {
            public static void Write(string dir, Splat[] data)
            {
                int count = data.Length;
                // The texture is square-ish with both sides multiples of 4. For count=1000,
                // √1000/4 ≈ 7.9 gives w=32, then 1000/32/4 ≈ 7.8 gives h=32, which is 1024 slots.
                // For count=65536, the texture is 256×256.
                int w = Mathf.CeilToInt(Mathf.Sqrt(count) / 4) * 4, h = Mathf.Max(4, Mathf.CeilToInt((float)count / w / 4) * 4);
                
                Vector3 mnL = Vector3.one * float.MaxValue, mxL = Vector3.one * float.MinValue;
                Vector3[] lp = new Vector3[count];
                for (int i = 0; i < count; i++) {
                    // Positions pass through sign(x)·ln(|x|+1) before quantization, so 16 bits
                    // spread more finely near the origin. ReadAndDequantize applies the inverse.
                    lp[i] = new Vector3(Mathf.Sign(data[i].pos.x) * Mathf.Log(Mathf.Abs(data[i].pos.x) + 1), Mathf.Sign(data[i].pos.y) * Mathf.Log(Mathf.Abs(data[i].pos.y) + 1), Mathf.Sign(data[i].pos.z) * Mathf.Log(Mathf.Abs(data[i].pos.z) + 1));
                    mnL = Vector3.Min(mnL, lp[i]); mxL = Vector3.Max(mxL, lp[i]);
                }
                
                // The same 16-bit quantization runs twice, once storing the low byte and once the
                // high byte of each axis.
                Save(Path.Combine(dir, "means_l.webp"), w, h, count, i => QPos(lp[i], mnL, mxL, true));
                Save(Path.Combine(dir, "means_u.webp"), w, h, count, i => QPos(lp[i], mnL, mxL, false));
                Save(Path.Combine(dir, "quats.webp"), w, h, count, i => new Color32((byte)((data[i].rot.x * 0.5f + 0.5f) * 255), (byte)((data[i].rot.y * 0.5f + 0.5f) * 255), (byte)((data[i].rot.z * 0.5f + 0.5f) * 255), (byte)data[i].rot.w));

                // The min and max run over x, y and z together, because all three scale channels
                // share one 256-entry codebook.
                float sMin = data[0].scl.x, sMax = data[0].scl.x; 
                foreach (var s in data) { 
                    sMin = Mathf.Min(sMin, s.scl.x, s.scl.y, s.scl.z); 
                    sMax = Mathf.Max(sMax, s.scl.x, s.scl.y, s.scl.z); 
                }
                // The 1e-5 floor avoids division by zero when all values are equal.
                float sRange = Mathf.Max(sMax - sMin, 1e-5f); 
                float[] sCb = new float[256]; 
                for (int i = 0; i < 256; i++) sCb[i] = sMin + (i / 255f) * sRange;
                // Each byte is the truncated linear position in the range. For sMin=−5 and
                // sRange=5, scl.x=−2.5 gives 127.5, which becomes 127. The codebook maps that back
                // to −5+127/255·5 ≈ −2.51.
                Save(Path.Combine(dir, "scales.webp"), w, h, count, i => new Color32((byte)((data[i].scl.x - sMin) / sRange * 255), (byte)((data[i].scl.y - sMin) / sRange * 255), (byte)((data[i].scl.z - sMin) / sRange * 255), 255));

                // Colour xyz uses the same shared-codebook scheme as scales. Alpha bypasses it and
                // is stored as w·255.
                float cMin = data[0].col.x, cMax = data[0].col.x; 
                foreach (var c in data) { 
                    cMin = Mathf.Min(cMin, c.col.x, c.col.y, c.col.z); 
                    cMax = Mathf.Max(cMax, c.col.x, c.col.y, c.col.z); 
                }
                float cRange = Mathf.Max(cMax - cMin, 1e-5f); 
                float[] cCb = new float[256]; 
                for (int i = 0; i < 256; i++) cCb[i] = cMin + (i / 255f) * cRange;
                Save(Path.Combine(dir, "sh0.webp"), w, h, count, i => new Color32((byte)((data[i].col.x - cMin) / cRange * 255), (byte)((data[i].col.y - cMin) / cRange * 255), (byte)((data[i].col.z - cMin) / cRange * 255), (byte)(data[i].col.w * 255)));

                // The keys match what ReadAndDequantize and InternalMeta read (count, means
                // mins/maxs, and the scales and sh0 codebooks), so a written chunk can be read
                // back by this packer.
                string meta = $"{{\"version\":2,\"count\":{count},\"means\":{{\"mins\":[{mnL.x:G7},{mnL.y:G7},{mnL.z:G7}],\"maxs\":[{mxL.x:G7},{mxL.y:G7},{mxL.z:G7}],\"files\":[\"means_l.webp\",\"means_u.webp\"]}},\"scales\":{{\"codebook\":[{string.Join(",", sCb.Select(v => v.ToString("G7")))}],\"files\":[\"scales.webp\"]}},\"quats\":{{\"files\":[\"quats.webp\"]}},\"sh0\":{{\"codebook\":[{string.Join(",", cCb.Select(v => v.ToString("G7")))}],\"files\":[\"sh0.webp\"]}}}}";
                File.WriteAllText(Path.Combine(dir, "meta.json"), meta);
            }

            /// <summary>
            /// Only the first c pixels are filled. The rest of the w·h texture stays as zeroed
            /// Color32.
            /// </summary>
            private static void Save(string p, int w, int h, int c, Func<int, Color32> f) { 
                Color32[] pix = new Color32[w * h]; 
                System.Threading.Tasks.Parallel.For(0, c, i => pix[i] = f(i)); 
                // The last argument creates the texture as linear, so stored bytes go through
                // without colour-space conversion.
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false, true); 
                t.SetPixels32(pix); t.Apply(); File.WriteAllBytes(p, t.EncodeToPNG()); 
                DestroyImmediate(t); 
            }

            private static Color32 QPos(Vector3 v, Vector3 min, Vector3 max, bool low) { 
                float sx = Mathf.Clamp01((v.x - min.x) / (max.x - min.x)); 
                float sy = Mathf.Clamp01((v.y - min.y) / (max.y - min.y)); 
                float sz = Mathf.Clamp01((v.z - min.z) / (max.z - min.z)); 
                // A value of 65535 is the top of the range, so ix>>8 becomes 255 and ix&255
                // becomes 255. When an axis has zero extent, (max-min) is 0/0 = NaN, and the result
                // depends on how NaN is clamped and cast.
                int ix = (int)(sx * 65535), iy = (int)(sy * 65535), iz = (int)(sz * 65535); 
                // For ix=4660 (0x1234), the low byte is 0x34 = 52 and the high byte is 0x12 = 18,
                // which the reader recombines as high<<8 | low.
                return low ? new Color32((byte)(ix & 255), (byte)(iy & 255), (byte)(iz & 255), 255) : new Color32((byte)(ix >> 8), (byte)(iy >> 8), (byte)(iz >> 8), 255); 
            }
        }

        // =================================================================================
        // 7. JSON HELPER
        // =================================================================================

        [Serializable] 
        private class InternalMeta { 
            /// <summary>
            /// Field names must match the meta.json keys exactly, because JsonUtility binds by
            /// name.
            /// </summary>
            public int count; 
            public MMeans means; 
            public MBook scales, sh0; 
        }

        [Serializable] 
        private class MMeans { 
            public float[] mins, maxs; 
        }

        [Serializable] 
        private class MBook { 
            public float[] codebook; 
        }

        /// <summary>
        /// The result has lodLevels, the shared chunk filename list, a null environment, and the
        /// node tree written recursively.
        /// </summary>
        private string SerializeMasterMeta(int levels, List<string> files, BNode root)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{{\"lodLevels\":{levels},\"filenames\":[{string.Join(",", files.Select(f => "\"" + f + "\""))}],\"environment\":null,\"tree\":");
            WriteNodeJson(sb, root);
            sb.Append("}");
            return sb.ToString();
        }

        private void WriteNodeJson(StringBuilder sb, BNode n)
        {
            // Bounds use five fixed decimals. Each node object is left open here so lods and
            // children can be appended before the closing brace.
            sb.Append(string.Format(CultureInfo.InvariantCulture, 
                "{{\"bound\":{{\"min\":[{0:F5},{1:F5},{2:F5}],\"max\":[{3:F5},{4:F5},{5:F5}]}}", 
                n.min.x, n.min.y, n.min.z, n.max.x, n.max.y, n.max.z));

            // lods is keyed by LOD level and holds only the levels this leaf actually contains.
            if (n.lodRefs.Count > 0) { 
                sb.Append(",\"lods\":{" + string.Join(",", n.lodRefs.Select(kv => 
                    $"\"{kv.Key}\":{{\"file\":{kv.Value.fileIndex},\"offset\":{kv.Value.offset},\"count\":{kv.Value.count}}}")) + "}"); 
            }
            
            // Each child is written only when present, with a comma only between two children.
            if (n.left != null || n.right != null) {
                sb.Append(",\"children\":[");
                if (n.left != null) WriteNodeJson(sb, n.left);
                if (n.left != null && n.right != null) sb.Append(",");
                if (n.right != null) WriteNodeJson(sb, n.right);
                sb.Append("]");
            }
            sb.Append("}");
        }

        // =================================================================================
        // 8. STRUCTS & UTILS
        // =================================================================================

        public struct Splat { 
            public Vector3 pos, scl; 
            public Vector4 rot, col; 
            /// <summary>
            /// lodLevel is the position of the source file in the ordered list, not a value read
            /// from the file.
            /// </summary>
            public int lodLevel; // Nombre entier représentant le niveau (0, 1, 2...)
        }

        private byte[] ReadZipBytes(ZipArchive zip, string name) 
        { 
            var e = zip.GetEntry(name); 
            // A missing entry gives null, which LoadTex passes on and ReadAndDequantize treats as
            // a missing texture.
            if (e == null) return null; 
            using (var s = e.Open()) { 
                var ms = new MemoryStream(); 
                s.CopyTo(ms); 
                return ms.ToArray(); 
            } 
        }

        private Texture2D LoadTex(byte[] b) 
        { 
            if (b == null) return null; 
            // The 2×2 size is a placeholder. LoadImage replaces the size and pixels with those of
            // the decoded image.
            Texture2D t = new Texture2D(2, 2); 
            t.LoadImage(b); 
            return t; 
        }
    }
}

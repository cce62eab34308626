/*
 * Turns binary glTF (GLB) files into Unity GameObjects. LoadGlb resolves the path and splits the
 * file into its JSON and binary chunks. ParseGLTF deserializes the JSON with Newtonsoft.Json into
 * the private GLTF* classes, builds meshes through the accessor readers, makes materials with
 * CreateMaterial and textures from embedded images, and rebuilds the node tree under one root
 * object. That root is kept inactive in a static per-path cache as a prefab, and each successful
 * call returns a fresh active clone of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace DropCrate
{
    /// <summary>
    /// A lightweight pure C# GLB parser that builds Unity objects directly from GLB files.
    /// </summary>
    public static class DropCrateGlb
    {
        /// <summary>
        /// Keyed by the resolved path and compared without regard to case, so a later load of the
        /// same file only clones. Entries are added only after a successful parse, so a file that
        /// failed is read again on the next call.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_cachedPrefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a new active instance, or null when the file is missing, the header is bad, a
        /// chunk is absent, parsing yields nothing or an exception occurs. From
        /// sourceMaterialTemplate only the shader is taken.
        /// </summary>
        public static GameObject LoadGlb(string fileNameOrPath, Material sourceMaterialTemplate = null)
        {
            // A path that exists as given wins. Otherwise the name goes through
            // DropCratePlugin.PluginFile, and that result must exist too.
            string fullPath = File.Exists(fileNameOrPath) ? fileNameOrPath : DropCratePlugin.PluginFile(fileNameOrPath);

            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
            {
                DropCratePlugin.Log.LogError($"DropCrateGlb: Model file not found: {fileNameOrPath}");
                return null;
            }

            // A cached prefab that Unity has destroyed compares equal to null, so the file is
            // parsed again and the entry is overwritten.
            if (s_cachedPrefabs.TryGetValue(fullPath, out var cachedPrefab) && cachedPrefab != null)
            {
                // The prefab is stored inactive, so its clones start inactive and must be switched
                // on.
                GameObject cachedInstance = UnityEngine.Object.Instantiate(cachedPrefab);
                cachedInstance.SetActive(true);
                return cachedInstance;
            }

            try
            {
                byte[] fileData = File.ReadAllBytes(fullPath);
                // Twenty bytes is the 12-byte file header plus one 8-byte chunk header, the least
                // that can hold any chunk.
                if (fileData.Length < 20 || BitConverter.ToUInt32(fileData, 0) != 0x46546C67) // "glTF"
                {
                    DropCratePlugin.Log.LogError($"DropCrateGlb: File is not a valid GLB: {fullPath}");
                    return null;
                }

                // Skips the 12-byte header of magic, version and total length. The loop below
                // walks the chunks from there.
                int offset = 12;
                string jsonContent = null;
                byte[] binContent = null;

                while (offset < fileData.Length)
                {
                    // Rounds up to a multiple of four; for example 13 becomes 16, and 16 stays 16.
                    offset = (offset + 3) & ~3; // 4-byte alignment
                    // Trailing bytes too short for a chunk header end the walk.
                    if (offset + 8 > fileData.Length) break;

                    uint chunkLength = BitConverter.ToUInt32(fileData, offset);
                    uint chunkType = BitConverter.ToUInt32(fileData, offset + 4);
                    offset += 8;

                    // A later chunk of the same type replaces an earlier one. Other chunk types
                    // are skipped by the length step at the loop's end.
                    if (chunkType == 0x4E4F534A) // "JSON"
                    {
                        // A chunkLength that runs past the end of the file throws here or in
                        // BlockCopy, and the catch below logs it.
                        jsonContent = System.Text.Encoding.UTF8.GetString(fileData, offset, (int)chunkLength);
                    }
                    else if (chunkType == 0x004E4942) // "BIN\0"
                    {
                        binContent = new byte[chunkLength];
                        Buffer.BlockCopy(fileData, offset, binContent, 0, (int)chunkLength);
                    }

                    offset += (int)chunkLength;
                }

                // A JSON-only file ends here with null and no log message.
                if (string.IsNullOrEmpty(jsonContent) || binContent == null)
                {
                    return null;
                }

                // The shader is chosen once and shared by every material built for this file.
                Shader shaderToUse = (sourceMaterialTemplate != null) ? sourceMaterialTemplate.shader : FindValidShader();
                GameObject prefabRoot = ParseGLTF(jsonContent, binContent, shaderToUse, Path.GetFileNameWithoutExtension(fullPath));

                if (prefabRoot != null)
                {
                    // Deactivated before caching so the template neither renders nor runs.
                    // DontDestroyOnLoad keeps it alive across scene loads for later clones.
                    prefabRoot.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
                    s_cachedPrefabs[fullPath] = prefabRoot;

                    GameObject loadedInstance = UnityEngine.Object.Instantiate(prefabRoot);
                    loadedInstance.SetActive(true);
                    return loadedInstance;
                }
            }
            catch (Exception ex)
            {
                DropCratePlugin.Log.LogError($"DropCrateGlb: Exception loading GLB {fullPath}: {ex}");
            }

            return null;
        }

        /// <summary>
        /// Tries Shader.Find in a fixed order of preference. It then scans all loaded Shader
        /// objects by name, which can find shaders that Shader.Find misses, and last tries two
        /// built-in names. It can still return null.
        /// </summary>
        public static Shader FindValidShader()
        {
            Shader shader = Shader.Find("Custom/Piece") ??
                            Shader.Find("Custom/StaticObject") ??
                            Shader.Find("Custom/Creature") ??
                            Shader.Find("Standard");

            if (shader != null) return shader;

            try
            {
                // Any error in the scan is swallowed so the final fallback still runs.
                Shader[] allShaders = Resources.FindObjectsOfTypeAll<Shader>();
                foreach (Shader s in allShaders)
                {
                    // The scan matches only these three names.
                    if (s.name == "Custom/Piece" || s.name == "Custom/StaticObject" || s.name == "Standard")
                        return s;
                }
            }
            catch {}

            return Shader.Find("Diffuse") ?? Shader.Find("Unlit/Texture");
        }

        // --- JSON GLTF Specifications (using Newtonsoft.Json) ---

        [Serializable] private class GLTFRoot { public GLTFScene[] scenes; public GLTFNode[] nodes; public GLTFMesh[] meshes; public GLTFMaterial[] materials; public GLTFAccessor[] accessors; public GLTFBufferView[] bufferViews; public GLTFTexture[] textures; public GLTFImage[] images; }
        [Serializable] private class GLTFMesh { public string name; public GLTFPrimitive[] primitives; }
        /// <summary>
        /// Newtonsoft leaves these initializers in place when the JSON omits the key, so -1 marks
        /// an absent index throughout ParseGLTF.
        /// </summary>
        [Serializable] private class GLTFPrimitive { public GLTFAttributes attributes; public int indices = -1; public int material = -1; }
        /// <summary>
        /// The field names match the glTF attribute keys exactly, because the JSON is mapped onto
        /// fields by name.
        /// </summary>
        [Serializable] private class GLTFAttributes { public int POSITION = -1; public int NORMAL = -1; public int TEXCOORD_0 = -1; }
        [Serializable] private class GLTFNode { public string name; public float[] translation; public float[] rotation; public float[] scale; public int[] children; public int mesh = -1; }
        [Serializable] private class GLTFMaterial { public string name; public GLTFPBR pbrMetallicRoughness; }
        /// <summary>
        /// The factors are nullable so that an absent factor leaves the shader's own default
        /// untouched.
        /// </summary>
        [Serializable] private class GLTFPBR { public float[] baseColorFactor; public float? metallicFactor; public float? roughnessFactor; public GLTFTextureInfo baseColorTexture; }
        [Serializable] private class GLTFTextureInfo { public int index = -1; }
        /// <summary>
        /// Only images stored in a buffer view are decoded. Any other image keeps -1 and yields no
        /// texture.
        /// </summary>
        [Serializable] private class GLTFImage { public string name; public int bufferView = -1; }
        [Serializable] private class GLTFTexture { public int source = -1; }
        [Serializable] private class GLTFAccessor { public int bufferView; public int byteOffset; public int componentType; public int count; public string type; }
        /// <summary>
        /// byteStride is 0 when absent, which means tightly packed. The readers then use the
        /// element size as the stride.
        /// </summary>
        [Serializable] private class GLTFBufferView { public int byteOffset; public int byteLength; public int byteStride; }
        [Serializable] private class GLTFScene { public int[] nodes; }

        /// <summary>
        /// Builds the object in stages whose order matters. It makes meshes and materials first,
        /// then one GameObject per node, then the parenting. Mesh attachment comes after parenting
        /// because it shifts each node's children. Scene roots are attached under rootObj last.
        /// </summary>
        private static GameObject ParseGLTF(string json, byte[] binData, Shader shader, string rootName)
        {
            GameObject rootObj = new GameObject(rootName);

            GLTFRoot gltf = Newtonsoft.Json.JsonConvert.DeserializeObject<GLTFRoot>(json);
            if (gltf == null) return null;

            // Null arrays become empty arrays so that every later index check can compare against
            // Length.
            GLTFBufferView[] bufferViews = gltf.bufferViews ?? new GLTFBufferView[0];
            GLTFAccessor[] accessors = gltf.accessors ?? new GLTFAccessor[0];
            GLTFMesh[] meshes = gltf.meshes ?? new GLTFMesh[0];
            GLTFMaterial[] mats = gltf.materials ?? new GLTFMaterial[0];
            GLTFNode[] nodes = gltf.nodes ?? new GLTFNode[0];
            GLTFTexture[] texs = gltf.textures ?? new GLTFTexture[0];
            GLTFImage[] images = gltf.images ?? new GLTFImage[0];

            Dictionary<int, Texture2D> texCache = new Dictionary<int, Texture2D>();
            // Decodes an embedded image at most once per image index, so materials that share an
            // image share one Texture2D. A failed decode is not cached and is tried again by the
            // next material that refers to it.
            Func<int, Texture2D> loadTextureFromImage = (imageIndex) =>
            {
                if (imageIndex < 0 || imageIndex >= images.Length) return null;
                if (texCache.TryGetValue(imageIndex, out var cached)) return cached;

                GLTFImage img = images[imageIndex];
                if (img.bufferView < 0 || img.bufferView >= bufferViews.Length) return null;

                GLTFBufferView bv = bufferViews[img.bufferView];
                // An image whose buffer view runs past the BIN chunk gives no texture and throws
                // nothing.
                if (bv.byteOffset + bv.byteLength > binData.Length) return null;

                byte[] imageBytes = new byte[bv.byteLength];
                Buffer.BlockCopy(binData, bv.byteOffset, imageBytes, 0, bv.byteLength);

                // The 2x2 size is only a placeholder. LoadImage replaces the size and contents
                // with the decoded PNG or JPEG data.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(imageBytes))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                tex.name = img.name ?? $"img_{imageIndex}";
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                texCache[imageIndex] = tex;
                return tex;
            };

            // These three arrays are indexed by glTF mesh index and are read later by the nodes
            // that reference each mesh.
            Mesh[] builtMeshes = new Mesh[meshes.Length];
            Material[][] meshMaterials = new Material[meshes.Length][];
            Vector3[] meshCenters = new Vector3[meshes.Length];

            for (int m = 0; m < meshes.Length; m++)
            {
                GLTFMesh gltfMesh = meshes[m];
                Mesh unityMesh = new Mesh { name = gltfMesh.name ?? $"Mesh_{m}" };

                // A mesh without primitives stays empty, with no material array and a centre of
                // zero.
                if (gltfMesh.primitives != null && gltfMesh.primitives.Length > 0)
                {
                    // All primitives are merged into one Mesh. Each primitive adds one triangle
                    // list, which becomes its submesh, and one material at the same position in
                    // allMaterials.
                    List<Vector3> allVertices = new List<Vector3>();
                    List<Vector3> allNormals = new List<Vector3>();
                    List<Vector2> allUVs = new List<Vector2>();
                    List<int[]> allTriangles = new List<int[]>(); // One triangle list per primitive / submesh
                    List<Material> allMaterials = new List<Material>();

                    for (int p = 0; p < gltfMesh.primitives.Length; p++)
                    {
                        GLTFPrimitive prim = gltfMesh.primitives[p];
                        // Example: if primitive 0 added 24 vertices, primitive 1 starts at 24, so
                        // its index 0 becomes 24 below.
                        int vertexOffset = allVertices.Count;

                        Vector3[] pos = (prim.attributes != null && prim.attributes.POSITION >= 0 && prim.attributes.POSITION < accessors.Length)
                            ? ReadVec3Accessor(accessors[prim.attributes.POSITION], bufferViews, binData) : null;
                        Vector3[] norm = (prim.attributes != null && prim.attributes.NORMAL >= 0 && prim.attributes.NORMAL < accessors.Length)
                            ? ReadVec3Accessor(accessors[prim.attributes.NORMAL], bufferViews, binData) : null;
                        Vector2[] uvs = (prim.attributes != null && prim.attributes.TEXCOORD_0 >= 0 && prim.attributes.TEXCOORD_0 < accessors.Length)
                            ? ReadVec2Accessor(accessors[prim.attributes.TEXCOORD_0], bufferViews, binData) : null;

                        if (pos != null)
                        {
                            allVertices.AddRange(pos);
                            // Missing or mismatched normals and UVs are padded, so both lists
                            // always hold one entry per vertex, as the Mesh setters require.
                            if (norm != null && norm.Length == pos.Length) allNormals.AddRange(norm);
                            else for (int i = 0; i < pos.Length; i++) allNormals.Add(Vector3.up);

                            if (uvs != null && uvs.Length == pos.Length) allUVs.AddRange(uvs);
                            else for (int i = 0; i < pos.Length; i++) allUVs.Add(Vector2.zero);
                        }

                        // Indices are local to their primitive. Shifting them by vertexOffset
                        // makes them point into the merged vertex list.
                        if (prim.indices >= 0 && prim.indices < accessors.Length)
                        {
                            int[] indices = ReadIndicesAccessor(accessors[prim.indices], bufferViews, binData);
                            if (indices != null)
                            {
                                int[] shiftedIndices = new int[indices.Length];
                                for (int i = 0; i < indices.Length; i++)
                                {
                                    shiftedIndices[i] = indices[i] + vertexOffset;
                                }
                                allTriangles.Add(shiftedIndices);
                            }
                        }
                        else if (pos != null)
                        {
                            // A primitive without indices draws its vertices in order.
                            int[] sequentialIndices = new int[pos.Length];
                            for (int i = 0; i < pos.Length; i++)
                            {
                                sequentialIndices[i] = i + vertexOffset;
                            }
                            allTriangles.Add(sequentialIndices);
                        }

                        // The texture is found through two lookups: from the material's texture
                        // index to the texture, then from the texture's source to the image.
                        if (prim.material >= 0 && prim.material < mats.Length)
                        {
                            GLTFMaterial gltfMat = mats[prim.material];
                            Texture2D primTexture = null;

                            int texIndex = gltfMat.pbrMetallicRoughness?.baseColorTexture?.index ?? -1;
                            if (texIndex >= 0 && texIndex < texs.Length)
                            {
                                int imgIndex = texs[texIndex].source;
                                primTexture = loadTextureFromImage(imgIndex);
                            }

                            allMaterials.Add(CreateMaterial(gltfMat, shader, primTexture));
                        }
                        else
                        {
                            // A primitive with no valid material still gets a plain white one, so
                            // the materials keep in step with the primitives.
                            allMaterials.Add(new Material(shader) { color = Color.white });
                        }
                    }

                    // The default 16-bit index format reaches only 65535. A merged mesh of, say,
                    // 70000 vertices switches to 32-bit indices.
                    if (allVertices.Count > 65535)
                    {
                        unityMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    }

                    // Moves the vertices so the centre of their bounding box sits at the origin.
                    // Example: min (0,0,0) and max (2,4,2) give a centre of (1,2,1), which is
                    // subtracted from every vertex.
                    Vector3 centerBounds = Vector3.zero;
                    if (allVertices.Count > 0)
                    {
                        Vector3 minBounds = allVertices[0];
                        Vector3 maxBounds = allVertices[0];
                        for (int bIdx = 1; bIdx < allVertices.Count; bIdx++)
                        {
                            minBounds = Vector3.Min(minBounds, allVertices[bIdx]);
                            maxBounds = Vector3.Max(maxBounds, allVertices[bIdx]);
                        }
                        centerBounds = (minBounds + maxBounds) * 0.5f;
                        for (int vIdx = 0; vIdx < allVertices.Count; vIdx++)
                        {
                            allVertices[vIdx] -= centerBounds;
                        }
                    }
                    // The centre is kept so that the node pass can add it back to the node's
                    // position.
                    meshCenters[m] = centerBounds;

                    unityMesh.SetVertices(allVertices);
                    unityMesh.SetNormals(allNormals);
                    unityMesh.SetUVs(0, allUVs);

                    // Assign one submesh per primitive
                    unityMesh.subMeshCount = allTriangles.Count;
                    // Submesh i draws with material i of this mesh's array.
                    for (int sub = 0; sub < allTriangles.Count; sub++)
                    {
                        unityMesh.SetTriangles(allTriangles[sub], sub);
                    }

                    meshMaterials[m] = allMaterials.ToArray();
                }

                unityMesh.RecalculateNormals();
                unityMesh.RecalculateBounds();
                builtMeshes[m] = unityMesh;
            }

            // Every node object is created before any parenting, because a child index may point
            // to a node later in the array.
            GameObject[] nodeObjects = new GameObject[nodes.Length];
            for (int n = 0; n < nodes.Length; n++)
            {
                nodeObjects[n] = new GameObject(nodes[n].name ?? $"Node_{n}");
                GLTFNode gNode = nodes[n];

                if (gNode.translation != null && gNode.translation.Length == 3)
                    nodeObjects[n].transform.localPosition = new Vector3(gNode.translation[0], gNode.translation[1], gNode.translation[2]);
                // Unity's Quaternion constructor takes x, y, z, w, the same order in which glTF
                // stores a rotation.
                if (gNode.rotation != null && gNode.rotation.Length == 4)
                    nodeObjects[n].transform.localRotation = new Quaternion(gNode.rotation[0], gNode.rotation[1], gNode.rotation[2], gNode.rotation[3]);
                if (gNode.scale != null && gNode.scale.Length == 3)
                    nodeObjects[n].transform.localScale = new Vector3(gNode.scale[0], gNode.scale[1], gNode.scale[2]);
            }

            for (int n = 0; n < nodes.Length; n++)
            {
                if (nodes[n].children != null)
                {
                    foreach (int childIdx in nodes[n].children)
                    {
                        if (childIdx >= 0 && childIdx < nodeObjects.Length)
                        {
                            // Passing false keeps the glTF values as local values rather than
                            // preserving world positions.
                            nodeObjects[childIdx].transform.SetParent(nodeObjects[n].transform, false);
                        }
                    }
                }
            }

            // This pass must follow the parenting pass, because it walks the transform's current
            // children.
            for (int n = 0; n < nodes.Length; n++)
            {
                GLTFNode gNode = nodes[n];
                GameObject obj = nodeObjects[n];

                if (gNode.mesh >= 0 && gNode.mesh < builtMeshes.Length)
                {
                    // The mesh's recentring offset is added back in the node's rotation and scale,
                    // and taken off the node's children so they keep their glTF places.
                    obj.transform.localPosition += obj.transform.localRotation * Vector3.Scale(obj.transform.localScale, meshCenters[gNode.mesh]);
                    // Example: with centre (1,2,1), scale 2 and no rotation, the node moves by
                    // (2,4,2). A child at (0,0,0) moves to (-1,-2,-1) in the node's space, which
                    // is (-2,-4,-2) once scaled, so the two shifts cancel.
                    foreach (Transform child in obj.transform)
                    {
                        child.localPosition -= meshCenters[gNode.mesh];
                    }

                    MeshFilter mf = obj.AddComponent<MeshFilter>();
                    // Nodes that use the same glTF mesh share one Mesh and one material array.
                    mf.sharedMesh = builtMeshes[gNode.mesh];

                    MeshRenderer mr = obj.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = meshMaterials[gNode.mesh];
                }
            }

            // The root nodes of every scene go under rootObj, not only those of one scene.
            bool anyRootInScene = false;
            GLTFScene[] scenes = gltf.scenes ?? new GLTFScene[0];
            foreach (var scene in scenes)
            {
                if (scene.nodes != null)
                {
                    foreach (int rootNodeIdx in scene.nodes)
                    {
                        if (rootNodeIdx >= 0 && rootNodeIdx < nodeObjects.Length)
                        {
                            nodeObjects[rootNodeIdx].transform.SetParent(rootObj.transform, false);
                            anyRootInScene = true;
                        }
                    }
                }
            }

            // With no usable scene, each node left without a parent becomes a direct child of the
            // root.
            if (!anyRootInScene)
            {
                for (int n = 0; n < nodeObjects.Length; n++)
                {
                    if (nodeObjects[n].transform.parent == null)
                    {
                        nodeObjects[n].transform.SetParent(rootObj.transform, false);
                    }
                }
            }

            return rootObj;
        }

        /// <summary>
        /// Reads count elements as three 32-bit floats each. A byteStride of 0 means 12 bytes per
        /// element. Example: an interleaved view with stride 32 places element 2 at byteOffset plus
        /// 64. Elements past the end of binData stay zero.
        /// </summary>
        private static Vector3[] ReadVec3Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
            GLTFBufferView bv = bufferViews[accessor.bufferView];
            int byteOffset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int stride = bv.byteStride > 0 ? bv.byteStride : 12;

            Vector3[] arr = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                int off = byteOffset + (i * stride);
                if (off + 12 <= binData.Length)
                {
                    arr[i] = new Vector3(
                        BitConverter.ToSingle(binData, off),
                        BitConverter.ToSingle(binData, off + 4),
                        BitConverter.ToSingle(binData, off + 8)
                    );
                }
            }
            return arr;
        }

        /// <summary>
        /// Works like the Vec3 reader with two floats per element and a packed stride of 8.
        /// </summary>
        private static Vector2[] ReadVec2Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
            GLTFBufferView bv = bufferViews[accessor.bufferView];
            int byteOffset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int stride = bv.byteStride > 0 ? bv.byteStride : 8;

            Vector2[] arr = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                int off = byteOffset + (i * stride);
                if (off + 8 <= binData.Length)
                {
                    float u = BitConverter.ToSingle(binData, off);
                    float v = BitConverter.ToSingle(binData, off + 4);
                    // glTF puts the texture origin at the top left and Unity puts it at the
                    // bottom, so v is flipped. For example, 0.25 becomes 0.75.
                    arr[i] = new Vector2(u, 1f - v); // Vertical flip (1 - v)
                }
            }
            return arr;
        }

        /// <summary>
        /// Widens the indices to int by component type, using the accessor's count. Entries past
        /// the end of binData stay zero.
        /// </summary>
        private static int[] ReadIndicesAccessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
            GLTFBufferView bv = bufferViews[accessor.bufferView];
            int byteOffset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;

            int[] arr = new int[count];
            if (accessor.componentType == 5123) // UnsignedShort
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 2;
                for (int i = 0; i < count; i++)
                {
                    int off = byteOffset + (i * stride);
                    if (off + 2 <= binData.Length) arr[i] = BitConverter.ToUInt16(binData, off);
                }
            }
            else if (accessor.componentType == 5125) // UnsignedInt
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 4;
                for (int i = 0; i < count; i++)
                {
                    int off = byteOffset + (i * stride);
                    if (off + 4 <= binData.Length) arr[i] = BitConverter.ToInt32(binData, off);
                }
            }
            else if (accessor.componentType == 5121) // UnsignedByte
            {
                // Byte indices ignore byteStride and are read as packed bytes.
                for (int i = 0; i < count; i++)
                {
                    int off = byteOffset + i;
                    if (off < binData.Length) arr[i] = binData[off];
                }
            }
            return arr;
        }

        /// <summary>
        /// Builds a material from the glTF base colour, texture, metallic and roughness values.
        /// Each value is written only to the property names the shader declares, because different
        /// shaders use different names.
        /// </summary>
        private static Material CreateMaterial(GLTFMaterial mat, Shader shader, Texture2D baseTexture)
        {
            Material m = new Material(shader ?? FindValidShader());

            m.name = mat.name ?? "DropCrateMat";

            if (baseTexture != null)
            {
                m.mainTexture = baseTexture;
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", baseTexture);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", baseTexture);
                if (m.HasProperty("_Albedo")) m.SetTexture("_Albedo", baseTexture);
            }

            Color albedo = Color.white;
            if (mat.pbrMetallicRoughness != null)
            {
                GLTFPBR pbr = mat.pbrMetallicRoughness;
                if (pbr.baseColorFactor != null && pbr.baseColorFactor.Length == 4)
                {
                    Color glbColor = new Color(pbr.baseColorFactor[0], pbr.baseColorFactor[1], pbr.baseColorFactor[2], pbr.baseColorFactor[3]);
                    // A base colour that is nearly transparent becomes white. So does a textured
                    // colour that is nearly black. Example: (0.05, 0.05, 0.05, 1) with a texture
                    // becomes white, so the texture is not darkened; without a texture it is kept.
                    if (glbColor.a <= 0.01f || (baseTexture != null && glbColor.r <= 0.08f && glbColor.g <= 0.08f && glbColor.b <= 0.08f))
                    {
                        glbColor = Color.white;
                    }
                    albedo = glbColor;
                }

                if (pbr.metallicFactor.HasValue && m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Clamp01(pbr.metallicFactor.Value));
                if (pbr.roughnessFactor.HasValue)
                {
                    // Smoothness is the inverse of roughness. Example: roughness 0.3 gives 0.7,
                    // and roughness -0.2 gives 1.2, which is clamped to 1.
                    float smoothness = Mathf.Clamp01(1f - pbr.roughnessFactor.Value);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
                    if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
                }
            }

            m.color = albedo;
            if (m.HasProperty("_Color")) m.SetColor("_Color", albedo);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", albedo);
            // A cull mode of 0 is Off, so faces render from both sides when the shader exposes
            // _Cull.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0);
            // 2000 is Unity's Geometry queue, the queue for opaque objects.
            m.renderQueue = 2000;

            return m;
        }
    }
}

/*
 * Turns a sprite into a standalone texture the size of its rect by drawing the sprite's own mesh
 * into a temporary render texture and reading the pixels back. Bake checks a cache keyed by name
 * and rounded rect size. BakeInternal then builds a centered mesh through BuildMesh, draws it with
 * the shared material from GetMaterial and copies the result out. Reset destroys every cached
 * texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StartingAbilityPicker {
    /// <summary>
    /// Sprite 烘焙器 —— 将 Sprite 的（含非矩形）网格用 Graphics.DrawMeshNow 按 UV 采样
    /// 绘制到 RenderTexture 并读回为 Texture2D。
    /// </summary>
    public static class SpriteBaker {
        private static readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();
        private static Material? _material;

        public static Texture2D? Bake(Sprite sprite) {
            if (sprite == null || sprite.texture == null) return null;

            // For example, a 63.6 x 32 rect named "Icon" gives "Icon_64x32"; sprites with the same
            // name and rounded size share one entry.
            var key = $"{sprite.name}_{Mathf.RoundToInt(sprite.rect.width)}x{Mathf.RoundToInt(sprite.rect.height)}";
            if (_cache.TryGetValue(key, out var cached) && cached != null) return cached;

            Texture2D? baked = null;
            try {
                baked = BakeInternal(sprite);
            } catch (Exception e) {
                Plugin.Log.LogWarning($"[SpriteBake] 烘焙失败 '{sprite.name}': {e.Message}");
            }
            // Failures are not cached, so the next call tries again. The fallback returns the
            // sprite's whole source texture, not just its rect.
            if (baked != null) _cache[key] = baked;
            // 烘焙失败时回退到 sprite.texture
            return baked ?? sprite.texture;
        }

        private static Texture2D? BakeInternal(Sprite sprite) {
            var rect = sprite.rect;
            // Rounded up with a floor of 1, so a rect 0.4 pixels wide still bakes to 1 pixel.
            int w = Mathf.Max(1, Mathf.CeilToInt(rect.width));
            int h = Mathf.Max(1, Mathf.CeilToInt(rect.height));

            var mesh = BuildMesh(sprite, out float scale);
            var mat = GetMaterial();
            if (mat == null) throw new Exception("无可用的烘焙 shader");
            mat.mainTexture = sprite.texture;

            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            var prevActive = RenderTexture.active;
            try {
                RenderTexture.active = rt;
                // Cleared to transparent so pixels outside the sprite's triangles stay at alpha 0.
                GL.Clear(true, true, Color.clear);
                GL.PushMatrix();
                // Pixel coordinates run from (0,0) at the bottom-left to (w,h) at the top-right,
                // matching the ReadPixels rect below.
                GL.LoadPixelMatrix(0, w, 0, h);
                if (mat.SetPass(0)) {
                    // 网格顶点为以包围盒中心为轴的局部空间；以矩形中心平移 + 均匀缩放
                    // 使网格填满 sprite.rect（保留原始长宽比）。
                    var m = Matrix4x4.TRS(new Vector3(w * 0.5f, h * 0.5f, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
                    Graphics.DrawMeshNow(mesh, m);
                }
                // ReadPixels copies from RenderTexture.active, which is still the temporary
                // texture here.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply(false, false);
                return tex;
            } finally {
                // The matrix stack, the previous active render texture and the temporary texture
                // are always restored or released, even after a throw.
                GL.PopMatrix();
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static Mesh BuildMesh(Sprite sprite, out float scale) {
            var verts = sprite.vertices;
            var uvs = sprite.uv;
            var tris = sprite.triangles;
            var bounds = sprite.bounds;

            // A near-zero bound size falls back to 1 to avoid dividing by it. For example, a 64x32
            // px rect with bounds of 0.64x0.32 units gives a scale of 100, so one mesh unit
            // becomes 100 pixels.
            float boundW = Mathf.Abs(bounds.size.x) > 1e-5f ? bounds.size.x : 1f;
            float boundH = Mathf.Abs(bounds.size.y) > 1e-5f ? bounds.size.y : 1f;
            // 均匀缩放以保长宽比。
            scale = Mathf.Min(sprite.rect.width / boundW, sprite.rect.height / boundH);

            // Subtracting the bounds center puts the mesh center at the origin, which the TRS in
            // BakeInternal then moves to the middle of the target.
            var center = (Vector2)bounds.center;
            var mesh = new Mesh();
            mesh.name = "Bake_" + sprite.name;
            var centeredVerts = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
                centeredVerts[i] = new Vector3(verts[i].x - center.x, verts[i].y - center.y, 0f);
            mesh.vertices = centeredVerts;
            mesh.uv = uvs;
            var triangleIndices = new int[tris.Length];
            for (int i = 0; i < tris.Length; i++) triangleIndices[i] = tris[i];
            mesh.triangles = triangleIndices;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material? GetMaterial() {
            if (_material != null) return _material;
            // Uses Sprites/Default first and UI/Default if it is missing; the material is built
            // once and reused for every bake.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader == null) return null;
            _material = new Material(shader);
            // 保持纹理缩放为恒等，每像素只对应一次纹理采样。
            _material.mainTextureScale = Vector2.one;
            return _material;
        }

        public static void Reset() {
            // Textures already handed out by Bake are destroyed too, so callers must not keep
            // using them after Reset.
            foreach (var kv in _cache) {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            }
            _cache.Clear();
        }
    }
}

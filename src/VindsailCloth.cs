/*
 * Builds and drives a purely visual sail attached to a player. Attach creates a child object,
 * Build assembles a canopy renderer, four rigging lines and an audio source, and the sail is left
 * hidden. Each Show call reactivates it, retints it when the tier changes, sways and banks it, and
 * re-fans the lines between the shoulders and the canopy; Hide deactivates it. The canopy mesh,
 * the weave texture and the snap clip are generated once, on first need, and cached in statics
 * shared by all instances, while each instance owns its own materials.
 */
namespace Vindsail;

using UnityEngine;

/// <summary>
/// The sail itself: a bellied linen canopy, four rigging lines running to the player's shoulders, and a
/// short flap sound. It is purely cosmetic.
/// </summary>
public class VindsailCloth : MonoBehaviour
{
    /// <summary>
    /// The canopy grid is 10 cells across and 6 along, so each face has 11 × 7 = 77 vertices.
    /// </summary>
    private const int Across = 10;
    private const int Along = 6;
    /// <summary>
    /// Built on the first Build and then reused by every canopy as a shared mesh.
    /// </summary>
    private static Mesh s_mesh;
    private static Texture2D s_weave;
    private static AudioClip s_snap;
    /// <summary>
    /// Lets the missing-shader warning be logged only once, although FindShader runs for every
    /// material created.
    /// </summary>
    private static bool s_shaderWarned;
    /// <summary>
    /// Starts at -1 so the first Show, whose tier is clamped to 1..4, always differs and applies
    /// the tint.
    /// </summary>
    private int m_tier = -1;
    private Transform m_player;
    private MeshRenderer m_canopy;
    private LineRenderer[] m_lines;
    private AudioSource m_audio;
    private Material m_material;

    /// <summary>
    /// Build runs before Hide so the renderers exist, then the sail stays inactive until the first
    /// Show.
    /// </summary>
    internal static VindsailCloth Attach(Player player)
    {
        GameObject holder = new GameObject("VindsailCloth");
        holder.transform.SetParent(player.transform, false);
        VindsailCloth cloth = holder.AddComponent<VindsailCloth>();
        cloth.m_player = player.transform;
        cloth.Build();
        cloth.Hide();
        return cloth;
    }

    /// <summary>A lit cloth material; the same procedural weave doubles as the item art.</summary>
    internal static Material Linen(Color color)
    {
        Shader shader = FindShader();
        // With no shader found, callers get null and keep the renderer's default material.
        if (shader == null) return null;
        Material material = new Material(shader);
        // One weave texture is created lazily and shared by every material this returns.
        if (s_weave == null) s_weave = Weave();
        material.mainTexture = s_weave;
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", s_weave);
        material.color = color;
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        return material;
    }

    internal void Show(int tier, float bank)
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        // Out-of-range tiers are pinned, so 0 shows as tier 1 and 7 as tier 4.
        tier = Mathf.Clamp(tier, 1, 4);
        // Tinting only on a change avoids rewriting the material every frame; with no material,
        // m_tier is never updated.
        if (m_material != null && tier != m_tier)
        {
            m_tier = tier;
            Color tint = TierColor(tier);
            m_material.color = tint;
            if (m_material.HasProperty("_Color")) m_material.SetColor("_Color", tint);
        }
        // Widens the sail per tier: tier 4 gives 1 + 3 × 0.06 = 1.18 on x and z.
        float spread = 1f + (tier - 1) * 0.06f;
        // A sine of amplitude 2.4 becomes ±0.6 degrees of pitch around -7 in the next line, one
        // sway about every 3.7 seconds.
        float breeze = Mathf.Sin(Time.time * 1.7f) * 2.4f;
        transform.localPosition = new Vector3(0f, 2.12f, -0.22f);
        transform.localRotation = Quaternion.Euler(-7f + breeze * 0.25f, 0f, -bank);
        transform.localScale = new Vector3(spread, 1f, spread);
        // The lines are drawn in world space, so they must be re-placed after every transform
        // change.
        PlaceLines();
    }

    internal void Hide()
    {
        if (gameObject.activeSelf) gameObject.SetActive(false);
    }

    internal void PlayOpen()
    {
        if (!VindsailPlugin.OpenSound.Value || m_audio == null) return;
        if (s_snap == null) s_snap = Snap();
        // Checked again because Snap may fail to produce a clip.
        if (s_snap == null) return;
        m_audio.clip = s_snap;
        m_audio.volume = Mathf.Clamp01(VindsailPlugin.SoundVolume.Value);
        m_audio.spatialBlend = 1f;
        m_audio.Play();
    }

    private void Build()
    {
        if (s_mesh == null) s_mesh = Canopy();

        GameObject canopyHolder = new GameObject("canopy");
        canopyHolder.transform.SetParent(transform, false);
        MeshFilter filter = canopyHolder.AddComponent<MeshFilter>();
        filter.sharedMesh = s_mesh;
        m_canopy = canopyHolder.AddComponent<MeshRenderer>();
        m_canopy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        m_canopy.receiveShadows = false;
        // Each sail gets its own material, so retinting in Show changes only this sail.
        m_material = Linen(TierColor(1));
        if (m_material != null) m_canopy.sharedMaterial = m_material;

        m_lines = new LineRenderer[4];
        for (int i = 0; i < m_lines.Length; i++)
        {
            GameObject holder = new GameObject("riser");
            holder.transform.SetParent(transform, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.startWidth = 0.025f;
            line.endWidth = 0.012f;
            // World space lets PlaceLines feed TransformPoint results straight into the endpoints.
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Every riser gets a separate tether material instance.
            Material tether = Linen(new Color(0.45f, 0.38f, 0.28f, 1f));
            if (tether != null) line.material = tether;
            line.startColor = new Color(0.55f, 0.46f, 0.32f, 0.9f);
            line.endColor = new Color(0.35f, 0.3f, 0.22f, 0.9f);
            m_lines[i] = line;
        }

        m_audio = gameObject.AddComponent<AudioSource>();
        m_audio.playOnAwake = false;
        m_audio.spatialBlend = 1f;
        m_audio.minDistance = 2f;
        // The flap fades between 2 and 18 metres.
        m_audio.maxDistance = 18f;
    }

    /// <summary>Fans the four risers from the shoulders to the corners of the canopy.</summary>
    private void PlaceLines()
    {
        if (m_player == null || m_lines == null) return;
        // Shoulder points are in player space, so they follow the player's turn.
        Vector3 leftShoulder = m_player.TransformPoint(new Vector3(-0.22f, 1.35f, 0.08f));
        Vector3 rightShoulder = m_player.TransformPoint(new Vector3(0.22f, 1.35f, 0.08f));
        // Corners are in sail space, so TransformPoint carries the tier spread, sway and bank onto
        // them; ±1.45 sits inside the canopy's half width of 1.65.
        Vector3[] anchors =
        {
            transform.TransformPoint(new Vector3(-1.45f, 0.05f, 0.55f)),
            transform.TransformPoint(new Vector3(-0.7f, 0.2f, 0.7f)),
            transform.TransformPoint(new Vector3(0.7f, 0.2f, 0.7f)),
            transform.TransformPoint(new Vector3(1.45f, 0.05f, 0.55f))
        };
        for (int i = 0; i < m_lines.Length; i++)
        {
            // Risers 0 and 1 go to the left shoulder, 2 and 3 to the right.
            m_lines[i].SetPosition(0, i < 2 ? leftShoulder : rightShoulder);
            m_lines[i].SetPosition(1, anchors[i]);
        }
    }

    private static Color TierColor(int tier)
    {
        switch (tier)
        {
            case 2: return new Color(0.78f, 0.58f, 0.32f, 1f);
            case 3: return new Color(0.55f, 0.68f, 0.74f, 1f);
            case 4: return new Color(0.28f, 0.32f, 0.46f, 1f);
            // Tier 1 and any other value share the cream default.
            default: return new Color(0.9f, 0.84f, 0.68f, 1f);
        }
    }

    /// <summary>
    /// A quadrilateral 3.3 metres across and 1.85 deep, bellied upward in the middle and more so towards
    /// the back, so it reads as draped linen rather than a plank.
    /// </summary>
    private static Mesh Canopy()
    {
        int cols = Across + 1;
        int rows = Along + 1;
        // The underside gets its own copy of the vertices, so its normals do not cancel the top's.
        int under = cols * rows;
        Vector3[] verts = new Vector3[under * 2];
        Vector2[] uvs = new Vector2[under * 2];
        float width = 3.3f;
        float depth = 1.85f;
        for (int r = 0; r < rows; r++)
        {
            // t runs from 0 at the first row to 1 at the last.
            float t = r / (float)Along;
            for (int c = 0; c < cols; c++)
            {
                float s = c / (float)Across;
                float x = (s - 0.5f) * width;
                // z spans -0.6475 to 1.2025, placing 35% of the depth behind the local origin.
                float z = (t - 0.35f) * depth;
                // Parabolic across the width, deeper along the length: at x = 0 the rise is 0.231
                // at t = 0 and 0.42 at t = 1, and 0 at either side edge.
                float belly = (1f - Mathf.Pow(x / (width * 0.5f), 2f)) * 0.42f * (0.55f + 0.45f * t);
                int i = r * cols + c;
                verts[i] = verts[under + i] = new Vector3(x, belly, z);
                uvs[i] = uvs[under + i] = new Vector2(s, t);
            }
        }
        // 10 × 6 quads, two triangles each, three indices, two faces: 720 entries.
        int[] tris = new int[Across * Along * 6 * 2];
        int n = 0;
        for (int r = 0; r < Along; r++)
        {
            for (int c = 0; c < Across; c++)
            {
                int a = r * cols + c;
                int b = a + 1;
                int d = a + cols;
                int e = d + 1;
                // Two triangles per quad, top face, indexed row-major with cols = 11.
                tris[n++] = a; tris[n++] = d; tris[n++] = b;
                tris[n++] = b; tris[n++] = d; tris[n++] = e;
                // This is the same quad with reversed winding on the copy, for the underside.
                tris[n++] = under + a; tris[n++] = under + b; tris[n++] = under + d;
                tris[n++] = under + b; tris[n++] = under + e; tris[n++] = under + d;
            }
        }
        Mesh mesh = new Mesh();
        mesh.name = "vindsail_canopy";
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A procedural linen weave: alternating cream bands, a dark border and a rust chevron.</summary>
    private static Texture2D Weave()
    {
        const int size = 64;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // A 2-pixel dark border on every side.
                bool edge = x < 2 || y < 2 || x >= size - 2 || y >= size - 2;
                // Bands alternate every 4 pixel rows.
                bool row = (y / 4) % 2 == 0;
                // A V between y = 20 and 48: at y = 30 it covers pixels where |x − 32| lies
                // strictly between 4 and 12.
                bool stripe = Mathf.Abs(x - size / 2) < y - 18 && y > 20 && y < 48
                    && Mathf.Abs(x - size / 2) > y - 26;
                Color color = edge ? new Color(0.28f, 0.2f, 0.1f, 1f)
                    : row ? new Color(0.93f, 0.88f, 0.74f, 1f)
                    : new Color(0.82f, 0.74f, 0.56f, 1f);
                // The chevron overrides the band colour.
                if (stripe) color = new Color(0.55f, 0.28f, 0.16f, 1f);
                pixels[y * size + x] = color;
            }
        }
        texture.SetPixels(pixels);
        // Clamp keeps the border from bleeding across edges when filtered.
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read back.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>A short flap of noise and a low thud, no asset to load.</summary>
    private static AudioClip Snap()
    {
        // 7000 samples at 22050 Hz is about 0.32 seconds.
        const int count = 7000;
        float[] data = new float[count];
        // A fixed seed gives the same noise on every run.
        System.Random random = new System.Random(7);
        for (int i = 0; i < count; i++)
        {
            float t = i / (float)count;
            // Peaks near t = 0.36 and reaches zero at t ≈ 0.71, staying silent after that because
            // the clamp holds sin at π.
            float envelope = Mathf.Sin(Mathf.Clamp01(t * 1.4f) * Mathf.PI) * (1f - t);
            float noise = (float)random.NextDouble() * 2f - 1f;
            // About 14 cycles over the clip, roughly 45 Hz, decaying by e^-10 by the end.
            float thud = Mathf.Sin(t * 90f) * Mathf.Exp(-t * 10f);
            data[i] = (noise * 0.55f + thud) * envelope * 0.4f;
        }
        // Mono, 22050 Hz, not streamed.
        AudioClip clip = AudioClip.Create("vindsail_snap", count, 1, 22050, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static Shader FindShader()
    {
        // The first shader found, in this order, is used.
        Shader shader = Shader.Find("Custom/Creature") ?? Shader.Find("Custom/Piece")
            ?? Shader.Find("Diffuse") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default");
        if (shader == null && !s_shaderWarned)
        {
            s_shaderWarned = true;
            VindsailPlugin.Log.LogWarning("Vindsail: no cloth shader, the canopy will be missing.");
        }
        return shader;
    }
}

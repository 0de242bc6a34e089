using TorneRex.Data;
using TorneRex.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;
using U = UnityEngine.Rendering.Universal;

namespace TorneRex.Presentation
{
    /// <summary>
    /// An off-screen 3D stage. ONE camera, ONE pog, rendered to whatever texture you ask
    /// for - so the exact same face you see in the toss renders in the catalogue, the
    /// shop, the upgrade panel and the hero card. No more 2D approximations.
    ///
    /// Lighting is pinned: four white point lights (key, fill, top rim, under) are
    /// parented to the stage itself, so a catalogue render, a shop grid and a thumbnail
    /// agree with each other.
    /// </summary>
    public sealed class PogStudio : MonoBehaviour
    {
        /// Same angle for every snapshot - two shots of one pog must line up.
        public static readonly Quaternion SnapshotRot = Quaternion.Euler(-62f, 16f, 0f);
        public static readonly Quaternion FrontRot    = Quaternion.Euler(-90f, 0f, 0f);
        /// <summary>
        /// Far from the gameplay area, so the stage's point lights (range 9) cannot reach the scene
        /// and the scene's objects stay clear of the stage.
        /// </summary>
        static readonly Vector3 Origin = new Vector3(10000f, 10000f, 10000f);
        static readonly int BaseMap   = Shader.PropertyToID("_BaseMap");
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// The reverse face, shared by every pog.
        public Texture2D backTexture;

        /// Rim segment count for every mesh the studio shows.
        const int VisualSides = 48;

        Camera _cam;
        Transform _disc;
        MeshFilter _mf;
        MeshRenderer _mr;
        MaterialPropertyBlock _frontMpb, _backMpb;
        Shader _lit;

        Material[] _pogMats;              // [front, back] - pog topology, made at Awake
        Material[] _slammerMats;          // [front, back, rim] - rock topology
        bool _slammerMode;                // the stage currently holds the Slammer's materials

        void Awake()
        {
            transform.position = Origin;

            // The studio's own camera + light, parented HERE so one offset moves them both.
            var camGo = new GameObject("StudioCam");
            camGo.transform.SetParent(transform, false);
            camGo.transform.localPosition = new Vector3(0f, 0f, -2.6f);
            _cam = camGo.AddComponent<Camera>();
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // Clear to zero alpha so a snapshot into the ARGB32 texture from NewRT keeps a
            // transparent background around the disc.
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.fieldOfView = 28f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 20f;
            // Disabled, so this camera only renders when Render is called.
            _cam.enabled = false;                          // rendered on demand, never per-frame
            // No shadows, no post-processing - extra cameras are not free on a phone.
            var uad = camGo.AddComponent<U.UniversalAdditionalCameraData>();
            uad.renderPostProcessing = false;
            uad.renderShadows = false;

            MakeLight(new Vector3(1.6f, 2.2f, -2.2f), 1.2f, 9f);   // key
            MakeLight(new Vector3(-2.2f, -0.6f, -1.6f), 0.5f, 9f); // fill
            MakeLight(new Vector3(0.6f, 1.4f, 2.6f), 0.8f, 9f);    // top rim
            MakeLight(new Vector3(-1.4f, -1.6f, 1.6f), 0.4f, 9f);  // under

            var goD = new GameObject("StudioDisc");
            goD.transform.SetParent(transform, false);
            _disc = goD.transform;
            _mf = goD.AddComponent<MeshFilter>();
            _mr = goD.AddComponent<MeshRenderer>();
            _mr.shadowCastingMode = ShadowCastingMode.Off;
            _lit = Shader.Find("Universal Render Pipeline/Lit");

            _pogMats = new[] { new Material(_lit), new Material(_lit) };
            _mr.sharedMaterials = _pogMats;
            _frontMpb = new MaterialPropertyBlock();
            _backMpb = new MaterialPropertyBlock();
        }

        void MakeLight(Vector3 localPos, float intensity, float range)
        {
            var lg = new GameObject("StudioLight");
            lg.transform.SetParent(transform, false);
            lg.transform.localPosition = localPos;
            var l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.intensity = intensity;
            l.range = range;
            l.color = Color.white;
        }

        public void Configure(PogDefinition def, Texture2D frontTex)
        {
            // Defensive: a caller can momentarily hold no definition. Show the stage as
            // it was rather than throwing - the next snap re-Configures it.
            if (def == null) return;
            // It may have just stood in as the Slammer - put the pog's two materials back.
            if (_slammerMode)
            {
                // Restore the pog materials before the property blocks below are set, because
                // Slammer mode cleared blocks 0 and 1.
                _mr.sharedMaterials = _pogMats;
                _slammerMode = false;
            }
            _mf.sharedMesh = DiscMesh.Get(VisualSides, def.radius, def.thickness);

            // Unit-ish: the rim radius comes out at world 0.5 whatever the pog's size,
            // so every shot frames the same and never clips.
            float s = 0.5f / Mathf.Max(0.05f, def.radius);
            _disc.localScale = new Vector3(s, s, s);

            _frontMpb.Clear();
            if (frontTex != null) _frontMpb.SetTexture(BaseMap, frontTex);
            else _frontMpb.SetColor(BaseColor, def.faceUpColor);
            // Block 0 tints the front material and block 1 the back. Setting them per renderer
            // leaves the shared _pogMats untouched.
            _mr.SetPropertyBlock(_frontMpb, 0);

            _backMpb.Clear();
            if (backTexture != null) _backMpb.SetTexture(BaseMap, backTexture);
            else _backMpb.SetColor(BaseColor, def.faceDownColor);
            _mr.SetPropertyBlock(_backMpb, 1);
        }

        /// Stages the Slammer: its own mesh and materials, the rim tinted to its colour.
        public void Configure(SlammerDefinition def, Texture2D frontTex)
        {
            if (def == null) return;
            _mf.sharedMesh = SlammerSkin.Mesh(VisualSides, def.radius, def.thickness);

            float s = 0.5f / Mathf.Max(0.05f, def.radius);
            _disc.localScale = new Vector3(s, s, s);

            // The Slammer materials are built once and reused. Later Slammers only re-tint the rim
            // at index 2.
            if (_slammerMats == null) _slammerMats = SlammerSkin.Materials(_lit, def.color);
            else SlammerSkin.TintRim(_slammerMats[2], def.color);

            if (!_slammerMode)
            {
                _mr.sharedMaterials = _slammerMats;
                // Drop the pog's property blocks, or their texture and colour would override the
                // Slammer's own materials.
                _mr.SetPropertyBlock(null, 0);
                _mr.SetPropertyBlock(null, 1);
                _slammerMode = true;
            }
        }

        /// Configure + render in one call - the common path for thumbnails and previews.
        public void Snapshot(SlammerDefinition def, Texture2D frontTex, RenderTexture rt, Quaternion rot)
        {
            Configure(def, frontTex);
            Render(rt, rot);
        }

        public void Render(RenderTexture rt, Quaternion rot)
        {
            if (rt == null || _cam == null) return;
            _disc.localRotation = rot;

            // SRP render request - works for the offscreen StudioCam without yanking the
            // shared render texture around the way assigning _cam.targetTexture did.
            var req = new U.UniversalRenderPipeline.SingleCameraRequest { destination = rt };
            // When the request path is taken, the camera's targetTexture is never touched.
            if (RenderPipeline.SupportsRenderRequest(_cam, req))
            {
                RenderPipeline.SubmitRenderRequest(_cam, req);
                return;
            }

            // Fallback for the rare platform that rejects the request - still correct.
            var prev = _cam.targetTexture;
            _cam.targetTexture = rt;
            _cam.Render();
            _cam.targetTexture = prev;
        }
        public void Snapshot(PogDefinition def, Texture2D frontTex, RenderTexture rt, Quaternion rot)
        {
            Configure(def, frontTex);
            Render(rt, rot);
        }

        public static RenderTexture NewRT(int size)
        {
            // 16-bit depth and 4x MSAA. The caller owns the returned texture and must release it.
            var rt = new RenderTexture(size, size, 16, RenderTextureFormat.ARGB32)
            { antiAliasing = 4 };
            rt.Create();
            return rt;
        }
    }
}

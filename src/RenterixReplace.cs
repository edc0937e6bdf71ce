/*
 * Marks a scene object as an ad placement. It swaps in the texture downloaded for m_placementKey,
 * then periodically measures what fraction of the screen the object covers and reports each
 * measurement to RenterixSampler. Every initialised instance joins a static list, so
 * ApplyAllTextures can refresh all placements when downloads finish or the cycle index advances.
 * It handles a SpriteRenderer, a quad MeshFilter with a MeshRenderer, or an image mode whose
 * drawing and visibility are left to the virtual ApplyTextureToImage and IsImageActive.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Renterix
{
    public class RenterixReplace : MonoBehaviour
    {
        public string m_placementKey = "";

        [HideInInspector]
        protected bool m_bImageMode = true; // otherwise Sprite or 3D

        [HideInInspector]
        protected RenterixImageData.ImageData m_imageData;

        /// <summary>
        /// MaxValue keeps UpdateSampling idle until ComputeNextSampleTime first runs. In this class
        /// only ApplyDownloadedTexture and UpdateSampling call it, so the first sample follows an
        /// applied texture and m_imageData is set by then.
        /// </summary>
        [HideInInspector]
        protected System.DateTime m_nextSampleTime = System.DateTime.MaxValue;

        [HideInInspector]
        protected System.DateTime m_lastSampleTime = System.DateTime.UtcNow;

        [HideInInspector]
        protected Vector3[] m_verts = new Vector3[4];   // Used in ComputeSample to hold the computed world position

        [HideInInspector]
        protected GameObject m_orignalImage;    // Image object holding this script
        [HideInInspector]
        protected SpriteRenderer m_originalSprite;
        [HideInInspector]
        protected MeshFilter m_originalMesh;
        [HideInInspector]
        protected MeshRenderer m_originalMeshRenderer;
        [HideInInspector]
        protected Texture2D m_originalTexture;
        [HideInInspector]
        protected Color m_borderColor = Color.white;

        [HideInInspector]
        protected Camera m_lastCamera;

        /// <summary>
        /// Set by ApplyDownloadedTexture; GetDebugText uses it to choose between the next-sample
        /// countdown and the waiting message.
        /// </summary>
        [HideInInspector]
        protected bool m_bImageApplied = false;

        /// <summary>
        /// Static registry of every initialised placement, used by ApplyAllTextures and FindByKey.
        /// A placement leaves it when destroyed.
        /// </summary>
        static List<RenterixReplace> s_placements;

        protected void Warn(string message)
        {
            Debug.Log("Adnimo: Warning -- " + message);
        }

        private void Start()
        {
            Init();
        }

        private void OnDestroy()
        {
            s_placements?.Remove(this);
        }

        public Color GetBorderColor()
        {
            return m_borderColor;
        }

        public static RenterixReplace FindByKey(string placementKey)
        {
            if (s_placements == null)
            {
                return null;
            }

            for (int i = 0; i < s_placements.Count; i++)
            {
                if (s_placements[i].m_placementKey == placementKey)
                {
                    return s_placements[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Registers this instance before validating, so even a misconfigured placement stays in
        /// s_placements and is visited by ApplyAllTextures. m_orignalImage is not assigned in this
        /// class. A derived class has to set it before this check for image mode to be chosen;
        /// otherwise sprite or mesh mode is used.
        /// </summary>
        public virtual void Init()
        {
            if (s_placements == null)
            {
                s_placements = new List<RenterixReplace>();
            }


            s_placements.Add(this);

            m_originalSprite = GetComponent<SpriteRenderer>();
            m_originalMesh = GetComponent<MeshFilter>();
            m_originalMeshRenderer = GetComponent<MeshRenderer>();

            if (m_orignalImage == null && m_originalSprite == null && m_originalMesh == null)
            {
                Warn("RenterixTexture Componenet is not applied to GameObject with either an Image, SpriteRenderer, or MeshRenderer Comonent");
                return;
            }

            if (m_orignalImage != null)
            {
                if (m_originalSprite != null || m_originalMesh != null)
                {
                    Warn("RenterixTexture is applied to both an Image and a SpriteRender or MeshRenderer.  Only the image will be modified.");
                }
            }

            //Use Image or Sprite or Mesh
            if (m_orignalImage != null)
            {
                m_bImageMode = true;
            }
            else
            {
                m_bImageMode = false;

                // Only a warning; ComputeSample still reads the first four mesh vertices whatever
                // the count.
                if (m_originalMesh && m_originalMesh.mesh.vertices.Length != 4)
                {
                    Warn("RenterixTexture that is applied to a MeshFilter can only use MeshFilters that are Quads with exactly 4 vertices.");
                }
            }


            if (m_placementKey == "")
            {
                Warn("Placement Key required for Renterix Texture\nVisit https://www.adplacements.example to get a free key");
            }

                //Ask the downloader which texture we should apply to our object
            if (RenterixDownloader.s_downloader != null)
            {
                m_imageData = RenterixDownloader.s_downloader.GetCurrentPlacementImageData(m_placementKey);
                // If the downloader is not up yet or the image is still pending, nothing is
                // applied here and ApplyAllTextures applies it later.
                if (m_imageData != null && m_imageData.texture != null)
                {
                    //We've already downloaded it, so use in immediately and set next sample time
                    ApplyDownloadedTexture(m_imageData);
                }
            }
        }

        private void Update()
        {
            // No samples are taken while the sender reports the client as out of date.
            if (RenterixSender.s_sender.IsClientOutOfDate())
            {
                return;
            }

            UpdateSampling();
        }

        public string GetDebugText()
        {
            // && binds tighter than ||, so this is an error in image mode without an image, in
            // sprite/mesh mode with neither component, or whenever the key is empty.
            if ((m_bImageMode && m_orignalImage == null) || (!m_bImageMode && m_originalSprite == null && m_originalMesh == null || m_placementKey == ""))
            {
                return "Configuration Error";
            }

            string debugText = "Current: " + (ComputeSample() * 100f).ToString() + "%\n";

            if (m_bImageApplied)
            {
                // Seconds until the next sample, negative if it is overdue.
                debugText = debugText + "Next Sample: " + ((float)(m_nextSampleTime - System.DateTime.UtcNow).TotalMilliseconds / 1000f).ToString() + "\n";
            }
            else
            {
                debugText = debugText + @"Waiting on image: <size=24>";
            }

            return debugText;
        }

        //
        // overridden by RenterixReplaceImage to return if the gui Image component related to us is computer visible
        //
        public virtual bool IsImageActive()
        {
            return false;
        }

        //
        // Compute the percent of the current camera's view that we occupy
        //
        public float ComputeSample()
        {
            // Falls back to the camera remembered from the last call when Camera.current is null.
            // It returns 0 when there is no camera, in image mode when IsImageActive is false
            // (which it always is in this base class), or when the sprite or mesh renderer is
            // disabled.
            Camera sceneCamera = Camera.current;
            if (sceneCamera == null)
            {
                sceneCamera = m_lastCamera;
            }

            if (sceneCamera == null)
            {
                return 0;
            }

            m_lastCamera = sceneCamera;

            if (m_bImageMode && !IsImageActive())
            {
                return 0;
            }
            else
            {
                //Mesh or Image mode
                if (!m_bImageMode)
                {
                    if (m_originalSprite)
                    {
                        if (!m_originalSprite.enabled)
                        {
                            return 0;
                        }
                    }

                    if (m_originalMesh)
                    {
                        if (m_originalMeshRenderer)
                        {
                            if (!m_originalMeshRenderer.enabled)
                            {
                                return 0;
                            }
                        }
                    }

                }
            }

            Vector3 low;
            Vector3 high;
            float total, t1, t2;

            if (m_bImageMode)
            {
                low = Vector3.zero; // can't use World space because it vary between canvases
                high = new Vector3(Screen.width, Screen.height, 0);

                // World corners are clamped straight to pixel bounds without a camera projection,
                // so image mode treats them as screen coordinates.
                m_orignalImage.GetComponent<RectTransform>().GetWorldCorners(m_verts);
                for (int i = 0; i < 4; i++)
                {
                    m_verts[i].x = Mathf.Clamp(m_verts[i].x, low.x, high.x);
                    m_verts[i].y = Mathf.Clamp(m_verts[i].y, low.y, high.y);
                }
            }
            else
            {
                low = Vector3.zero;
                high = new Vector3(Screen.width, Screen.height, 0);

                if (m_originalSprite)
                {
                    Vector2[] vv = m_originalSprite.sprite.vertices;

                    for (int i = 0; i < 4; i++)
                    {
                        Vector4 v4;
                        v4.x = vv[i].x;
                        v4.y = vv[i].y;
                        v4.z = 0;
                        v4.w = 1;

                        // w = 1 makes the matrix apply translation as well as rotation and scale.
                        Vector3 vw = transform.localToWorldMatrix * v4;

                        m_verts[i] = sceneCamera.WorldToScreenPoint(vw);
                        m_verts[i].x = Mathf.Clamp(m_verts[i].x, low.x, high.x);
                        m_verts[i].y = Mathf.Clamp(m_verts[i].y, low.y, high.y);
                    }
                }
                else if (m_originalMesh)
                {
                    Vector3[] vm = m_originalMesh.mesh.vertices;

                    for (int i = 0; i < 4; i++)
                    {
                        Vector4 v4;
                        v4.x = vm[i].x;
                        v4.y = vm[i].y;
                        v4.z = vm[i].z;
                        v4.w = 1;

                        Vector3 vw = transform.localToWorldMatrix * v4;

                        m_verts[i] = sceneCamera.WorldToScreenPoint(vw);
                        m_verts[i].x = Mathf.Clamp(m_verts[i].x, low.x, high.x);
                        m_verts[i].y = Mathf.Clamp(m_verts[i].y, low.y, high.y);
                    }
                }
            }

            // Coverage is the sum of triangles (0,1,2) and (0,3,1) by the shoelace formula,
            // divided by the screen area; clamping the vertices has already cut off any parts
            // outside the screen. Example: a 100 by 100 pixel rectangle on a 1000 by 500 screen
            // gives 5000 + 5000 over 500000, or 0.02.
            total = Mathf.Abs((high.x - low.x) * (high.y - low.y));
            t1 = 0.5f * Mathf.Abs(m_verts[0].x * (m_verts[1].y - m_verts[2].y) + m_verts[1].x * (m_verts[2].y - m_verts[0].y) + m_verts[2].x * (m_verts[0].y - m_verts[1].y));
            t2 = 0.5f * Mathf.Abs(m_verts[0].x * (m_verts[3].y - m_verts[1].y) + m_verts[3].x * (m_verts[1].y - m_verts[0].y) + m_verts[1].x * (m_verts[0].y - m_verts[3].y));
            float result = (t1 + t2) / total;

            // Caps the result at 1, the whole screen.
            if (result > 1.0f)
            {
                result = 1.0f;
            }

            return result;
        }

        /// <summary>
        /// Schedules the next sample at the sender's sample rate in seconds, plus or minus up to
        /// 0.1 s, from now. Example: a rate of 1 gives 900 to 1100 ms. With ads disabled, MaxValue
        /// stops further sampling.
        /// </summary>
        public void ComputeNextSampleTime()
        {
            float ms = 1000.0f * (RenterixSender.s_sender.GetSampleRate() + Random.Range(-0.1f, 0.1f));

            m_nextSampleTime = System.DateTime.UtcNow + System.TimeSpan.FromMilliseconds(ms);
            m_lastSampleTime = System.DateTime.UtcNow;

            if (!RenterixManager.s_manager.m_applyAds)
            {
                m_nextSampleTime = System.DateTime.MaxValue;
            }
        }

        /// <summary>
        /// Runs every Update but acts only once the scheduled time has passed. dt is the seconds
        /// since the previous schedule point. Coverage at or below 0.1% is not recorded, but the
        /// next time is rescheduled either way.
        /// </summary>
        public void UpdateSampling()
        {
            if (System.DateTime.UtcNow < m_nextSampleTime)
            {
                return;
            }

            //record a new sample
            float p = ComputeSample();
            if (p > 0.001f)
            {
                float dt = (float)(System.DateTime.UtcNow - m_lastSampleTime).TotalMilliseconds / 1000.0f;
                RenterixSampler.s_sampler.RecordSample(m_placementKey, m_imageData.guid, m_imageData.campaignGuid, p, dt);
            }

            ComputeNextSampleTime();
        }

        //
        // Called from Downloader when a Placement has been ready
        //
        public static void ApplyAllTextures()
        {
            // Reads s_manager and s_downloader, so both components must have run Start. Each
            // registered placement gets the downloader's current image for its key, or a warning
            // if none is stored with a texture.
            if (!RenterixManager.s_manager.m_applyAds)
            {
                return;
            }

            if (s_placements == null)
            {
                return;
            }

            for (int i = 0; i < s_placements.Count; i++)
            {
                RenterixImageData.ImageData id = RenterixDownloader.s_downloader.GetCurrentPlacementImageData(s_placements[i].m_placementKey);
                if (id != null && id.texture != null)
                {
                    s_placements[i].ApplyDownloadedTexture(id);
                }
                else
                {
                    RenterixManager.Warn("No image data found for key " + s_placements[i].m_placementKey);
                }
            }
        }

        //
        // called with texture is ready to use
        //
        protected virtual void ApplyTextureToImage(RenterixImageData.ImageData id, Texture2D t)
        {
        }

        //
        // Apply the downloaded ad everytime the current placement is displayed (which may be never)
        //
        public void ApplyDownloadedTexture(RenterixImageData.ImageData id)
        {
            // Stores the image and border color, draws it according to the mode, then schedules
            // sampling and calls the OnReady hook.
            if (!RenterixManager.s_manager.m_applyAds)
            {
                return;
            }

            m_imageData = id;

            Texture2D tex = id.texture;
            m_borderColor = id.borderColor;
            m_bImageApplied = true;

            if (m_bImageMode)
            {
                ApplyTextureToImage(id, tex);
            }
            else
            {
                //Plain it for Sprite or 3d
                if (m_originalSprite)
                {
                    m_originalTexture = m_originalSprite.sprite.texture;

                    //to maintain a similar visual scale, we need to compute a new ppu based on the different texture sizes to keep the same scale
                    float ppu = m_originalSprite.sprite.pixelsPerUnit;
                    // Scales ppu by the width ratio so the sprite keeps its world size. Example:
                    // ppu 100 on a 512-wide texture with a 1024-wide download gives 200, and
                    // 512/100 = 1024/200 = 5.12 units.
                    ppu = ppu * ((float)tex.width / m_originalTexture.width);
                    // The sprite is cached on the image data per ppu, so placements with the same
                    // scale share one Sprite instead of creating a new one on each apply.
                    RenterixImageData.PPUSprite ppus = RenterixImageData.s_imageData.GetOrCreatePPUSprite(ppu, id);
                    if (ppus.sprite == null)
                    {
                        ppus.sprite = Sprite.Create(tex,
                            new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f),
                            ppu);
                    }
                    m_originalSprite.sprite = ppus.sprite;
                }
                else if (m_originalMeshRenderer)
                {
                    // Renderer.material gives this renderer its own material instance, so other
                    // renderers sharing the original material keep their texture.
                    m_originalMeshRenderer.material.mainTexture = tex;
                }
            }

            ComputeNextSampleTime();

            OnReady();
        }

        protected virtual void OnFail()
        {
        }
        
        protected virtual void OnReady()
        {
        }
    }
}

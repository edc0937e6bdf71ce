/*
 * Keeps downloaded textures in memory, keyed by image guid in a list that is searched linearly.
 * Each entry holds its border color and any sprites built from its texture at particular
 * pixels-per-unit values. RenterixDownloader fills the store through SetTexture and looks up guids
 * to skip repeat downloads, while RenterixReplace reads entries and reuses sprites through
 * GetOrCreatePPUSprite. The list is created by the first GetOrCreateImageData call, so lookups
 * before then return null.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Renterix
{
    public partial class RenterixImageData : MonoBehaviour
    {
        List<ImageData> m_images;

        public class ImageData
        {
            public string guid;
            public string campaignGuid;

            public Texture2D texture;
            public Sprite imageSprite;
            public Color borderColor;

            public List<PPUSprite> ppuSprites;

            public ImageData()
            {
                guid = "";
                campaignGuid = "";
                texture = null;
                imageSprite = null;
                borderColor = Color.white;

                ppuSprites = new List<PPUSprite>();
            }
        }

        public class PPUSprite
        {
            public Sprite sprite;
            public float ppu = 1.0f;

            public PPUSprite()
            {
                ppu = 1.0f;
                sprite = null;
            }
        }

        public static RenterixImageData s_imageData;
        public void Start()
        {
            s_imageData = this;
        }

        /// <summary>
        /// Replaces the entry's texture and parses color as exactly three comma-separated integers,
        /// each divided by 255. Example: "255,128,0" gives (1, about 0.502, 0). Any other part
        /// count leaves borderColor unchanged, which is white for a new entry, and a non-integer
        /// part makes int.Parse throw.
        /// </summary>
        public ImageData SetTexture(string guid, string campaignGuid, string color, Texture2D tex)
        {
            ImageData id = GetOrCreateImageData(guid, campaignGuid);
            id.texture = tex;

            string[] s = color.Split(',');
            if (s.Length == 3)
            {
                float r = int.Parse(s[0]);
                float g = int.Parse(s[1]);
                float b = int.Parse(s[2]);
                id.borderColor = new Color(r/255f, g/255f, b/255f);
            }

            return id;
        }

        public Texture2D GetTexture(string guid)
        {
            ImageData id = GetImageData(guid);
            if (id != null)
            {
                return id.texture;
            }

            return null;
        }

        public ImageData GetImageData(string guid)
        {
            if (m_images == null)
            {
                return null;
            }

            for (int i = 0; i < m_images.Count; i++)
            {
                if (m_images[i].guid == guid)
                {
                    return m_images[i];
                }
            }

            return null;
        }

        /// <summary>
        /// An existing entry is returned as is and keeps the campaignGuid it was created with.
        /// </summary>
        public ImageData GetOrCreateImageData(string guid, string campaignGuid)
        {
            if (m_images == null)
            {
                m_images = new List<ImageData>();
            }

            for (int i = 0; i < m_images.Count; i++)
            {
                if (m_images[i].guid == guid)
                {
                    return m_images[i];
                }
            }

            ImageData id = new ImageData();

            m_images.Add(id);

            id.guid = guid;
            id.campaignGuid = campaignGuid;

            return id;
        }

        /// <summary>
        /// Matches ppu by exact float equality, so only an identical scale reuses a sprite. A new
        /// entry starts with a null sprite that the caller fills.
        /// </summary>
        public PPUSprite GetOrCreatePPUSprite(float ppu, ImageData id)
        {
            for (int i = 0; i < id.ppuSprites.Count; i++)
            {
                if (id.ppuSprites[i].ppu == ppu)
                {
                    return id.ppuSprites[i];
                }
            }

            PPUSprite ppus = new PPUSprite();
            ppus.ppu = ppu;

            id.ppuSprites.Add(ppus);

            return ppus;
        }
    }
}

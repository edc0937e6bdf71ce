using UnityEngine;
using UnityEngine.UI;

namespace Renterix
{
    /// <summary>
    /// Placement on a GameObject with a UI Image; the ad's sprite is set on the Image.
    /// </summary>
    public class RenterixReplaceImage : RenterixReplace
    {
        public override void Init()
        {
            if (GetComponent<Image>())
            {
                m_orignalImage = gameObject;
            }

            base.Init();
        }

        public override bool IsImageActive()
        {
            return m_orignalImage.GetComponent<Image>().enabled;
        }

        //
        // One sprite per image, shared by every UI placement that shows it
        //
        protected override void ApplyTextureToImage(RenterixImageData.ImageData id, Texture2D t)
        {
            if (id.imageSprite == null)
            {
                id.imageSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            }

            m_orignalImage.GetComponent<Image>().sprite = id.imageSprite;
        }
    }
}

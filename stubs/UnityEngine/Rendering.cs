// Stand-in for the Unity engine's textures, sprites, meshes, renderers, camera and screen. Textures
// hold real pixels (PNG through StbImageSharp and StbImageWriteSharp); nothing is drawn.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        // RGBA, four bytes a pixel.
        readonly byte[] m_pixels;

        public Texture2D(int width, int height)
            : this(width, height, new byte[width * height * 4])
        {
        }

        Texture2D(int width, int height, byte[] pixels)
        {
            this.width = width;
            this.height = height;
            m_pixels = pixels;
        }

        internal static Texture2D Decode(byte[] bytes)
        {
            ImageResult image = ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            return new Texture2D(image.Width, image.Height, image.Data);
        }

        public byte[] EncodeToPNG()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WritePng(m_pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // The rect's corners about the pivot, in world units; 0 and 1 are opposite corners.
        public Vector2[] vertices { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            float left = -pivot.x * rect.width / pixelsPerUnit;
            float right = (1f - pivot.x) * rect.width / pixelsPerUnit;
            float bottom = -pivot.y * rect.height / pixelsPerUnit;
            float top = (1f - pivot.y) * rect.height / pixelsPerUnit;

            Sprite sprite = new Sprite();
            sprite.texture = texture;
            sprite.pixelsPerUnit = pixelsPerUnit;
            sprite.vertices = new Vector2[] { new Vector2(left, bottom), new Vector2(right, top), new Vector2(left, top), new Vector2(right, bottom) };
            return sprite;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>
        /// Reading material returns the stored object itself in this stub, unlike Unity, where it
        /// makes a copy of the shared material for this renderer.
        /// </summary>
        public Material material { get; set; } = new Material();
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1280 by 720 in this stub, unlike Unity, where width and height
        /// follow the actual window or display.
        /// </summary>
        public static int width
        {
            get { return 1280; }
        }

        public static int height
        {
            get { return 720; }
        }
    }

    public class Camera : Behaviour
    {
        // The camera that rendered last.
        public static Camera current { get; internal set; }

        // Half the view's height in world units.
        public float orthographicSize { get; set; } = 5f;

        // A plain orthographic projection looking down the z axis.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            float pixelsPerUnit = Screen.height / (2f * orthographicSize);
            return new Vector3(Screen.width / 2f + (position.x - eye.x) * pixelsPerUnit,
                Screen.height / 2f + (position.y - eye.y) * pixelsPerUnit,
                position.z - eye.z);
        }
    }

    // On a screen-space canvas, so position is the rect's centre in screen pixels.
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // This stub ignores rotation and scale and centres the rect on position, unlike Unity,
            // which places the corners from the pivot through the full transform.
            float halfWidth = sizeDelta.x / 2f;
            float halfHeight = sizeDelta.y / 2f;
            fourCornersArray[0] = new Vector3(position.x - halfWidth, position.y - halfHeight, position.z);
            fourCornersArray[1] = new Vector3(position.x - halfWidth, position.y + halfHeight, position.z);
            fourCornersArray[2] = new Vector3(position.x + halfWidth, position.y + halfHeight, position.z);
            fourCornersArray[3] = new Vector3(position.x + halfWidth, position.y - halfHeight, position.z);
        }
    }
}

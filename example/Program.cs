// The host's part, as a game joins the SDK: it builds a scene in code, points the SDK at the ad
// server, runs frames, cycles the textures once half the run is over and the ads are ready, prints
// each placement, and quits. Usage: Example SETTINGS_URL SECONDS DATA_FOLDER
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Renterix;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The order matters: BuildScene gives index 0 to the sprite, 1 to the quad and 2 to the UI
        /// image, and PrintPlacements looks each one up again by these keys.
        /// </summary>
        public static readonly string[] s_placementKeys = { "sprite_ad", "quad_ad", "ui_ad" };

        // What a scene file would hold: a camera, the manager with its game key, and placements on a
        // sprite, a quad and a UI image.
        public static void BuildScene(string gameKey)
        {
            GameObject cameraObject = new GameObject("Camera");
            cameraObject.AddComponent<Camera>();
            // The camera sits 10 units back on z, looking toward the placements at z 0.
            cameraObject.transform.position = new Vector3(0, 0, -10);

            // The game key is set right after AddComponent and before any frame runs, so the
            // manager already has it when its Awake and Start come with the first frame.
            new GameObject("Renterix").AddComponent<RenterixManager>().m_gameKey = gameKey;

            GameObject spriteObject = new GameObject("Sprite");
            spriteObject.transform.position = new Vector3(-4, 0, 0);
            // A 64 by 64 texture at 32 pixels per unit gives a sprite 2 by 2 world units, centred
            // on its pivot at (-4, 0).
            spriteObject.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 32f);
            spriteObject.AddComponent<RenterixReplace>().m_placementKey = s_placementKeys[0];

            GameObject quadObject = new GameObject("Quad");
            quadObject.transform.position = new Vector3(3, 0, 0);
            quadObject.transform.localScale = new Vector3(4, 3, 1);
            Mesh quad = new Mesh();
            // The four vertices are the corners of a unit square around the origin, so the 4 by 3
            // scale makes the quad span 4 by 3 units around (3, 0).
            quad.vertices = new Vector3[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
            quadObject.AddComponent<MeshFilter>().mesh = quad;
            quadObject.AddComponent<MeshRenderer>();
            quadObject.AddComponent<RenterixReplace>().m_placementKey = s_placementKeys[1];

            GameObject imageObject = new GameObject("Banner");
            // A RectTransform replaces the plain Transform that the GameObject constructor added.
            RectTransform rect = imageObject.AddComponent<RectTransform>();
            rect.position = new Vector3(640, 80, 0);
            rect.sizeDelta = new Vector2(640, 100);
            imageObject.AddComponent<Image>();
            // The UI placement uses the RenterixReplaceImage subclass, which puts the ad's sprite
            // on this Image.
            imageObject.AddComponent<RenterixReplaceImage>().m_placementKey = s_placementKeys[2];
        }

        // The texture that the placement's surface shows.
        public static Texture AppliedTexture(RenterixReplace placement)
        {
            SpriteRenderer sprite = placement.GetComponent<SpriteRenderer>();
            MeshRenderer mesh = placement.GetComponent<MeshRenderer>();
            Image image = placement.GetComponent<Image>();
            // The checks run sprite first, then mesh, then UI image, so an object with a
            // SpriteRenderer reports the sprite's texture even if it also has an Image.
            if (sprite)
            {
                return sprite.sprite.texture;
            }
            if (mesh)
            {
                return mesh.material.mainTexture;
            }
            // An Image with no sprite yet, or no renderer or Image at all, gives null, which
            // PrintPlacements shows as "none".
            return image && image.sprite ? image.sprite.texture : null;
        }

        static void PrintPlacements(string when)
        {
            Console.WriteLine("Placements " + when + ":");
            foreach (string key in s_placementKeys)
            {
                RenterixReplace placement = RenterixReplace.FindByKey(key);
                Texture texture = AppliedTexture(placement);
                // The debug text's line breaks become spaces, so each placement prints on one
                // line.
                Console.WriteLine("  " + key + ": texture " + (texture ? texture.width + "x" + texture.height : "none")
                    + ", border " + placement.GetBorderColor() + ", " + placement.GetDebugText().Replace("\n", " "));
            }
        }

        static void Main(string[] args)
        {
            RenterixSender.s_settingsURL = args[0];
            // Parsed with the invariant culture, so "2.5" means two and a half seconds whatever
            // the machine's locale.
            double seconds = double.Parse(args[1], CultureInfo.InvariantCulture);
            // Set before the first frame, so PlayerPrefs and anything else that reads this folder
            // use the host's choice from the start.
            Application.persistentDataPath = args[2];

            string status = null;
            // Registered before BuildScene, so the callback is in place before the manager's Awake
            // and Start run in the first frame.
            RenterixManager.SetOnReadyCallback(message =>
            {
                Console.WriteLine("Ready callback: " + message);
                status = message;
            });
            BuildScene("example-game-key");

            bool cycled = false;
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Application.RunFrame();
                // The cycle happens once, on the first frame past half the run in which the ready
                // status is "Success": with SECONDS 10 and success at 3 s, it runs just after 5 s;
                // with success at 7 s, it runs then; with no success, it never runs.
                if (!cycled && status == "Success" && clock.Elapsed.TotalSeconds > seconds / 2)
                {
                    PrintPlacements("before the cycle");
                    RenterixManager.CycleTextures();
                    PrintPlacements("after the cycle");
                    cycled = true;
                }
                // A 16 ms sleep gives roughly 60 frames a second, less whatever time each frame's
                // own work takes.
                Thread.Sleep(16);
            }
            // Without a cycle, the placements are printed once here, so every run lists them.
            if (!cycled)
            {
                PrintPlacements("at the end");
            }
            // Quit comes last because it clears the scene, after which the placements can no
            // longer be looked up.
            Application.Quit();
        }
    }
}

/*
 * Checks ad placements in the example scene, found by key, on its three surfaces: a
 * SpriteRenderer, a MeshRenderer and a UI Image. The tests cover the texture and border colour
 * each one shows, the warnings for a placement without a key or surface, the share of the screen
 * each covers, and the debug text before and after images arrive.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Renterix.Tests
{
    public sealed class PlacementTests : IDisposable
    {
        readonly Game m_game = new Game();

        public void Dispose()
        {
            m_game.Dispose();
        }

        [Fact]
        public void EachSurfaceShowsItsCurrentImageWithItsBorderColour()
        {
            m_game.LaunchUntilReady();
            RenterixImageData images = RenterixImageData.s_imageData;

            RenterixReplace sprite = RenterixReplace.FindByKey("sprite_ad");
            Sprite shown = sprite.GetComponent<SpriteRenderer>().sprite;
            Assert.Same(images.GetTexture("g-sprite-1"), shown.texture);
            // The scene's 64 pixel sprite at 32 pixels a unit, for a 128 pixel ad.
            Assert.Equal(64f, shown.pixelsPerUnit);
            Assert.Equal(new Color(1, 0, 0), sprite.GetBorderColor());

            RenterixReplace quad = RenterixReplace.FindByKey("quad_ad");
            Assert.Same(images.GetTexture("g-quad-1"), quad.GetComponent<MeshRenderer>().material.mainTexture);
            Assert.Equal(new Color(0, 0, 1), quad.GetBorderColor());

            RenterixReplace image = RenterixReplace.FindByKey("ui_ad");
            Assert.Same(images.GetTexture("g-ui-1"), image.GetComponent<Image>().sprite.texture);
            Assert.Equal(new Color(0, 1, 1), image.GetBorderColor());

            m_game.Quit();
            // After Quit the placements are no longer found by key.
            Assert.Null(RenterixReplace.FindByKey("sprite_ad"));
        }

        [Fact]
        public void PlacementWithoutKeyOrSurfaceWarnsAndShowsNothing()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                m_game.Launch();
                // This one has a key but no surface; the object below has a surface but no key.
                RenterixReplace bare = new GameObject("Bare").AddComponent<RenterixReplace>();
                bare.m_placementKey = "quad_ad";
                GameObject unkeyedObject = new GameObject("Unkeyed");
                Sprite original = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 8f);
                unkeyedObject.AddComponent<SpriteRenderer>().sprite = original;
                RenterixReplace unkeyed = unkeyedObject.AddComponent<RenterixReplace>();
                Assert.True(m_game.RunUntil(() => m_game.m_messages.Contains("Success")));

                Assert.Contains("not applied to GameObject with either an Image, SpriteRenderer, or MeshRenderer", output.ToString());
                Assert.Contains("Placement Key required", output.ToString());
                Assert.Same(original, unkeyedObject.GetComponent<SpriteRenderer>().sprite);
                Assert.Equal("Configuration Error", bare.GetDebugText());
                Assert.Equal("Configuration Error", unkeyed.GetDebugText());
                Assert.NotNull(Example.Program.AppliedTexture(RenterixReplace.FindByKey("quad_ad")));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void CoverageIsTheShareOfTheScreenShown()
        {
            m_game.StopServer();
            m_game.Launch();
            Application.RunFrame();

            // A 4 x 3 unit quad under a camera 10 units high on a 16:9 screen.
            RenterixReplace quad = RenterixReplace.FindByKey("quad_ad");
            // 10 units over 720 pixels is 72 pixels a unit, so the quad covers 288 × 216 = 62208
            // of 921600 pixels, about 0.0675.
            Assert.Equal(12f / (10f * 10f * 16f / 9f), quad.ComputeSample(), 5);
            quad.GetComponent<MeshRenderer>().enabled = false;
            // Disabling the renderer drops the coverage to zero; the Image below behaves the same.
            Assert.Equal(0f, quad.ComputeSample());

            // A 640 x 100 pixel UI image, half of it off the screen's left edge.
            RenterixReplace image = RenterixReplace.FindByKey("ui_ad");
            image.GetComponent<RectTransform>().position = new Vector3(0, 80, 0);
            // Centred at x 0 with a half width of 320, the rect spans -320 to 320, and only 0 to
            // 320 is on screen: 320 × 100 of 1280 × 720 pixels, about 0.0347.
            Assert.Equal(320f * 100f / (1280f * 720f), image.ComputeSample(), 5);
            image.GetComponent<Image>().enabled = false;
            Assert.Equal(0f, image.ComputeSample());
        }

        [Fact]
        public void DebugTextWaitsOnTheImageThenShowsTheNextSample()
        {
            m_game.Launch();
            Application.RunFrame();
            RenterixReplace sprite = RenterixReplace.FindByKey("sprite_ad");
            // One frame in, before images arrive, the text gives the current share and waits on
            // the image.
            Assert.Equal("Current: 2.25%\nWaiting on image: <size=24>", sprite.GetDebugText());

            Assert.True(m_game.RunUntil(() => m_game.m_messages.Contains("Success")));
            // Once ready, the share reads 1.125% and the waiting line becomes a Next Sample line.
            Assert.StartsWith("Current: 1.125%\nNext Sample: ", sprite.GetDebugText());
        }
    }
}

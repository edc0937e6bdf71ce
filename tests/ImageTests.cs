using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Renterix.Tests
{
    public sealed class ImageTests : IDisposable
    {
        readonly Game m_game = new Game();

        public void Dispose()
        {
            m_game.Dispose();
        }

        string CacheFile(string guid)
        {
            // For guid "g-ui-2" this is renterix_image_cache_g-ui-2.png in the data folder.
            return Path.Combine(m_game.DataFolder, "renterix_image_cache_" + guid + ".png");
        }

        [Fact]
        public void EachImageIsDownloadedOnceAndKeptWithItsBorderColourAndCached()
        {
            // The quad's first image is the sprite's first image.
            m_game.EditSettings("\"guid\":\"g-quad-1\",\"url\":\"{base}quad_1.png\"", "\"guid\":\"g-sprite-1\",\"url\":\"{base}sprite_1.png\"");
            m_game.LaunchUntilReady();

            // The quad's first image now shares the sprite's guid and URL, so /quad_1.png is never
            // requested and /sprite_1.png is fetched once; the order of requests is checked too.
            Assert.Equal(new[] { "/sprite_1.png", "/quad_2.png", "/ui_1.png", "/sprite_2.png", "/ui_2.png" },
                m_game.ServerLines().Where(line => line.StartsWith("image ")).Select(line => line.Substring(6)));
            RenterixImageData.ImageData data = RenterixImageData.s_imageData.GetImageData("g-ui-2");
            Assert.Equal(new Color(1, 0, 1), data.borderColor);
            // The PNG's width, from its header.
            Assert.Equal(160, BinaryPrimitives.ReadInt32BigEndian(File.ReadAllBytes(CacheFile("g-ui-2")).AsSpan(16)));
        }

        [Fact]
        public void AnImageThatFailsOrIsMissingIsSkippedAndACorruptCacheCleared()
        {
            m_game.EditSettings("{base}sprite_2.png", "{base}missing.png");
            m_game.EditSettings("\"key\":\"sprite_ad\",\"num_images\":2", "\"key\":\"sprite_ad\",\"num_images\":3");
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Captures the SDK's console output; the finally block restores the old writer even
            // when an assert inside throws.
            Console.SetOut(output);
            try
            {
                m_game.Launch();
                // Cache lists of different lengths.
                PlayerPrefs.SetString("renterix_db.v1.image_cache_list", "g-a,g-b,g-sprite-1,");
                PlayerPrefs.SetString("renterix_db.v1.image_dates_list", "2026-12-01T00:00:00.000,");
                Assert.True(m_game.RunUntil(() => m_game.m_messages.Contains("Success")));
                // The third cycle index is the sprite's missing third image.
                RenterixManager.CycleTextures();
                RenterixManager.CycleTextures();
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Image Cache Corrupted", output.ToString());
            Assert.DoesNotContain("Exception", output.ToString());
            Assert.Null(RenterixImageData.s_imageData.GetImageData("g-sprite-2"));
            Assert.NotNull(RenterixImageData.s_imageData.GetImageData("g-ui-2"));
            // Two cycles bring the quad, with its two images, back to its 64 pixel first one, so
            // the missing sprite image does not stop other placements cycling.
            Assert.Equal(64, Program.AppliedTexture(RenterixReplace.FindByKey("quad_ad")).width);
        }

        [Fact]
        public void CachedImagesNoLongerUsedArePurgedOnceOverTheCacheSize()
        {
            m_game.LaunchUntilReady();
            m_game.Quit();
            // The same picture under a new guid, so g-sprite-2's file stays cached but is no
            // longer used.
            m_game.EditSettings("g-sprite-2", "g-sprite-3");
            m_game.LaunchUntilReady();
            m_game.Quit();
            Assert.True(File.Exists(CacheFile("g-sprite-2")));

            // One byte is below any file's size, yet only the unused g-sprite-2 file is removed;
            // images still in use stay.
            m_game.EditSettings("\"imageCacheSize\":5242880", "\"imageCacheSize\":1");
            m_game.LaunchUntilReady();

            Assert.False(File.Exists(CacheFile("g-sprite-2")));
            Assert.True(File.Exists(CacheFile("g-sprite-3")));
            Assert.True(File.Exists(CacheFile("g-sprite-1")));
        }

        [Fact]
        public void CycleTexturesMovesEveryPlacementToItsNextImage()
        {
            m_game.LaunchUntilReady();
            RenterixReplace quad = RenterixReplace.FindByKey("quad_ad");
            Assert.Equal(64, Program.AppliedTexture(quad).width);

            // One cycle moves the quad from its 64 pixel first image to its 96 pixel second, along
            // with the second image's yellow border.
            RenterixManager.CycleTextures();

            Assert.Equal(96, Program.AppliedTexture(quad).width);
            Assert.Equal(new Color(1, 1, 0), quad.GetBorderColor());
        }
    }
}

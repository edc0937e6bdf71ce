/*
 * Checks impression reporting: timed reports posted to /impressions, reports saved while offline
 * and sent once in a /saved_impressions post, the limit and switch for saved reports, and the
 * sampler's text encoding. The constructor edits the copied settings after Game has started the
 * server but before any launch, so every test runs with sendRate 1.5 and sampleRate 0.1.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Renterix.Tests
{
    public sealed class ImpressionTests : IDisposable
    {
        readonly Game m_game = new Game();

        public ImpressionTests()
        {
            m_game.EditSettings("\"sendRate\":3", "\"sendRate\":1.5");
            m_game.EditSettings("\"sampleRate\":0.5", "\"sampleRate\":0.1");
        }

        public void Dispose()
        {
            m_game.Dispose();
        }

        [Fact]
        public void EachTimedReportCarriesItsOwnSamples()
        {
            m_game.LaunchUntilReady();
            // Cycling only after the first report arrives means g-quad-2 can appear in the second
            // report alone.
            Assert.True(m_game.RunUntil(() => m_game.Reports("impressions").Count == 1));
            RenterixManager.CycleTextures();
            Assert.True(m_game.RunUntil(() => m_game.Reports("impressions").Count == 2));

            List<JsonElement> reports = m_game.Reports("impressions");
            Assert.Equal(RenterixManager.GetAppUserId(), reports[0].GetProperty("device_id").GetString());
            Assert.Equal("test-game", reports[0].GetProperty("user_info").GetProperty("game").GetString());
            string first = reports[0].GetProperty("view_info").GetRawText();
            string second = reports[1].GetProperty("view_info").GetRawText();
            // 0x1147 is 4423, about 0.0675 of 65535, which matches the quad's share of the screen
            // traced in PlacementTests.
            Assert.Contains("\"coverages\":\"1147,", first);
            Assert.Contains("g-quad-1", first);
            Assert.DoesNotContain("g-quad-2", first);
            Assert.Contains("g-quad-2", second);
        }

        [Fact]
        public void ReportsMadeOfflineAreSavedAndSentOnceOnTheNextOnlineLaunch()
        {
            m_game.LaunchUntilReady();
            m_game.StopServer();
            // A report whose upload fails is saved too.
            Assert.True(m_game.RunUntil(() => RenterixSender.s_sender.GetSaver().GetNumSaved() == 1));
            m_game.Quit();

            // The server is still down, so this launch runs on cached settings and its reports
            // raise the saved count from 1 to 3.
            m_game.LaunchUntilReady();
            Assert.True(m_game.RunUntil(() => RenterixSender.s_sender.GetSaver().GetNumSaved() == 3));
            m_game.Quit();

            // This picks a new port, and the launch after it hands the SDK the new URL.
            m_game.StartServer();
            m_game.LaunchUntilReady();
            // All three saved reports arrive in one post whose num_saved is "3", and the saver is
            // left empty.
            Assert.True(m_game.RunUntil(() => m_game.Reports("saved_impressions").Count == 1));
            Assert.Equal(0, RenterixSender.s_sender.GetSaver().GetNumSaved());
            JsonElement saved = m_game.Reports("saved_impressions")[0].GetProperty("view_info");
            Assert.Equal("3", saved.GetProperty("num_saved").GetString());
            Assert.Contains("g-sprite-1", saved.GetProperty("payload_1").GetRawText());
            m_game.Quit();

            m_game.LaunchUntilReady();
            // About 0.3 s of frames on a fresh launch brings no second post.
            m_game.RunUntil(() => false, 0.3);
            Assert.Single(m_game.Reports("saved_impressions"));
        }

        [Fact]
        public void SavedReportsStopAtTheLimitAndWhenTheCacheIsOff()
        {
            // With the server down before the first launch, the ready message is "Connection
            // Failed" and the submissions below cannot upload.
            m_game.StopServer();
            m_game.LaunchUntilReady("Connection Failed");
            RenterixSender sender = RenterixSender.s_sender;

            // A config without the "config" wrapper is read whole.
            sender.ParseDownloadJson("{\"maxSavedSummaries\":2,\"enableImpressionCache\":1}");
            for (int i = 0; i < 3; i++)
            {
                sender.SubmitImpressions("{\"n\":" + i + "}");
            }
            // Three submissions against maxSavedSummaries 2 leave 2 saved.
            Assert.Equal(2, sender.GetSaver().GetNumSaved());

            sender.GetSaver().ClearSavedImpressions();
            sender.ParseDownloadJson("{\"maxSavedSummaries\":2,\"enableImpressionCache\":0}");
            sender.SubmitImpressions("{\"n\":3}");
            // With enableImpressionCache 0, a submission that fails to upload is not saved at all.
            Assert.Equal(0, sender.GetSaver().GetNumSaved());
        }

        [Fact]
        public void SamplerEncodesCoverageAndTicksAndResets()
        {
            RenterixSampler.PlacementSamples samples = new RenterixSampler.PlacementSamples();
            // 0.5 × 65535 = 32767.5, which rounds down to 32767 = 7FFF, and 1 gives 65535 = FFFF;
            // ticks are hex too, with 5 padded to two digits and 300 = 12C.
            Assert.Equal("7FFF", samples.EncodeCoverage(0.5f));
            Assert.Equal("FFFF", samples.EncodeCoverage(1f));
            Assert.Equal("05", samples.EncodeTick(5));
            Assert.Equal("12C", samples.EncodeTick(300));

            RenterixSampler sampler = new GameObject("Sampler").AddComponent<RenterixSampler>();
            Application.RunFrame();
            sampler.RecordSample("key", "image", "campaign", 0.5f, 1f);
            Assert.Equal("{ \"p_0\": {\"coverages\":\"7FFF,\",\"ticks\":\"00,\",\"image_guid\":\"image\",\"campaign_guid\":\"campaign\",\"placement_key\":\"key\"},\"num_p\": 1}", sampler.GetSendJson());
            sampler.ResetSamples();
            // After ResetSamples there is nothing to send, and the JSON is an empty string.
            Assert.Equal("", sampler.GetSendJson());
        }
    }
}

/*
 * Checks the settings fetch: what it sends, the config and placement images it applies, the
 * minimum client version, and the fallback to settings and images cached by an earlier run when
 * the server is down.
 */
using System;
using UnityEngine;
using Xunit;

namespace Renterix.Tests
{
    public sealed class SettingsTests : IDisposable
    {
        readonly Game m_game = new Game();

        public void Dispose()
        {
            m_game.Dispose();
        }

        [Fact]
        public void FetchPostsTheGameKeyAndAppliesConfigAndDownloads()
        {
            m_game.EditSettings("\"sampleRate\":0.5", "\"sampleRate\":0.25");
            m_game.LaunchUntilReady();

            // The server logs each settings request with the game key, device id, version and
            // build.
            Assert.Contains("settings game_key=test-game device_id=" + RenterixManager.GetAppUserId() + " version=5 build=3000", m_game.ServerLines());
            Assert.Equal(0.25f, RenterixSender.s_sender.GetSampleRate());
            Assert.Equal("g-quad-1", RenterixDownloader.s_downloader.GetCurrentPlacementImageData("quad_ad").guid);
        }

        [Fact]
        public void ClientOlderThanMinClientVersionStopsSampling()
        {
            // 6 is above the version 5 the client sends, so the client counts as out of date.
            m_game.EditSettings("\"minClientVersion\":3", "\"minClientVersion\":6");
            m_game.EditSettings("\"sampleRate\":0.5", "\"sampleRate\":0.05");
            m_game.LaunchUntilReady();

            Assert.True(RenterixSender.s_sender.IsClientOutOfDate());
            m_game.RunUntil(() => false, 0.3);
            // After about 0.3 s of frames, the sampler still has nothing to send.
            Assert.Equal("", RenterixSampler.s_sampler.GetSendJson());
        }

        [Fact]
        public void ServerDownUsesTheSettingsAndImagesCachedByAnEarlierRun()
        {
            m_game.EditSettings("\"sendRate\":3", "\"sendRate\":7");
            m_game.LaunchUntilReady();
            m_game.Quit();
            m_game.StopServer();

            m_game.Launch();
            Application.RunFrame();
            // The sendRate of 7 is in force one frame into a launch with the server down.
            Assert.Equal(7f, RenterixSender.s_sender.GetConfig().sendRate);
            Assert.True(m_game.RunUntil(() => m_game.m_messages.Contains("Success")));

            Texture2D texture = RenterixImageData.s_imageData.GetTexture("g-ui-2");
            Assert.Equal(160, texture.width);
            // ui_2 was requested once, by the first launch; the second launch took it from the
            // cache.
            Assert.Single(m_game.ServerLines(), line => line.StartsWith("image /ui_2.png"));
        }

        [Fact]
        public void ServerDownWithNothingCachedReportsConnectionFailed()
        {
            m_game.StopServer();
            m_game.LaunchUntilReady("Connection Failed");
        }
    }
}

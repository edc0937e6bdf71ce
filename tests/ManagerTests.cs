/*
 * Checks the manager's start-up, guid lookups in the content data, and the rules the JSON helpers
 * match by, each against a fresh Game.
 */
using System;
using UnityEngine;
using Xunit;

namespace Renterix.Tests
{
    public sealed class ManagerTests : IDisposable
    {
        readonly Game m_game = new Game();

        public void Dispose()
        {
            m_game.Dispose();
        }

        [Fact]
        public void StartBuildsHelpersOnceAndKeepsTheUserIdAcrossLaunches()
        {
            m_game.Launch();
            Assert.True(m_game.RunUntil(() => RenterixManager.s_manager != null));
            string id = RenterixManager.GetAppUserId();
            // Throws, failing the test, unless the id is a GUID.
            Guid.Parse(id);
            Assert.Contains("\"uuid\":\"" + id + "\"", RenterixManager.s_manager.GetUserInfoJson());
            Assert.Contains("\"game\":\"test-game\"", RenterixManager.s_manager.GetUserInfoJson());

            RenterixDownloader downloader = RenterixDownloader.s_downloader;
            RenterixManager.s_manager.gameObject.AddComponent<RenterixManager>();
            Application.RunFrame();
            // A second RenterixManager on the same object leaves the first downloader in place.
            Assert.Same(downloader, RenterixDownloader.s_downloader);

            m_game.Quit();
            m_game.Launch();
            Application.RunFrame();
            // Launch resets every SDK static, so the same id afterwards must come from data kept
            // across launches.
            Assert.Equal(id, RenterixManager.GetAppUserId());
        }

        [Fact]
        public void ContentDataIsLookedUpByGuid()
        {
            RenterixImageData data = new GameObject("Data").AddComponent<RenterixImageData>();
            // The content is an array whose first element holds lists by kind; each getter finds
            // an entry by its guid.
            data.SetJson("[{\"images\":[{\"guid\":\"a\",\"url\":\"a.png\"},{\"guid\":\"b\",\"url\":\"b.png\"}],"
                + "\"clips\":[{\"guid\":\"c\"}],\"dragging\":[{\"guid\":\"d\"}],\"dropping\":[{\"guid\":\"e\"}],\"cued_video_clips\":[{\"guid\":\"f\"}]}]");

            Assert.True(data.GetImageJson("b")["url"] == "b.png");
            Assert.True(data.GetClipData("c")["guid"] == "c");
            Assert.True(data.GetNodeDrag("d")["guid"] == "d");
            Assert.True(data.GetNodeDrop("e")["guid"] == "e");
            Assert.True(data.GetCuedClip("f")["guid"] == "f");
            Assert.Null(data.GetImageJson("x"));

            // New JSON replaces the old, so with an empty object earlier guids give null.
            data.SetJson("[{}]");
            Assert.Null(data.GetClipData("c"));

            Assert.Equal("shop", data.GetScreenName("ui/shop_main_v2"));
            Assert.Equal("", data.GetScreenName(null));
        }

        [Fact]
        public void JsonHelpersFollowTheirRules()
        {
            string json = "{\"payload_key\":\"first\",\"key\":\"second\",\"obj\":{\"in\":{\"x\":1}},\"num\":42,\"rate\":2.5}";

            // A longer key ending in the searched name also matches, and the first match wins:
            // "payload_key" comes before "key".
            Assert.Equal("first", RenterixManager.JsonFindString("key", json));
            Assert.Equal("{\"in\":{\"x\":1}}", RenterixManager.JsonFindJson("obj", json));
            Assert.Equal(42, RenterixManager.JsonFindInt("num", json));
            Assert.Equal(2.5f, RenterixManager.JsonFindFloat("rate", json));

            Assert.Null(RenterixManager.JsonFindString("missing", json));
            Assert.Null(RenterixManager.JsonFindJson("missing", json));
            // A missing key gives 0 for numbers, the same as a stored zero, and null for strings
            // and objects.
            Assert.Equal(0, RenterixManager.JsonFindInt("missing", json));
            Assert.Equal(0f, RenterixManager.JsonFindFloat("missing", json));

            // An object value is written as it is, with a trailing comma; with true the value is
            // quoted and no comma follows.
            Assert.Equal("\"k\":{\"a\":1},", RenterixManager.GetJsonField("k", "{\"a\":1}"));
            Assert.Equal("\"k\":\"v\"", RenterixManager.GetJsonField("k", "v", true));
        }
    }
}

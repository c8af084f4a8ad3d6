using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using L2.Actor.Presence;
using L2.Boot;
using L2.GameServer;
using UnityEngine.StandIn;
using Xunit;

namespace L2.Content.Tests
{
    /// <summary>
    /// ContentUpdater as GameScreen drives it: Create() from 测试设定.txt's content= line, Run() as a
    /// coroutine of the engine's frames, against the content server on loopback.
    /// </summary>
    public sealed class ContentUpdaterTests : IClassFixture<ContentSite>
    {
        readonly ContentSite _c;

        public ContentUpdaterTests(ContentSite c) { _c = c; }

        static readonly byte[] BasePack = ContentSite.Zip(("system/", null), ("system/sysmsg.tsv", "1\t你好\n"), ("../逃出.txt", "x"));
        static readonly byte[] RestPack = ContentSite.Zip(("Maps/20_20.json", "{\"v\":1}"));

        void TwoPacks(string server = null)
        {
            _c.Serve("基本.zip", BasePack);
            _c.Serve("地图.zip", RestPack);
            _c.Manifest(server, ContentSite.Entry("基本.zip", BasePack, true, "system/sysmsg.tsv"),
                                ContentSite.Entry("地图.zip", RestPack, false, "Maps/20_20.json"));
        }

        /// <summary>Runs the updater until it has failed, or is ready with no pack left in the background.</summary>
        ContentUpdater Run(ContentUpdater upd = null)
        {
            upd = upd ?? ContentUpdater.Create();
            _c.Start(upd.Run());
            Assert.True(_c.FramesUntil(() => upd.State == ContentUpdater.Phase.Failed
                || upd.State == ContentUpdater.Phase.Ready && upd.RestLeft == 0), "still " + upd.State + " " + upd.Error);
            return upd;
        }

        [Fact]
        public void DownloadsVerifiesAndUnpacksBaseAndBackgroundPacks()
        {
            _c.Reset(_c.Url);
            TwoPacks("{\"host\":\"127.0.0.1\",\"port\":7777}");

            var upd = Run();

            Assert.Equal(ContentUpdater.Phase.Ready, upd.State);
            Assert.Equal(BasePack.Length, upd.BaseDone);
            Assert.Equal("1\t你好\n", _c.Read("system/sysmsg.tsv"));
            Assert.Equal("{\"v\":1}", _c.Read("Maps/20_20.json"));
            Assert.False(File.Exists(Path.Combine(_c.Root, "逃出.txt")));          // 不放目录外
            Assert.Empty(Directory.GetFiles(_c.Staging));
            Assert.Contains("\"基本.zip\":\"" + ContentSite.Sha(BasePack) + "\"", _c.Read(".资料版本.json"));
            Assert.Equal(("127.0.0.1", 7777), (upd.ServerHost, upd.ServerPort));
        }

        [Fact]
        public void ASecondRunFetchesNothingUntilAPackChanges()
        {
            _c.Reset(_c.Url);
            TwoPacks();
            Assert.Equal(ContentUpdater.Phase.Ready, Run().State);
            File.Delete(Path.Combine(_c.Site, "packs", "基本.zip"));
            File.Delete(Path.Combine(_c.Site, "packs", "地图.zip"));

            var again = Run();
            Assert.Equal(ContentUpdater.Phase.Ready, again.State);
            Assert.Equal((0, 0), (again.BasePacks, again.RestPacks));

            // A new hash for the map pack: only that one is fetched again.
            var newer = ContentSite.Zip(("Maps/20_20.json", "{\"v\":2}"));
            _c.Serve("地图.zip", newer);
            _c.Manifest(null, ContentSite.Entry("基本.zip", BasePack, true), ContentSite.Entry("地图.zip", newer, false));
            var third = Run();
            Assert.Equal((0, 1), (third.BasePacks, third.RestPacks));
            Assert.Equal("{\"v\":2}", _c.Read("Maps/20_20.json"));
        }

        [Fact]
        public void ABasePackWithAWrongHashFailsAndARetryAfterItIsMendedSucceeds()
        {
            _c.Reset(_c.Url);
            TwoPacks();
            var bad = (byte[])BasePack.Clone();
            bad[bad.Length / 2] ^= 0xFF;
            _c.Serve("基本.zip", bad);

            var upd = Run();
            Assert.Equal(ContentUpdater.Phase.Failed, upd.State);
            Assert.Contains("基本.zip", upd.Error);
            Assert.Contains("内容核对不符", upd.Error);
            Assert.False(File.Exists(Path.Combine(_c.ClientData, "system", "sysmsg.tsv")));

            // 重试, as the download screen does: the same updater runs again.
            _c.Serve("基本.zip", BasePack);
            Run(upd);
            Assert.Equal(ContentUpdater.Phase.Ready, upd.State);
            Assert.Equal("1\t你好\n", _c.Read("system/sysmsg.tsv"));
        }

        [Fact]
        public void APartialPackResumesWithARangeRequest()
        {
            _c.Reset(_c.Url);
            TwoPacks();
            Directory.CreateDirectory(_c.Staging);
            File.WriteAllBytes(Path.Combine(_c.Staging, "基本.zip"), BasePack[..(BasePack.Length / 2)]);

            var upd = Run();

            // Error stays empty only when the first attempt (206, appended) verified.
            Assert.Equal(ContentUpdater.Phase.Ready, upd.State);
            Assert.Equal("", upd.Error);
            Assert.Equal("1\t你好\n", _c.Read("system/sysmsg.tsv"));
        }

        [Fact]
        public void TheManifestComesFromAMirrorThatAnswersAndFailsWhenNoneDoes()
        {
            string dead = "http://127.0.0.1:1/";
            _c.Reset(dead + "," + _c.Url);
            _c.Manifest(null);
            Assert.Equal(ContentUpdater.Phase.Ready, Run().State);

            _c.Reset(dead);
            var upd = Run();
            Assert.Equal(ContentUpdater.Phase.Failed, upd.State);
            Assert.Contains("连不上资料伺服器", upd.Error);
        }

        [Fact]
        public void AModelPackStillInTheBackgroundIsFetchedFirstWhenTheGameAsksAndItsNpcGetsTheModel()
        {
            // The guide NPC's index and model (npc 30001) come in a background pack; the last
            // mirror, where background downloads start, takes the request and never answers.
            var hang = new TcpListener(IPAddress.Loopback, 0);
            hang.Start();
            var data = ServerData.Load(Path.Combine(AppContext.BaseDirectory, "data.json"));
            var server = new StandInServer(data);
            server.Start(0, 0);
            _c.Reset(_c.Url + ",http://127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port + "/");
            File.AppendAllText(Path.Combine(_c.Root, "测试设定.txt"), "host=127.0.0.1\nport=" + server.LoginPort + "\naccount=test\npassword=test\n");
            var m = new MemoryStream();
            using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
            {
                using (var s = z.CreateEntry("Npcs/NPC模型索引.json").Open()) s.Write(System.Text.Encoding.UTF8.GetBytes("{\"30001\":{\"model\":\"guide.glb\"}}"));
                using (var s = z.CreateEntry("Npcs/guide.glb").Open()) s.Write(L2.Actor.Tests.Glb.Rig("Wait"));
            }
            _c.Serve("向导.zip", m.ToArray());
            _c.Manifest(null, ContentSite.Entry("向导.zip", m.ToArray(), false, "Npcs/NPC模型索引.json", "Npcs/guide.glb"));

            PlayerLoop.Init(_c.Root, new[] { typeof(GameScreen).Assembly });
            foreach (var (shown, click) in new[] { ("更新完成", "启动游戏"), ("\"登录\"", "登录"), ("第一服务器", "第一服务器"), ("\"开始游戏\"", "开始游戏") })
            {
                Assert.True(_c.FramesUntil(() => PlayerLoop.Command("gui").Contains(shown)), PlayerLoop.Command("gui"));
                PlayerLoop.Command("click \"" + click + "\"");
            }
            // In the world the game asks for the index: the pack comes at once (nothing is left to
            // download), while the guide stands as a pillar.
            Assert.True(_c.FramesUntil(() => ContentUpdater.Active.RestLeft == 0));
            Assert.True(File.Exists(Path.Combine(_c.ClientData, "Npcs", "guide.glb")));
            Assert.Equal(0, NpcModels.LiveCount);
            // The guide leaves and comes back (0x08, then its NpcInfo): now with its model.
            var guide = data.Npcs.Find(n => n.NpcId == 30001);
            server.Command("send all C 0x08 D " + guide.ObjectId + " D 0");
            server.Command("send all X " + Convert.ToHexString(Messages.NpcInfo(guide)));
            Assert.True(_c.FramesUntil(() => NpcModels.LiveCount == 1));

            // Back to the form (the offline popup), and the screen goes.
            server.Stop();
            hang.Stop();
            Assert.True(_c.FramesUntil(() => PlayerLoop.Command("gui").Contains("你已离线")));
            PlayerLoop.Command("click \"确定\"");
            UnityEngine.Object.Destroy(UnityEngine.Object.FindAnyObjectByType<GameScreen>().gameObject);
        }
    }
}

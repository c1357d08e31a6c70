/*
 * Drives the launcher's core against the install layout in the test output folder: catalog loading
 * and validation, signed remote catalogs, reachability probes, the launch guard, option-file
 * rewriting and the self-test. Loads and fetches are supplied as delegates where the code takes
 * them, so an offline first load or a dead primary URL is staged exactly. Shared static state,
 * such as the IPv6 catalog switch, is restored in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SyroVel.Specs
{
    /// <summary>
    /// Runs through the built jalvanix.exe; the test output folder is the install layout it reads.
    /// </summary>
    public class LauncherJobs
    {
        [Fact]
        public async Task StartLoadsTheShippedCatalogAndTheIPv6CatalogInIPv6Mode()
        {
            Catalog shipped = await Core.LoadCatalog();
            Assert.Equal(new[] { "local-1", "area-2", "area-3" }, shipped.Servers.Select(s => s.Id));
            // CatalogMode is static, so it is reset in finally to keep other tests on the shipped
            // catalog.
            IPv6Transport.CatalogMode = true;
            try { Assert.Equal("::1", (await Core.LoadCatalog()).Servers.Single().IPv6Host); }
            finally { IPv6Transport.CatalogMode = false; }
        }

        [Fact]
        public async Task StartupRetriesFailedLoadsAndHandsOnlyAValidatedCatalogToReady()
        {
            Catalog valid = await Core.LoadCatalog();
            int loads = 0, retries = 0;
            Catalog handed = null;
            Func<Task<Catalog>> load = () =>
            {
                loads++;
                // Call 1 throws, call 2 returns a copy with Version 2, call 3 the shipped catalog.
                if (loads == 1) return Task.FromException<Catalog>(new IOException("offline"));
                return Task.FromResult(loads == 2 ? new Catalog { Version = 2, Servers = valid.Servers } : valid);
            };
            Assert.True(await StartupFlow.Run(load, c => handed = c, () => { retries++; return true; }));
            // Both the thrown load and the Version 2 catalog cost a retry; only the third,
            // validated catalog reaches the ready callback.
            Assert.Equal(2, retries);
            Assert.Same(valid, handed);
            handed = null;
            // When the retry callback answers false, Run gives up, returns false and hands nothing
            // on.
            Assert.False(await StartupFlow.Run(() => Task.FromException<Catalog>(new IOException("offline")), c => handed = c, () => false));
            Assert.Null(handed);
        }

        [Fact]
        public async Task RemoteCatalogRefusesAForeignSignatureAfterTryingTheFallback()
        {
            byte[] payload = File.ReadAllBytes(Path.Combine(Core.BaseDir, "servers.json"));
            byte[] signature;
            // A fresh 2048-bit key, not persisted to the key container, so the signature is well
            // formed but made by a key the launcher does not hold.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false;
                signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            }
            byte[] envelope = Encoding.UTF8.GetBytes(Core.Json.Serialize(new SignedCatalog { schemaVersion = 1, payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
            var asked = new List<string>();
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Core.FetchSignedCatalog("https://primary.example/servers", "https://fallback.example/servers", (url, timeout) =>
            {
                asked.Add(url + " " + timeout);
                return url.Contains("primary") ? Task.FromException<byte[]>(new WebException("down")) : Task.FromResult(envelope);
            }));
            // The primary is tried with a 2000 ms timeout, then, after it fails, the fallback with
            // 6000 ms.
            Assert.Equal(new[] { "https://primary.example/servers 2000", "https://fallback.example/servers 6000" }, asked);
            // The fallback's bytes arrive but fail the signature check, which surfaces as the
            // inner exception.
            Assert.IsType<InvalidDataException>(error.InnerException);
            Assert.Equal("区服配置签名无效，已拒绝加载。", error.InnerException.Message);

            asked.Clear();
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => Core.FetchSignedCatalog("http://primary.example/servers", null, (url, timeout) => { asked.Add(url); return Task.FromResult(envelope); }));
            // A plain HTTP URL is refused before any fetch.
            Assert.Empty(asked);
            Assert.Equal("区服同步地址必须使用 HTTPS。", error.InnerException.Message);
        }

        [Fact]
        public async Task ProbeReachesALoopbackListenerAndNotAClosedPort()
        {
            // Port 0 lets the OS pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try { Assert.True(await Core.Probe(new Server { Host = "127.0.0.1", Port = port })); }
            finally { listener.Stop(); }
            // After Stop the same port is closed and the probe reports false.
            Assert.False(await Core.Probe(new Server { Host = "127.0.0.1", Port = port }));

            // An IPv6 realm is probed on its IPv6Host only.
            Server realm = Core.Read<Catalog>(Path.Combine(Core.BaseDir, "servers-ipv6.json")).Servers[0];
            listener = new TcpListener(IPAddress.IPv6Loopback, 0);
            listener.Start();
            realm.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try { Assert.True(await Core.Probe(realm)); }
            finally { listener.Stop(); }
        }

        [Fact]
        public async Task LaunchStopsAtTheClientFolderCheckBeforeWritingAnything()
        {
            string option = Path.Combine(Core.Client, "LauncherOption.if");
            string before = File.ReadAllText(option);
            var reports = new List<string>();
            Server realm = (await Core.LoadCatalog()).Servers[0];
            var error = Assert.Throws<FileNotFoundException>(() => Core.StartGame(realm, new Preferences(), reports.Add));
            Assert.Equal("游戏文件夹缺少 main.exe。", error.Message);
            // No report and neither the option file nor its backup touched: the folder check comes
            // before any write.
            Assert.Empty(reports);
            Assert.Equal(before, File.ReadAllText(option));
            Assert.False(File.Exists(option + ".before-syrovel-launcher.bak"));
        }

        [Fact]
        public void SettingsKeepUnknownLinesWriteEachKeyOnceAndRefuseBadInput()
        {
            // Trace: the first DevModeIndex becomes 7 in place and the later DevModeIndex:5 is
            // dropped; ID is replaced; Foo and the colon-less line keep their order; the blank
            // line goes; WindowMode:1 is appended since it was missing; each line ends with CRLF.
            Assert.Equal("DevModeIndex:7\r\nFoo:bar\r\nno colon\r\nID:Ab_1\r\nWindowMode:1\r\n",
                Core.OptionText("DevModeIndex:2\r\nFoo:bar\r\n\r\nno colon\r\nID:old\r\nDevModeIndex:5", 7, true, "Ab_1"));
            // An ID with a line break or of 11 characters is refused, as is mode 8 with an empty
            // ID.
            Assert.Throws<InvalidDataException>(() => Core.OptionText("", 3, true, "bad\r\nID:x"));
            Assert.Throws<InvalidDataException>(() => Core.OptionText("", 3, true, "12345678901"));
            Assert.Throws<InvalidDataException>(() => Core.OptionText("", 8, true, ""));
        }

        [Fact]
        public void SelfTestStopsAtTheClientBaselineAndWritesNoReport()
        {
            string report = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            // The baseline check fails first in this layout, and no report file appears.
            var error = Assert.Throws<FileNotFoundException>(() => Tests.Run(report));
            Assert.StartsWith("缺少受校验的游戏文件：", error.Message);
            Assert.False(File.Exists(report));
        }
    }
}

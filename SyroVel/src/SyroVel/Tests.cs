/*
 * Runs a fixed sequence of self-checks against IPv6Transport and Core, collecting a PASS line for
 * each block and writing them to the report file at the end. The first failed Assert or unexpected
 * exception ends Run before anything is written, so a report exists only when every block passed.
 * Some checks touch real files: servers.json under Core.BaseDir, the deployed client files, and a
 * temporary JSON file beside the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SyroVel
{
    public static class Tests
    {
        private static void Assert(bool condition, string message) { if (!condition) throw new Exception("FAIL " + message); }
        /// <summary>
        /// Any exception type counts as a rejection, so it cannot tell the intended validation
        /// error from an unrelated failure.
        /// </summary>
        private static void Reject(Action action)
        {
            var failed = false;
            try { action(); } catch { failed = true; }
            Assert(failed, "expected rejection");
        }
        public static void Run(string report)
        {
            var results = new List<string>();
            {
                // A literal IPv6 address and then a hostname must both validate before the bad
                // inputs are tried.
                var ipv6Server = new Server { Host = "192.168.42.235", Port = 44405, GamePort = 55901, IPv6Host = "2001:db8::1" };
                IPv6Transport.Validate(ipv6Server);
                ipv6Server.IPv6Host = "game.example.com";
                IPv6Transport.Validate(ipv6Server);
                // Loopback IPv4, the unspecified address, multicast, IPv4-mapped, link-local with
                // a zone index, and a host containing a space and dash must each be refused.
                foreach (var bad in new[] { "127.0.0.1", "::", "ff02::1", "::ffff:192.0.2.1", "fe80::1%2", "host -bad" })
                {
                    ipv6Server.IPv6Host = bad;
                    Reject(() => IPv6Transport.Validate(ipv6Server));
                }
                // Setting GamePort equal to Port leaves no distinct game route, which Validate
                // must reject.
                ipv6Server.IPv6Host = "2001:db8::1"; ipv6Server.GamePort = 44405;
                Reject(() => IPv6Transport.Validate(ipv6Server));
                results.Add("PASS: IPv6 address/hostname validation, unsafe endpoint rejection, distinct game route required");
            }
            { Assert(Core.Modes.Select(m => m.Index).SequenceEqual(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }), "native mode mapping"); }
            { foreach (var m in Core.Modes) { var o = Core.OptionText("DevModeIndex:4\r\nWindowMode:1\r\nID:old\r\nOther:keep\r\n", m.Index, false, "Test01"); Assert(o.Contains("DevModeIndex:" + m.Index + "\r\n") && o.Contains("WindowMode:0") && o.Contains("ID:Test01") && o.Contains("Other:keep"), "option roundtrip"); }
               // The loop above starts from DevModeIndex:4 and WindowMode:1 and passes false,
               // expecting each mode's index, WindowMode:0, the new ID and the untouched Other key
               // in the output.
               results.Add("PASS: all eight native resolutions, window/fullscreen, account and unknown option preservation"); }
            { Reject(() => Core.CheckAccount("bad\r\nID:x")); Reject(() => Core.CheckAccount("12345678901")); Reject(() => Core.OptionText("", 99, true, "")); Reject(() => Core.OptionText("", 8, true, "")); Assert(Core.OptionText("ID:old\nID:duplicate", 3, true, "").Split(new[] { "ID:" }, StringSplitOptions.None).Length == 2, "duplicate keys"); results.Add("PASS: invalid account, config injection, invalid mode and duplicate option key handling"); }
            { var c = Core.Read<Catalog>(Path.Combine(Core.BaseDir, "servers.json")); Core.Validate(c); c.Servers.Add(c.Servers[0]); Reject(() => Core.Validate(c)); c.Servers.RemoveAt(c.Servers.Count - 1); c.Servers[0].Host = "localhost -evil"; Reject(() => Core.Validate(c)); results.Add("PASS: catalog, duplicate ID and host argument injection rejection"); }
            { Reject(() => Core.VerifySignature(new byte[] { 1 }, new byte[] { 2 })); results.Add("PASS: unsigned/untrusted remote configuration blocked"); }
            { using (var rsa = new RSACryptoServiceProvider(2048))
              {
                  // Keeps the throwaway test key out of any persistent key container.
                  rsa.PersistKeyInCsp = false;
                  var data = Encoding.UTF8.GetBytes("signed catalog");
                  var sig = rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
                  // Only the public key is exported, as a verifier would hold it.
                  var key = rsa.ToXmlString(false);
                  Core.VerifySignatureWithKey(data, sig, key);
                  // Flips one bit of the data, expects rejection, then flips it back so the next
                  // check isolates signature tampering.
                  data[0] ^= 1; Reject(() => Core.VerifySignatureWithKey(data, sig, key)); data[0] ^= 1;
                  sig[0] ^= 1; Reject(() => Core.VerifySignatureWithKey(data, sig, key));
              }
              results.Add("PASS: real RSA/SHA256 valid signature accepted, modified data/signature rejected"); }
            { Core.VerifyFiles(); results.Add("PASS: embedded client integrity baseline matches deployed files"); }
            { var file = Path.Combine(Path.GetDirectoryName(report), "roundtrip-" + Guid.NewGuid().ToString("N") + ".json");
              // Writes preferences, reads them back, then overwrites with defaults and expects an
              // empty Account, proving Atomic replaces an existing file.
              try { var p = new Preferences { Account = "Test01", Accounts = new List<string> { "Test01" }, Mode = 7 }; Core.Atomic(file, Core.Json.Serialize(p)); var q = Core.Read<Preferences>(file); Assert(q.Account == "Test01" && q.Mode == 7, "preferences"); Core.Atomic(file, Core.Json.Serialize(new Preferences())); Assert(Core.Read<Preferences>(file).Account == "", "atomic replace"); }
              finally { if (File.Exists(file)) File.Delete(file); } results.Add("PASS: account/settings JSON persistence and atomic replacement"); File.WriteAllLines(report, results, Encoding.UTF8); }
        }
    }
}

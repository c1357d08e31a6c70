/*
 * Exercises the client gate assembly, brought in under the Gate extern alias, in two ways: unit
 * checks on its slot, deadline, handoff, chord, integrity and trusted-file types, and one
 * end-to-end run of the built executable. Slot tests go through Holder, which takes each slot on
 * its own thread and keeps it until disposed, so several holders can be held at once. Timing types
 * are fed explicit TimeSpan values from At instead of a clock, so each boundary is hit to the
 * millisecond. The file and process tests work in throwaway folders that finally blocks delete.
 */
extern alias Gate;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ClientSlot = Gate::ClientSlot;
using CodeIntegrity = Gate::CodeIntegrity;
using LoadingDeadline = Gate::LoadingDeadline;
using RecallChord = Gate::RecallChord;
using StartupHandoff = Gate::StartupHandoff;
using TrustedClientFiles = Gate::TrustedClientFiles;

namespace SyroVel.Specs
{
    /// <summary>
    /// Runs through the built ClientLoadGate.exe, which the build also places in the layout's Control/.
    /// </summary>
    public class ClientGate
    {
        /// <summary>
        /// A slot is a mutex, owned by the thread that took it, so each one is taken, held and
        /// released on a thread of its own.
        /// </summary>
        sealed class Holder : IDisposable
        {
            /// <summary>
            /// taken lets the constructor wait until Acquire and Commit have finished; release
            /// keeps the slot held until Dispose.
            /// </summary>
            readonly ManualResetEventSlim taken = new ManualResetEventSlim(), release = new ManualResetEventSlim();
            readonly Thread thread;
            /// <summary>
            /// Set on the holder's thread before taken is signalled, so the caller can read it as
            /// soon as the constructor returns; null means the slot was taken.
            /// </summary>
            public Exception Error;

            public Holder(int port, bool commit = true)
            {
                thread = new Thread(() =>
                {
                    ClientSlot slot = null;
                    // With commit false the slot is acquired but left uncommitted, the state
                    // AdmissionIsHeldUntilCommit depends on.
                    try { slot = ClientSlot.Acquire(port); if (commit) slot.Commit(); }
                    catch (Exception error) { Error = error; }
                    taken.Set();
                    release.Wait();
                    // Disposed on the same thread that acquired it, as a mutex requires; a failed
                    // Acquire leaves slot null and nothing to free.
                    if (slot != null) slot.Dispose();
                });
                thread.Start();
                taken.Wait();
            }

            /// <summary>
            /// Lets the thread free its slot, then joins it, so the slot is free before the next
            /// holder or test runs.
            /// </summary>
            public void Dispose() { release.Set(); thread.Join(); }
        }

        static TimeSpan At(int milliseconds) { return TimeSpan.FromMilliseconds(milliseconds); }

        [Fact]
        public void SlotCapacityFollowsTheAreaAndOtherPortsCountOnTheirOwn()
        {
            // Areas 1 and 7 allow one window, 4, 8 and 11 two, the others three; 45605 would be area 13.
            foreach (int[] area in new[] { new[] { 44405, 1 }, new[] { 45005, 1 }, new[] { 44705, 2 }, new[] { 45105, 2 }, new[] { 45405, 2 }, new[] { 44505, 3 }, new[] { 45505, 3 }, new[] { 45605, 3 } })
            {
                // Fills the port to its stated capacity; every one of these must succeed before
                // the overflow is tried.
                var held = Enumerable.Range(0, area[1]).Select(i => new Holder(area[0])).ToList();
                Assert.All(held, h => Assert.Null(h.Error));
                using (var refused = new Holder(area[0]))
                using (var otherPort = new Holder(44406))
                {
                    // One holder past capacity is refused, and the message quotes that capacity,
                    // e.g. 2 for 44705.
                    Assert.Equal("本机在该区服最多可开 " + area[1] + " 个游戏窗口，请先关闭该区服中的一个窗口。", refused.Error.Message);
                    // 44406 is admitted while the tested port is full, so each port is counted
                    // separately.
                    Assert.Null(otherPort.Error);
                }
                held.ForEach(h => h.Dispose());
            }
        }

        [Fact]
        public void AdmissionIsHeldUntilCommit()
        {
            using (var starting = new Holder(44505, commit: false))
            {
                Assert.Null(starting.Error);
                using (var second = new Holder(44605))
                {
                    // A different port is refused while another slot is uncommitted, so the hold
                    // on admission spans ports.
                    Assert.IsType<IOException>(second.Error);
                    Assert.EndsWith("客户端正在启动，请稍后再试。", second.Error.Message);
                }
            }
        }

        [Fact]
        public void LoadingDeadlineStallsAfter150SecondsWithoutProgressAndEndsAt600()
        {
            const string stalled = "补丁加载已连续150秒没有进展，请查看启动日志后重试。";
            // A fresh deadline's stall clock starts at zero: 149 s is fine, 150 s is a stall.
            var deadline = new LoadingDeadline();
            Assert.Null(deadline.GetTimeout(TimeSpan.FromSeconds(149)));
            Assert.Equal(stalled, deadline.GetTimeout(TimeSpan.FromSeconds(150)));
            // The first progress report, even at 0, restarts the stall clock at 100 s; 250 s below
            // is 150 s after it.
            deadline.ObserveProgress(TimeSpan.FromSeconds(100), 0);
            // Repeated, falling and out-of-range reports do not move the clock.
            deadline.ObserveProgress(TimeSpan.FromSeconds(200), 0);
            deadline.ObserveProgress(TimeSpan.FromSeconds(200), -1);
            deadline.ObserveProgress(TimeSpan.FromSeconds(200), 101);
            Assert.Equal(stalled, deadline.GetTimeout(TimeSpan.FromSeconds(250)));
            // The report at 240 s restarts the clock and the one at 300 s does not move it again,
            // as the 389/390 boundary shows (390 − 240 = 150).
            deadline.ObserveResources(TimeSpan.FromSeconds(240));
            deadline.ObserveResources(TimeSpan.FromSeconds(300));
            Assert.Null(deadline.GetTimeout(TimeSpan.FromSeconds(389)));
            Assert.Equal(stalled, deadline.GetTimeout(TimeSpan.FromSeconds(390)));
            // Fresh progress at 550 s does not help at 600 s, because the ten-minute total limit
            // is reported then.
            deadline.ObserveProgress(TimeSpan.FromSeconds(550), 50);
            Assert.Equal("补丁加载总时长超过10分钟，请查看启动日志后重试。", deadline.GetTimeout(TimeSpan.FromSeconds(600)));
        }

        [Fact]
        public void HandoffNeedsTwoSteadySamples750MillisecondsApartWithinTenSeconds()
        {
            // The span between the two times must reach 300 ms and the value must reach 100; 299
            // ms or 99 each fail.
            Assert.False(StartupHandoff.CompletionReady(At(0), At(299), 100));
            Assert.False(StartupHandoff.CompletionReady(At(0), At(300), 99));
            Assert.True(StartupHandoff.CompletionReady(At(0), At(300), 100));

            var handoff = new StartupHandoff();
            // Before Begin no observation completes the handoff.
            Assert.False(handoff.Observe(At(0), true, true));
            handoff.Begin(At(1000));
            Assert.False(handoff.Observe(At(1000), true, true));
            Assert.False(handoff.Observe(At(1700), true, true));
            // A false flag breaks the run: otherwise the sample at 2000 would be 1000 ms after the
            // one at 1000 and return true.
            Assert.False(handoff.Observe(At(1800), false, true));
            Assert.False(handoff.Observe(At(2000), true, true));
            // The false second flag likewise restarts the run, so 2600 becomes the first steady
            // sample.
            Assert.False(handoff.Observe(At(2500), true, false));
            Assert.False(handoff.Observe(At(2600), true, true));
            Assert.False(handoff.Observe(At(3349), true, true));
            // 3350 − 2600 = 750 ms, the first sample far enough from the run's start.
            Assert.True(handoff.Observe(At(3350), true, true));
            Assert.False(handoff.Expired(At(10999)));
            // Expiry comes ten seconds after Begin: 1000 + 10000 = 11000 ms.
            Assert.True(handoff.Expired(At(11000)));
            Assert.False(handoff.Observe(At(11000), true, true));
            // Begin cannot be called twice, even after expiry.
            Assert.Throws<InvalidOperationException>(() => handoff.Begin(At(11000)));
        }

        [Fact]
        public void RecallChordArmsOnCtrlF12SwallowsItAndFiresAfterRelease()
        {
            var chord = new RecallChord();
            // 0x7B without the third flag, its release, and another key with the flag set all pass
            // through.
            Assert.False(chord.Key(0x7B, true, false));
            Assert.False(chord.Key(0x7B, false, false));
            Assert.False(chord.Key(0x41, true, true));
            // With the flag set, 0x7B arms the chord and the press is swallowed.
            Assert.True(chord.Key(0x7B, true, true));
            // Once armed, further 0x7B events are swallowed even without the flag, and Take stays
            // false until the key is released.
            Assert.True(chord.Key(0x7B, true, false));
            Assert.False(chord.Take(false));
            Assert.True(chord.Key(0x7B, false, false));
            // Take(true) does not fire but keeps the pending recall, since the next Take(false)
            // still returns true and consumes it.
            Assert.False(chord.Take(true));
            Assert.True(chord.Take(false));
            Assert.False(chord.Take(false));
        }

        [Fact]
        public void CodeIntegrityScansInCyclesOf73AndNamesTheChangedAddress()
        {
            // The fake memory spans Start to End, so the reader indexes it by address minus Start.
            byte[] memory = new byte[CodeIntegrity.End - CodeIntegrity.Start];
            int calls = 0;
            var integrity = new CodeIntegrity((address, count) =>
            {
                calls++;
                byte[] part = new byte[count];
                Array.Copy(memory, address.ToInt64() - CodeIntegrity.Start, part, 0, count);
                return part;
            });
            // Discards any reads made during construction, so only CheckNext reads are counted,
            // one per call.
            calls = 0;
            for (int i = 0; i < 73; i++) integrity.CheckNext();
            Assert.Equal(73, calls);
            // Byte 17 of chunk 5; after the full cycle above, five calls pass chunks 0 to 4 and
            // the sixth reaches the change.
            int changed = 5 * CodeIntegrity.Chunk + 17;
            memory[changed] = 1;
            for (int i = 0; i < 5; i++) integrity.CheckNext();
            var error = Assert.Throws<IOException>(() => integrity.CheckNext());
            Assert.Contains((CodeIntegrity.Start + changed).ToString("X8"), error.Message);
        }

        [Fact]
        public void TrustedFilesRefuseAMissingOrChangedFileAndCloseItAgain()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string first = BuildTrust.Hashes.Keys.First();
            string path = Path.Combine(root, first);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Assert.Throws<FileNotFoundException>(() => new TrustedClientFiles(root));
                File.WriteAllText(path, "not the baseline");
                var error = Assert.Throws<IOException>(() => new TrustedClientFiles(root));
                Assert.Equal("启动文件校验失败：" + first + "。请更新或恢复完整客户端。", error.Message);
                // Opening with FileShare.None succeeds only if the failing constructor left no
                // handle open on the file.
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void TheGateShowsItsLoadingScreenThenRefusesTheStandInClient()
        {
            string session = Guid.NewGuid().ToString("N");
            string run = Path.Combine(Core.Root, ".run", "launcher", session);
            Directory.CreateDirectory(run);
            try
            {
                string gate = Path.Combine(Core.Root, "Control", "ClientLoadGate.exe");
                bool mono = Type.GetType("Mono.Runtime") != null;
                // On Mono the exe runs through the mono host; the gate gets the session name,
                // matching the run folder, and the port.
                using (Process process = Process.Start(new ProcessStartInfo(mono ? "mono" : gate, (mono ? "\"" + gate + "\" " : "") + session + " 44405") { UseShellExecute = false }))
                {
                    Assert.True(process.WaitForExit(60000));
                    Assert.Equal(1, process.ExitCode);
                }
                Assert.True(File.Exists(Path.Combine(run, "loading-window.ready")));
                // The loading window had reported ready, the client was refused at file
                // verification, and no client.pid was written.
                Assert.Contains(BuildTrust.Hashes.Keys.First(), File.ReadAllText(Path.Combine(run, "client-window.error")));
                Assert.False(File.Exists(Path.Combine(run, "client.pid")));
            }
            finally { Directory.Delete(run, true); }
        }
    }
}

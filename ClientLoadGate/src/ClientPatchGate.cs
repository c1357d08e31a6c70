/*
 * Launches the game client behind a loading screen and hands control to the game's own window once
 * patching finishes. It first takes a machine-wide window slot for the realm's port, then shows
 * the screen, checks and holds open the startup files, and starts the client. A WinForms timer on
 * the same thread polls the patch progress file the launcher writes, enforces load deadlines, and
 * waits for the game window to be visible and responsive. After the handoff the same timer handles
 * a Ctrl+F12 window recall and rechecks the game's code bytes chunk by chunk. Any failure is
 * written to the session folder for the launcher and the game is killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Decides when loading has stalled: progress counts only when it rises, and the first game window
/// counts once as progress. The gap is measured from zero, so with no progress at all the stall
/// message appears at 150 seconds.
/// </summary>
public sealed class LoadingDeadline
{
    private int highestProgress = -1;
    private TimeSpan lastProgress = TimeSpan.Zero;
    private bool resourcesReady;

    public void ObserveProgress(TimeSpan elapsed, int progress)
    {
        // Out-of-range and repeated or falling values are ignored, so a stuck file at 40 does not
        // keep resetting the stall clock.
        if (progress < 0 || progress > 100 || progress <= highestProgress) return;
        highestProgress = progress;
        lastProgress = elapsed;
    }

    public void ObserveResources(TimeSpan elapsed)
    {
        if (resourcesReady) return;
        resourcesReady = true;
        lastProgress = elapsed;
    }

    public string GetTimeout(TimeSpan elapsed)
    {
        if (elapsed >= TimeSpan.FromSeconds(600)) return "补丁加载总时长超过10分钟，请查看启动日志后重试。";
        // Example: last rise at 40 s gives the stall message at 190 s, unless the 600 s total
        // limit was hit first.
        if (elapsed - lastProgress >= TimeSpan.FromSeconds(150)) return "补丁加载已连续150秒没有进展，请查看启动日志后重试。";
        return null;
    }
}

/// <summary>
/// Holds two named mutexes. The admission mutex serialises client starts machine-wide until Commit.
/// The slot mutex marks one open window in a realm until Dispose. Both are thread-affine, so Commit
/// and Dispose must run on the thread that called Acquire.
/// </summary>
internal sealed class ClientSlot : IDisposable
{
    private Mutex slot;
    private Mutex admission;

    public static ClientSlot Acquire(int port)
    {
        // Ports 44405, 44505, … 44405+1100 map to areas 1–12; any other port is area 0 and gets
        // its own per-port scope. Example: 44705 gives (300/100)+1 = area 4.
        int area = port >= 44405 && (port - 44405) % 100 == 0 && ((port - 44405) / 100) < 12
            ? (port - 44405) / 100 + 1
            : 0;
        // Areas 1 and 7 allow one window, areas 4, 8 and 11 allow two, and every other area,
        // including area 0, allows three.
        int capacity = area == 1 || area == 7 ? 1 : area == 4 || area == 8 || area == 11 ? 2 : 3;
        string scope = area == 0 ? "port-" + port : "area-" + area;
        Mutex admission = new Mutex(false, "Global\\CalroBex.ClientAdmission.v2");
        bool locked = false, acquired = false;
        try
        {
            // An abandoned mutex still grants ownership to the waiter, so it is treated as
            // acquired.
            try { locked = admission.WaitOne(10000); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("另一个天一奇迹客户端正在启动，请稍后再试。");
            for (int i = 0; i < capacity; i++)
            {
                // Slots are tried in order with a zero wait, so the first free index is taken and
                // a full realm fails at once instead of blocking.
                Mutex candidate = new Mutex(false, "Global\\CalroBex.RealmSlot.v1." + scope + "." + i);
                bool taken = false;
                try
                {
                    try { taken = candidate.WaitOne(0); }
                    catch (AbandonedMutexException) { taken = true; }
                    if (taken)
                    {
                        acquired = true;
                        // Ownership of both mutexes passes to the returned object; the finally
                        // blocks below then leave them alone.
                        return new ClientSlot { slot = candidate, admission = admission };
                    }
                }
                finally { if (!taken) candidate.Dispose(); }
            }
            throw new IOException("本机在该区服最多可开 " + capacity + " 个游戏窗口，请先关闭该区服中的一个窗口。");
        }
        finally
        {
            // On any failure the admission lock is released and disposed here, so a refused start
            // does not block later starts.
            if (!acquired)
            {
                if (locked) admission.ReleaseMutex();
                admission.Dispose();
            }
        }
    }

    /// <summary>
    /// Ends start-up serialisation only; the realm slot stays held until Dispose. It is safe to
    /// call twice.
    /// </summary>
    public void Commit()
    {
        if (admission == null) return;
        admission.ReleaseMutex();
        admission.Dispose();
        admission = null;
    }

    public void Dispose()
    {
        Commit();
        if (slot == null) return;
        slot.ReleaseMutex();
        slot.Dispose();
        slot = null;
    }
}

/// <summary>
/// Opens every listed file under the install root, compares its SHA-256 against the expected hex
/// value, and keeps each stream open with read-only sharing. While this object lives, other
/// processes can read those files but cannot write or delete them.
/// </summary>
internal sealed class TrustedClientFiles : IDisposable
{
    private readonly List<FileStream> held = new List<FileStream>();

    public TrustedClientFiles(string root)
    {
        try
        {
            foreach (KeyValuePair<string, string> trusted in SyroVel.BuildTrust.Hashes)
            {
                string path = Path.Combine(root, trusted.Key);
                FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The stream is added before hashing so a failing file is also closed by the catch
                // below.
                held.Add(file);
                using (SHA256 hash = SHA256.Create())
                {
                    // The hex is uppercase with no dashes, and the comparison ignores case.
                    string actual = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "");
                    if (!string.Equals(actual, trusted.Value, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("启动文件校验失败：" + trusted.Key + "。请更新或恢复完整客户端。");
                }
            }
        }
        catch { Dispose(); throw; }
    }

    public void Dispose()
    {
        foreach (FileStream file in held) file.Dispose();
        held.Clear();
    }
}

/// <summary>
/// Takes one baseline copy of a fixed code range, then compares one chunk per call against fresh
/// reads, wrapping around at the end. The range is 0x121E000 bytes, so a full pass takes 72 chunks
/// of 0x40000 plus a final 0x1E000 chunk.
/// </summary>
internal sealed class CodeIntegrity
{
    public const int Start = 0x401000;
    public const int End = 0x161F000;
    public const int Chunk = 0x40000;
    private readonly Func<IntPtr, int, byte[]> read;
    private readonly byte[] baseline;
    private int cursor;

    public CodeIntegrity(Func<IntPtr, int, byte[]> reader)
    {
        read = reader;
        baseline = read(new IntPtr(Start), End - Start);
    }

    public void CheckNext()
    {
        // The last chunk of a pass is shorter. The cursor then returns to zero, so the next call
        // starts again at Start.
        int count = Math.Min(Chunk, baseline.Length - cursor);
        byte[] observed = read(new IntPtr(Start + cursor), count);
        for (int i = 0; i < count; i++)
        {
            // The message carries the absolute address of the first differing byte, as eight hex
            // digits.
            if (observed[i] != baseline[cursor + i])
                throw new IOException("游戏代码完整性检查失败（" + (Start + cursor + i).ToString("X8") + "），本次连接已停止。请关闭修改游戏的程序后重新启动。");
        }
        cursor += count;
        if (cursor == baseline.Length) cursor = 0;
    }
}

/// <summary>
/// Waits for the game window after the loading screen shows 100 %. A new window must be visible and
/// responsive on at least two consecutive checks spanning 750 ms, within 10 s of Begin.
/// </summary>
internal sealed class StartupHandoff
{
    public const int ReadyWindowShowCommand = 4;
    public const int MinimumMilliseconds = 750;
    public const int TimeoutMilliseconds = 10000;
    public const int CompletionDisplayMilliseconds = 300;
    private TimeSpan started, stableSince;
    private bool active, stable;
    private int samples;

    public static bool CompletionReady(TimeSpan paintedAt, TimeSpan now, int paintedProgress)
    {
        // Uses the value actually painted on the screen, so the full bar is on display for 300 ms
        // before the handoff starts.
        return paintedProgress == 100 && (now - paintedAt).TotalMilliseconds >= CompletionDisplayMilliseconds;
    }

    public void Begin(TimeSpan now)
    {
        // The handoff begins only once; the timers it measures depend on the Begin time.
        if (active) throw new InvalidOperationException("Handoff already started");
        active = true;
        started = now;
        samples = 0;
        stable = false;
    }

    public bool Observe(TimeSpan now, bool visible, bool responsive)
    {
        if (!active || Expired(now)) return false;
        if (!visible || !responsive)
        {
            // Any hidden or hung sample restarts both the count and the stable period.
            samples = 0;
            stable = false;
            return false;
        }
        if (!stable)
        {
            stable = true;
            stableSince = now;
        }
        samples++;
        // At the 150 ms tick used by Main, a stable run from 0 ms first passes at 750 ms, on the
        // sixth sample.
        return samples >= 2 && (now - stableSince).TotalMilliseconds >= MinimumMilliseconds;
    }

    public bool Expired(TimeSpan now)
    {
        return active && (now - started).TotalMilliseconds >= TimeoutMilliseconds;
    }

    public long ElapsedMilliseconds(TimeSpan now)
    {
        return (long)(now - started).TotalMilliseconds;
    }
}

/// <summary>
/// Tracks F12 pressed while Ctrl is held. Once Ctrl+F12 goes down, F12 events are swallowed until
/// its key-up, which sets Pending. F12 without Ctrl, when not armed, passes through.
/// </summary>
internal sealed class RecallChord
{
    private bool armed;
    public bool Pending { get; private set; }

    public bool Key(int key, bool down, bool ctrl)
    {
        if (key != 0x7B) return false;
        if (down)
        {
            if (ctrl) armed = true;
            // Repeated key-downs stay consumed while armed, even if Ctrl was released meanwhile.
            return armed;
        }
        if (!armed) return false;
        armed = false;
        Pending = true;
        return true;
    }

    public bool Take(bool f12Down)
    {
        // Pending is handed out only after F12 is physically up, so the recall never acts
        // mid-press.
        if (!Pending || f12Down) return false;
        Pending = false;
        return true;
    }
}

/// <summary>
/// Installs a system-wide low-level keyboard hook (kind 13) that feeds RecallChord. Pump then
/// restores the game window when the chord completes. The hook is served by the installing thread's
/// message loop, which Application.Run provides in Main.
/// </summary>
internal sealed class WindowRecall : IDisposable
{
    private delegate IntPtr Hook(int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int kind, Hook callback, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int show);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

    private readonly IntPtr window;
    private readonly Hook callback;
    private readonly RecallChord chord = new RecallChord();
    private IntPtr hook;

    public WindowRecall(IntPtr target)
    {
        window = target;
        // The delegate is stored in a field so it is not collected while native code holds a
        // pointer to it.
        callback = OnKey;
        hook = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0);
        if (hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    private IntPtr OnKey(int code, IntPtr message, IntPtr data)
    {
        bool consume = false;
        if (code >= 0)
        {
            int value = message.ToInt32();
            // These are key-down, system key-down, key-up and system key-up. The first field of
            // the hook data is the virtual key code.
            if (value == 0x0100 || value == 0x0104 || value == 0x0101 || value == 0x0105)
            {
                int key = Marshal.ReadInt32(data);
                consume = chord.Key(key, value == 0x0100 || value == 0x0104, (GetAsyncKeyState(0x11) & 0x8000) != 0);
            }
        }
        // The next hook is always called. A nonzero return then swallows the key so the chord does
        // not reach other windows.
        IntPtr next = CallNextHookEx(hook, code, message, data);
        return consume ? new IntPtr(1) : next;
    }

    public void Pump()
    {
        if (!chord.Take((GetAsyncKeyState(0x7B) & 0x8000) != 0) || !IsWindow(window)) return;

        bool visible = IsWindowVisible(window);
        bool minimized = IsIconic(window);
        // A window already shown and not minimised is left alone. Otherwise it is restored (9) and
        // brought forward.
        if (visible && !minimized) return;
        ShowWindowAsync(window, 9);
        SetForegroundWindow(window);
    }

    public void Dispose()
    {
        if (hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }
        GC.KeepAlive(callback);
    }
}

internal static class ClientPatchGate
{
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsHungAppWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int show);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);

    /// <summary>
    /// Arguments: the session id and the realm's login port, the same values the launcher hands to
    /// Control/Start-Client.ps1. The install root is the parent of this exe's folder, and the
    /// session folder is the one the launcher made and watches.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The install root is one folder above the exe. The session folder is under .run/launcher,
        // named by the first argument.
        string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ClientPatchGate).Assembly.Location), ".."));
        string run = Path.Combine(root, ".run", "launcher", args[0]);
        Process game = null;
        try
        {
            // The slot is taken and committed on this thread, which also runs the timer below.
            using (ClientSlot slot = ClientSlot.Acquire(int.Parse(args[1])))
            using (GameLoadingScreen screen = new GameLoadingScreen(root))
            {
                Exception failure = null;
                screen.CancelRequested += delegate { failure = new OperationCanceledException("已取消本次游戏启动。"); Application.ExitThread(); };
                screen.Show();
                // The launcher closes its own early loading screen once this file exists.
                File.WriteAllText(Path.Combine(run, "loading-window.ready"), "");
                // Files are checked before the client starts and stay locked for as long as the
                // message loop runs.
                using (new TrustedClientFiles(root))
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 })
                {
                    game = Process.Start(new ProcessStartInfo(Path.Combine(root, "Client", "main.exe")) { WorkingDirectory = Path.Combine(root, "Client"), UseShellExecute = false });
                    // The launcher gets the process id as soon as the client exists.
                    File.WriteAllText(Path.Combine(run, "client.pid"), game.Id.ToString());
                    Stopwatch clock = Stopwatch.StartNew();
                    LoadingDeadline deadline = new LoadingDeadline();
                    StartupHandoff handoff = new StartupHandoff();
                    IntPtr window = IntPtr.Zero;
                    TimeSpan? finishedAt = null;
                    bool begun = false;
                    WindowRecall recall = null;
                    CodeIntegrity integrity = null;
                    timer.Tick += delegate
                    {
                        try
                        {
                            // If the client exits on its own, the loop ends with no failure and
                            // Main returns 0.
                            if (game.HasExited) { Application.ExitThread(); return; }
                            // After the handoff each tick only serves the recall and one integrity
                            // chunk; deadlines are no longer checked.
                            if (recall != null) { recall.Pump(); integrity.CheckNext(); return; }
                            TimeSpan now = clock.Elapsed;
                            int progress; string caption;
                            if (ReadProgress(Path.Combine(run, "patch-progress.txt"), out progress, out caption))
                            {
                                deadline.ObserveProgress(now, progress);
                                screen.SetProgress(progress, caption);
                                if (progress >= 100 && finishedAt == null) { screen.Finish(); finishedAt = now; }
                            }
                            // Refresh is needed before MainWindowHandle can show a window created
                            // since the last read.
                            game.Refresh();
                            if (window == IntPtr.Zero && game.MainWindowHandle != IntPtr.Zero) { window = game.MainWindowHandle; deadline.ObserveResources(now); }
                            string timeout = deadline.GetTimeout(now);
                            if (timeout != null) throw new TimeoutException(timeout);
                            if (!begun && finishedAt != null && StartupHandoff.CompletionReady(finishedAt.Value, now, screen.ProgressValue)) { handoff.Begin(now); begun = true; }
                            if (!begun) return;
                            if (handoff.Observe(now, IsWindowVisible(window), !IsHungAppWindow(window)))
                            {
                                ShowWindow(window, StartupHandoff.ReadyWindowShowCommand);
                                screen.CloseFinished();
                                // Releases start-up serialisation so another client can begin,
                                // while this client keeps its realm slot.
                                slot.Commit();
                                File.WriteAllText(Path.Combine(run, "client-window.ready"), game.Id.ToString());
                                recall = new WindowRecall(window);
                                // The baseline is read right after the handoff. Any failed or
                                // short read throws and ends the session through the catch below.
                                integrity = new CodeIntegrity((address, count) =>
                                {
                                    byte[] buffer = new byte[count];
                                    IntPtr read;
                                    if (!ReadProcessMemory(game.Handle, address, buffer, new IntPtr(count), out read) || read.ToInt64() != count)
                                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                                    return buffer;
                                });
                            }
                            else if (handoff.Expired(now)) throw new TimeoutException("游戏窗口10秒内未能正常显示，请重新启动游戏。");
                        }
                        catch (Exception ex) { failure = ex; Application.ExitThread(); }
                    };
                    timer.Start();
                    Application.Run();
                    // The hook is removed on the thread that installed it, after its message loop
                    // has stopped.
                    if (recall != null) recall.Dispose();
                }
                // Thrown inside the using blocks, so the files, screen and slot are released
                // before the error file is written.
                if (failure != null) throw failure;
            }
            return 0;
        }
        catch (Exception ex)
        {
            // The launcher shows this file's text when the gate exits with a failure.
            File.WriteAllText(Path.Combine(run, "client-window.error"), ex.Message, Encoding.UTF8);
            // Killing the client leaves no game running without a gate; failures of Kill are
            // ignored.
            if (game != null) try { game.Kill(); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// Reads the first two lines of patch-progress.txt, the percentage and its caption, as the
    /// launcher does. A missing, locked or unparsable file gives false.
    /// </summary>
    private static bool ReadProgress(string file, out int progress, out string caption)
    {
        progress = 0; caption = null;
        try
        {
            if (!File.Exists(file)) return false;
            // Sharing with write and delete lets the launcher rewrite or replace the file while it
            // is being read.
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                string[] lines = reader.ReadToEnd().Split('\n');
                // The first line may end in a carriage return; int.TryParse accepts trailing white
                // space, so "42\r\nPatching\r\n" gives 42 and "Patching".
                if (lines.Length < 2 || !int.TryParse(lines[0], out progress)) return false;
                caption = lines[1].Trim();
                return true;
            }
        }
        catch (IOException) { return false; }
    }
}

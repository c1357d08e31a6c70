/*
 * Checks and prepares an optional IPv6 route for a realm. Validate checks the server entry, and
 * Probe tests whether the login port answers over IPv6. Ensure confirms the entry still matches a
 * freshly loaded catalog, then runs a PowerShell script to set up the client side, reporting
 * failure through exceptions that carry the script's result text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SyroVel
{
public static class IPv6Transport
{
    public static bool CatalogMode;
    public static bool Enabled(Server server) { return !string.IsNullOrWhiteSpace(server.IPv6Host); }
    public static void Validate(Server server)
    {
        if (!Enabled(server)) return;
        // An IPv6 realm must keep a fixed compatibility host and a game port in range that differs
        // from the login port.
        if (server.Host != "192.168.42.235" || server.GamePort < 1 || server.GamePort > 65535 || server.GamePort == server.Port)
            throw new InvalidDataException("IPv6 区服必须配置兼容地址及不同的登录、游戏端口。");
        string host = server.IPv6Host;
        IPAddress ip;
        if (IPAddress.TryParse(host, out ip))
        {
            // A literal must be a plain IPv6 address: no scope id, not the unspecified address,
            // not multicast and not an IPv4-mapped form.
            if (ip.AddressFamily != AddressFamily.InterNetworkV6 || ip.ScopeId != 0 || ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6Multicast || ip.IsIPv4MappedToIPv6)
                throw new InvalidDataException("IPv6 地址无效。");
        }
        else if (host.Length > 253 || !Regex.IsMatch(host, "^[a-zA-Z0-9][a-zA-Z0-9.\\-]*$") || Uri.CheckHostName(host) != UriHostNameType.Dns)
            throw new InvalidDataException("IPv6 主机名无效。");
    }
    public static async Task<bool> Probe(Server server)
    {
        using (TcpClient client = new TcpClient(AddressFamily.InterNetworkV6))
        {
            try
            {
                Task connect = client.ConnectAsync(server.IPv6Host, server.Port);
                // After 2.5 s without a connection the probe returns false, and the using block
                // disposes the client.
                if (await Task.WhenAny(connect, Task.Delay(2500)) != connect) return false;
                await connect;
                return client.Connected;
            }
            catch { return false; }
        }
    }
    public static void Ensure(Server server, string root, string session, Action<string> report)
    {
        if (!Enabled(server)) return;
        Validate(server);
        Catalog catalog = Core.LoadCatalog().GetAwaiter().GetResult();
        // Compares against a catalog loaded now, blocking the caller, so a selection whose host,
        // ports or enabled state changed is refused.
        if (!catalog.Servers.Any(s => s.Id == server.Id && s.IPv6Host == server.IPv6Host && s.Port == server.Port && s.GamePort == server.GamePort && s.Enabled))
            throw new InvalidDataException("区服配置已变化，请刷新列表后重新选择。");
        string dir = Path.Combine(root, ".run", "launcher", session);
        string input = Path.Combine(dir, "ipv6-catalog.json");
        string output = Path.Combine(dir, "ipv6-result.txt");
        Core.Atomic(input, Core.Json.Serialize(catalog));
        report("正在准备 IPv6 连接，首次运行可能需要确认管理员权限…");
        string script = Path.Combine(root, "Control", "Start-IPv6Client.ps1");
        // The script reads the catalog from input and writes its outcome to output.
        ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -CatalogPath \"" + input + "\" -ResultPath \"" + output + "\"");
        psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = root;
        using (Process process = Process.Start(psi))
        {
            // Waits up to two minutes, time that includes an elevation prompt; on timeout the
            // process is killed if possible.
            if (!process.WaitForExit(120000)) { try { process.Kill(); } catch { } throw new TimeoutException("IPv6 连接准备超时；请检查管理员授权提示。"); }
            string result = File.Exists(output) ? File.ReadAllText(output, Encoding.UTF8) : "IPv6 组件未返回结果。";
            // Success needs exit code 0 and a result file reading exactly "OK"; otherwise that
            // text, or a default message when the file is absent, becomes the exception message.
            if (process.ExitCode != 0 || result != "OK") throw new InvalidOperationException(result);
        }
    }
}
}

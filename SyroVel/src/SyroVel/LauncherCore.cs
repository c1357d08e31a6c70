/*
 * Plain data types for the launcher: the server catalog and its entries, saved user preferences,
 * bootstrap and signed catalog wrappers, and display-mode choices.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SyroVel
{
public class Server
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Group { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
    public bool Enabled { get; set; }
    public string Badge { get; set; }
    public string Subtitle { get; set; }
    // 可选扩展区：省略这两个字段的旧目录不会改变原有IPv4入口。
    public string IPv6Host { get; set; }
    /// <summary>
    /// Stays 0 when absent; IPv6Transport.Validate requires 1 to 65535 and a value different from
    /// Port whenever IPv6Host is set.
    /// </summary>
    public int GamePort { get; set; }
}
public class Catalog
{
    public int Version { get; set; }
    public string NoticeTitle { get; set; }
    public string NoticeBody { get; set; }
    public List<Server> Servers { get; set; }
}
public class Preferences
{
    public List<string> Accounts { get; set; }
    public string Account { get; set; }
    public string ServerId { get; set; }
    public string ClientDirectory { get; set; }
    public int Mode { get; set; }
    public bool Windowed { get; set; }
    public bool Remember { get; set; }
    /// <summary>
    /// A fresh profile has no saved accounts, mode index 1, windowed play and remembering enabled.
    /// </summary>
    public Preferences() { Accounts = new List<string>(); Account = ""; Mode = 1; Windowed = true; Remember = true; }
}
public class Bootstrap { public string ConfigUrl { get; set; } public string CatalogFormat { get; set; } public string FallbackConfigUrl { get; set; } }
public class SignedCatalog { public int schemaVersion { get; set; } public string payload { get; set; } public string signature { get; set; } }
public class Mode
{
    public int Index; public string Label;
    public Mode(int index, string label) { Index = index; Label = label; }
    /// <summary>
    /// Anything that shows the object through ToString displays its label.
    /// </summary>
    public override string ToString() { return Label; }
}
}

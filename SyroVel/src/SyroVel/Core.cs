/*
 * Finds the launcher and game folders, checks the game install, loads a validated server list and
 * starts the game through a PowerShell script. The server list comes from a local JSON file or
 * from HTTPS, where it must pass an RSA signature check before it is parsed. BaseDir and Root are
 * computed once, when the type is first used, from the assembly's own location. StartGame runs a
 * fixed sequence: take a machine-wide mutex, check and hash-verify the install, rewrite
 * LauncherOption.if, create a per-session run folder, then start the script. It then watches
 * marker files the script writes in that folder until the client reports ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;
namespace SyroVel
{
 public static class Core
 {
  /// <summary>
  /// Accepts two layouts. In the first, the executable sits beside Client and a Launcher folder
  /// holds bootstrap.json, and Launcher is returned. In the second, the executable is already
  /// inside the launcher folder and Client is its sibling.
  /// </summary>
  public static string ResolveLauncherDirectory(string executableDirectory)
  {
   string dir=Path.GetFullPath(executableDirectory);
   if(Directory.Exists(Path.Combine(dir,"Client"))&&File.Exists(Path.Combine(dir,"Launcher","bootstrap.json"))) return Path.Combine(dir,"Launcher");
   if(File.Exists(Path.Combine(dir,"bootstrap.json"))&&Directory.Exists(Path.Combine(dir,"..","Client"))) return dir;
   throw new DirectoryNotFoundException("登录器目录不完整，请保留 Launcher、Client、Control 同级目录。");
  }
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer {MaxJsonLength=1048576};public static readonly Mode[] Modes=new[]{
   new Mode(0,"800 × 600"),new Mode(1,"1024 × 768"),
   new Mode(2,"1152 × 864"),new Mode(3,"1280 × 720"),
   new Mode(4,"1280 × 1024"),new Mode(5,"1440 × 900"),
   new Mode(6,"1600 × 900"),new Mode(7,"1920 × 1080")};
  /// <summary>
  /// This initializer throws if the folder layout is incomplete, so the first use of Core fails
  /// with a type initialization error. Root is the parent of BaseDir.
  /// </summary>
  public static string BaseDir=ResolveLauncherDirectory(Path.GetDirectoryName(typeof(Core).Assembly.Location));public static string Root=Path.GetFullPath(Path.Combine(BaseDir,".."));
  /// <summary>
  /// Cleared at the start of FetchSignedCatalog; nothing in this class sets it to anything else.
  /// </summary>
  public static string CatalogMessage="";
  public static string Client{get{return Path.Combine(Root,"Client");}}
  public static string ResolveClientDirectory(string selected)
  {
   if(string.IsNullOrWhiteSpace(selected))return Client;
   string s=selected.Trim();
   // Rejects relative paths and anything not starting with a drive letter and colon or a
   // backslash. A quote is refused because the folder derived from this path ends up inside the
   // quoted script argument in CreateStartInfo.
   if(!Path.IsPathRooted(s)||s.Length<3||(s[1]!=':'&&!s.StartsWith(@"\",StringComparison.Ordinal))||s.IndexOf('\"')>=0)
    throw new InvalidDataException("请选择完整的游戏文件夹路径。");
   // Trailing separators are trimmed so Path.GetFileName in CheckClientDirectory sees "Client".
   // For "D:\Game\Client\" it would otherwise return an empty name.
   string dir=Path.GetFullPath(s).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
   if(File.Exists(Path.Combine(dir,"main.exe")))return dir;
   // The user may pick either the Client folder itself or the folder that contains it.
   if(File.Exists(Path.Combine(dir,"Client","main.exe")))return Path.Combine(dir,"Client");
   throw new DirectoryNotFoundException("所选文件夹内没有 main.exe 或 Client/main.exe。");
  }
  /// <summary>
  /// The parent of Client is the installation root, where Control and the files listed in
  /// BuildTrust.Hashes are expected.
  /// </summary>
  public static string InstallationRoot(string client){return Directory.GetParent(client).FullName;}
  public static string CheckClientDirectory(string selected)
  {
   string dir=ResolveClientDirectory(selected);
   if(!string.Equals(Path.GetFileName(dir),"Client",StringComparison.OrdinalIgnoreCase))
    throw new InvalidDataException("请保留完整游戏目录结构：游戏文件位于 Client 文件夹，Control 与 Client 同级。");
   foreach(string file in new[]{"main.exe","Main.dll","version.dll","main.devs","LauncherOption.if"})
    if(!File.Exists(Path.Combine(dir,file))) throw new FileNotFoundException("游戏文件夹缺少 "+file+"。");
   if(!Directory.Exists(Path.Combine(dir,"Data"))) throw new DirectoryNotFoundException("游戏文件夹缺少 Data 资源目录。");
   // Only existence is checked here; VerifyFiles compares the hashes later.
   foreach(KeyValuePair<string,string> expected in BuildTrust.Hashes)
    if(!File.Exists(Path.Combine(InstallationRoot(dir),expected.Key)))
     throw new FileNotFoundException("所选游戏目录缺少配套文件："+expected.Key+"。请选择完整安装目录。");
   return dir;
  }
  public static ProcessStartInfo CreateStartInfo(Server s,string client,string session)
  {
   string root=InstallationRoot(client);
   string startScript=Path.Combine(root,"Control","Start-Client.ps1");
   // Session, host, port and id are appended without quotes. For catalog servers, Validate limits
   // Host and Id to characters without spaces or quotes, and the session is a hex GUID.
   string args="-NoProfile -ExecutionPolicy Bypass -File \""+startScript+"\" -SessionId "+session+" -ServerHost "+s.Host+" -ServerPort "+s.Port+" -ServerRealmId "+s.Id;
   // UseShellExecute must be false for output redirection; StartGame drains both streams.
   return new ProcessStartInfo("powershell.exe",args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root,RedirectStandardOutput=true,RedirectStandardError=true};
  }
  public static string UserFile{get{return Path.Combine(BaseDir,"user-settings.json");}}
  public static void Atomic(string path,string data)
  {
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   // The temp file sits in the same folder under a unique name, so Replace or Move stays on one
   // volume.
   string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
   // After a successful Replace or Move the temp file no longer exists, so the finally block only
   // removes leftovers from a failed step.
   try{File.WriteAllText(temp,data,new UTF8Encoding(false));if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
   finally{if(File.Exists(temp))File.Delete(temp);}
  }
  public static T Read<T>(string p){return Json.Deserialize<T>(File.ReadAllText(p,Encoding.UTF8));}
  public static void Log(string text)
  {
   // One file per day, named yyyyMMdd, with each line prefixed by a sortable timestamp. All errors
   // are swallowed, so logging never interrupts a caller.
   try{string d=Path.Combine(BaseDir,"logs");Directory.CreateDirectory(d);File.AppendAllText(Path.Combine(d,DateTime.Today.ToString("yyyyMMdd")+".log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine);}catch{}
  }
  public static void Validate(Catalog c)
  {
   // Only format version 1 is accepted, with between 1 and 1000 servers.
   if(c==null||c.Version!=1||c.Servers==null||c.Servers.Count==0||c.Servers.Count>1000)throw new InvalidDataException("区服列表格式无效（支持 1–1000 个区服）。");
   HashSet<string> ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // Ids are unique without regard to case, because HashSet.Add returns false on a repeat: "s1"
   // and "S1" count as duplicates. Hosts must start with a letter or digit, contain only letters,
   // digits, dots and hyphens, and be a recognisable host name. Each server then also goes through
   // IPv6Transport.Validate.
   foreach(Server s in c.Servers){if(s==null||string.IsNullOrWhiteSpace(s.Id)||!Regex.IsMatch(s.Id,"^[a-zA-Z0-9_-]{1,64}$")||!ids.Add(s.Id)||string.IsNullOrWhiteSpace(s.Name)||s.Name.Length>80||string.IsNullOrWhiteSpace(s.Group)||s.Group.Length>80||s.Port<1||s.Port>65535||string.IsNullOrWhiteSpace(s.Host)||s.Host.Length>253||!Regex.IsMatch(s.Host,@"^[a-zA-Z0-9][a-zA-Z0-9.\-]*$")||Uri.CheckHostName(s.Host)==UriHostNameType.Unknown)throw new InvalidDataException("区服字段不合法或区服 ID 重复。");IPv6Transport.Validate(s);}
  }
  public static void CheckAccount(string id)
  {if(!Regex.IsMatch(id??"","^[a-zA-Z0-9_]{0,10}$"))throw new InvalidDataException("账号最多 10 位，只能包含英文字母、数字或下划线。");}
  /// <summary>
  /// Rewrites the three launcher-owned keys in place and keeps every other non-blank line. Keys are
  /// matched case-sensitively on the text before the first colon. Example: old
  /// "ID:abc\r\nFoo:1\r\nID:x\r\n" with id "" gives "ID:", then "Foo:1"; the second ID line and the
  /// blank line are dropped. The missing DevModeIndex and WindowMode lines are appended after that.
  /// The result always uses CRLF and ends with one.
  /// </summary>
  public static string OptionText(string old,int mode,bool window,string id)
  {
   CheckAccount(id);
   if(!Modes.Any(m=>m.Index==mode))throw new InvalidDataException("不支持的分辨率。");
   List<string> output=new List<string>();
   HashSet<string> written=new HashSet<string>();
   Dictionary<string,string> fields=new Dictionary<string,string>{{"DevModeIndex",mode.ToString()},{"WindowMode",window?"1":"0"},{"ID",id}};
   foreach(string line in old.Replace("\r","").Split('\n'))
   {
    int i=line.IndexOf(':');
    // A line without a colon gets the key "", which matches no field, so it is kept if it is not
    // blank.
    string key=i<0?"":line.Substring(0,i);
    if(fields.ContainsKey(key))
    {
     if(written.Add(key))
      output.Add(key+":"+fields[key]);
    }
    else if(!string.IsNullOrWhiteSpace(line))
     output.Add(line);
   }
   foreach(KeyValuePair<string,string> kv in fields)
    if(written.Add(kv.Key))
     output.Add(kv.Key+":"+kv.Value);
   return string.Join("\r\n",output)+"\r\n";
  }
  public static void WriteOptions(Preferences p)
  {
   string file=Path.Combine(CheckClientDirectory(p.ClientDirectory),"LauncherOption.if");
   if(!File.Exists(file))throw new FileNotFoundException("找不到游戏显示配置",file);
   // The backup is made only when none exists, so it keeps the file as it was before the launcher
   // first changed it.
   string old=File.ReadAllText(file,Encoding.UTF8);string backup=file+".before-syrovel-launcher.bak";
   if(!File.Exists(backup))File.Copy(file,backup);
   // The account is written only when Remember is set; otherwise ID is saved empty.
   Atomic(file,OptionText(old,p.Mode,p.Windowed,p.Remember?p.Account:""));
  }
  /// <summary>
  /// Checks the launcher's own Root; StartGame checks the selected install root instead.
  /// </summary>
  public static void VerifyFiles() { VerifyFiles(Root); }
  public static void VerifyFiles(string root)
  {
   foreach(KeyValuePair<string,string> item in BuildTrust.Hashes)
   {
    string path=Path.GetFullPath(Path.Combine(root,item.Key));
    if(!File.Exists(path))throw new FileNotFoundException("缺少受校验的游戏文件："+item.Key);
    using(FileStream stream=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read))
     using(SHA256 sha=SHA256.Create())
     {
      // The hash becomes uppercase hex without dashes and is compared ignoring case.
      string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
      if(!string.Equals(actual,item.Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("文件校验失败："+item.Key+"。请恢复对应版本文件；更新游戏后需重新构建登录器校验基线。");
     }
   }
  }
  public static async Task<bool> Probe(Server s)
  {
   if(IPv6Transport.Enabled(s))return await IPv6Transport.Probe(s);
   // Waits at most 2500 ms for the connect task; a timeout or any error reports the server as
   // down.
   using(TcpClient c=new TcpClient()){try{Task ct=c.ConnectAsync(s.Host,s.Port);var done=await Task.WhenAny(ct,Task.Delay(2500));if(done!=ct)return false;await ct;return c.Connected;}catch{return false;}}
  }
  public static void VerifySignature(byte[] bytes,byte[] sig)
  {
   // Public key in .NET XML form, used for both the plain and the envelope catalog formats.
   const string key="<RSAKeyValue><Modulus>"+
    "4t38O6ay1LgZvBZO+5Q9Nmxp+OAsvrKy9cDWdN+Y58dhgMKkctkuqfCwjNQfC86usEoS/h+Tmyw/THSHW"+
    "Eehetl"+"KsPjuap7674vR63MFjg3Ny/udh4ttMCHb8xudEDsPDeMZc4LaO9Dh+auY7XOBOBRCM6G9JN8owLB9D"+
    "9xA2Zm0UxaI1Aj3w56FncmFOfZhFiMsxvh1aQku"+
    "KF8D7Ye7UOlOT4dGCQ4ruhXyAfsF7ERzQGdlLUCX78J7RVu5vQMj8DGyCecRPBT8M2O64BvOaGKHbUPzK7pTUMGC9w+288i3d/1Jo8M90dJVnhBAFhtcC340V6DkxsA"+
    "3GASEEI85XzRBqSNAbB"+
    "aSFKO6ORmFGg6SpWMKUobn3qPgOmuWex09CTwTtsWbyBHZHHjMhpn51vmv4r7j32uBJwyQRK+auwRzuOK1dvfVR3LyavYkZb49YWvr65AUaDKMlX+"+
    "BuVr4wq+yWKd"+"FFVqj6HRu2/igTj8VntprcZ2S7L7S7nMn/90F"+"</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
   VerifySignatureWithKey(bytes,sig,key);
  }
  public static void VerifySignatureWithKey(byte[] bytes,byte[] sig,string key)
  {
   if(string.IsNullOrWhiteSpace(key))throw new InvalidDataException("尚未配置公告签名公钥，不能加载外网配置。");
   // Keys shorter than 2048 bits are rejected before the SHA-256 signature over the raw bytes is
   // checked.
   using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider())
   {rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);if(rsa.KeySize<2048||!rsa.VerifyData(bytes,CryptoConfig.MapNameToOID("SHA256"),sig))throw new InvalidDataException("区服配置签名无效，已拒绝加载。");}
  }
  static async Task<byte[]> Download(string address,int limit,int timeoutMs=6000)
  {
   // Only HTTPS without user info or a fragment is allowed, and redirects and caching are off. The
   // timeout applies to the request, to reads and writes, and to a token that aborts the request.
   // For one fixed host on port 443, ValidCert replaces the normal certificate check.
   Uri u=new Uri(address);if(u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment))throw new InvalidDataException("外网配置必须使用 HTTPS 地址。");HttpWebRequest req=(HttpWebRequest)WebRequest.Create(u);req.AllowAutoRedirect=false;if(u.Host=="203.0.113.10"&&u.Port==443)req.ServerCertificateValidationCallback=ValidCert;req.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);req.Timeout=timeoutMs;req.ReadWriteTimeout=timeoutMs;using(CancellationTokenSource cancel=new CancellationTokenSource(timeoutMs))using(cancel.Token.Register((Action)req.Abort))
   using(HttpWebResponse r=(HttpWebResponse)await req.GetResponseAsync())
   {
    // A response without a known length reports ContentLength as -1 and passes here, so the read
    // loop below enforces the size limit as it goes.
    if(r.StatusCode!=HttpStatusCode.OK || r.ContentLength>limit)throw new InvalidDataException("配置下载失败或文件过大。");
    using(Stream input=r.GetResponseStream()) using(MemoryStream output=new MemoryStream())
    {
     byte[] buffer=new byte[8192];int n;while((n=await input.ReadAsync(buffer,0,buffer.Length,cancel.Token))>0)
     { if(output.Length+n>limit)throw new InvalidDataException("配置文件过大。");output.Write(buffer,0,n);}return output.ToArray();
    }
   }
  }
  /// <summary>
  /// Uses servers-ipv6.json in IPv6 catalog mode. With no ConfigUrl in bootstrap it uses
  /// servers.json. Otherwise it loads either the signed envelope format or a payload with a
  /// detached ".sig" file.
  /// </summary>
  public static async Task<Catalog> LoadCatalog()
  {
   string path=Path.Combine(BaseDir,"servers.json");
   if(IPv6Transport.CatalogMode)
   {
    Catalog fixedCatalog=Read<Catalog>(Path.Combine(BaseDir,"servers-ipv6.json"));Validate(fixedCatalog);return fixedCatalog;
   }
   Bootstrap bootstrap=Read<Bootstrap>(Path.Combine(BaseDir,"bootstrap.json"));
   if(bootstrap==null||string.IsNullOrWhiteSpace(bootstrap.ConfigUrl)){Catalog fileCatalog=Read<Catalog>(path);Validate(fileCatalog);return fileCatalog;}
   if(bootstrap.CatalogFormat=="signed-envelope-v1")return await LoadSignedCatalog(bootstrap.ConfigUrl,bootstrap.FallbackConfigUrl);
   byte[] bytes=await Download(bootstrap.ConfigUrl,1048576);
   // The signature's address is the same URL with ".sig" added to the path and the query kept, so
   // /cfg/servers.json becomes /cfg/servers.json.sig.
   byte[] sig=await Download(new UriBuilder(bootstrap.ConfigUrl){Path=new UriBuilder(bootstrap.ConfigUrl).Path+".sig"}.Uri.AbsoluteUri,8192);
   VerifySignature(bytes,Convert.FromBase64String(Encoding.UTF8.GetString(sig).Trim()));
   // The BOM is stripped only after verification, because the signature covers the bytes exactly
   // as downloaded.
   Catalog remote=Json.Deserialize<Catalog>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
   Validate(remote);return remote;
  }
  /// <summary>
  /// The envelope holds a base64 payload and a base64 signature. The signature is checked against
  /// the decoded payload bytes before any JSON in it is parsed.
  /// </summary>
  public static Catalog DecodeSignedCatalog(string text)
  {
   if(text.Length>1048576)throw new InvalidDataException("区服配置过大。");
   SignedCatalog envelope=Json.Deserialize<SignedCatalog>(text);
   if(envelope==null||envelope.schemaVersion!=1||string.IsNullOrWhiteSpace(envelope.payload)||string.IsNullOrWhiteSpace(envelope.signature))throw new InvalidDataException("区服配置格式无效。");
   byte[] payload=Convert.FromBase64String(envelope.payload);
   VerifySignature(payload,Convert.FromBase64String(envelope.signature));
   Catalog remote=Json.Deserialize<Catalog>(Encoding.UTF8.GetString(payload));
   Validate(remote);
   return remote;
  }
  public static Task<Catalog> LoadSignedCatalog(string address,string fallback=null)
  {
   return FetchSignedCatalog(address,fallback,(url,timeout)=>Download(url,1048576,timeout));
  }
  /// <summary>
  /// Tries the primary address and then the fallback, skipping blanks and duplicates; fetch can be
  /// replaced for testing. The primary gets 2000 ms only when a distinct fallback exists, otherwise
  /// 6000 ms. With A and B, A gets 2000 and B gets 6000; if the fallback equals A, A alone gets
  /// 6000.
  /// </summary>
  public static async Task<Catalog> FetchSignedCatalog(string address,string fallback,Func<string,int,Task<byte[]>> fetch)
  {
   CatalogMessage="";
   Exception last=null;
   foreach(string endpoint in (new[]{address,fallback}).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct())
   {
    try
    {
     Uri u=new Uri(endpoint);
     if(u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment))throw new InvalidDataException("区服同步地址必须使用 HTTPS。");
     string text=Encoding.UTF8.GetString(await fetch(endpoint,endpoint==address && (new[]{address,fallback}).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().Count()>1?2000:6000));
     return DecodeSignedCatalog(text);
    }
    catch(Exception ex)
    {
     // The listed failure types are logged and the next endpoint is tried; any other exception
     // propagates at once.
     if(!(ex is WebException||ex is OperationCanceledException||ex is IOException||ex is InvalidDataException||ex is CryptographicException||ex is ArgumentException||ex is InvalidOperationException||ex is FormatException))throw;
     last=ex;Log("catalog endpoint failed: "+endpoint+" "+ex.ToString());
    }
   }
   // The last failure becomes the inner exception; it is null when no endpoint was given.
   throw new InvalidOperationException("无法同步最新区服列表，请检查网络后重试。",last);
  }
  /// <summary>
  /// The result rests only on the leaf certificate being inside its validity period and its SHA-256
  /// fingerprint matching the fixed value; chain and policy errors are not consulted.
  /// </summary>
  static bool ValidCert(object sender,System.Security.Cryptography.X509Certificates.X509Certificate certificate,System.Security.Cryptography.X509Certificates.X509Chain chain,System.Net.Security.SslPolicyErrors errors)
  {
   if (certificate == null) return false;
   using (var leaf = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate))
   using (var sha = SHA256.Create())
    return DateTime.Now >= leaf.NotBefore && DateTime.Now <= leaf.NotAfter && string.Equals(BitConverter.ToString(sha.ComputeHash(leaf.RawData)).Replace("-", ""), "5595F52F6A5A553BC63A4726DD89EC47AB9E3ABC0FDDF4F97EBAA0767914FEBE", StringComparison.OrdinalIgnoreCase);
  }
  static void RequireAssistantReceipt(string run,int pid)
  {
   string receipt=Path.Combine(run,"assistant-complete.ready");int receivedPid;
   // The receipt must contain exactly the client's PID; a missing file or an older receipt both
   // fail.
   if(!File.Exists(receipt)||!int.TryParse(File.ReadAllText(receipt).Trim(),out receivedPid)||receivedPid!=pid)
    throw new IOException("游戏助手未完成选角前加载，请重新启动游戏。");
  }
  /// <summary>
  /// Kills the script host and the client only when the process name matches and the process
  /// started no earlier than 2 s before the run folder was created. This keeps a reused PID from
  /// killing an unrelated process. Each failure is logged and the other file is still tried.
  /// </summary>
  static void CleanupSession(string run)
  {
   foreach(string file in new[]{"client.pid","host.pid"})
   {
    try
    {
     string marker=Path.Combine(run,file);if(!File.Exists(marker))continue;
     int pid=int.Parse(File.ReadAllText(marker).Trim());
     using(Process process=Process.GetProcessById(pid))
     {string expectedName=file=="client.pid"?"main":"powershell";if(process.ProcessName.Equals(expectedName,StringComparison.OrdinalIgnoreCase)&&process.StartTime>=Directory.GetCreationTime(run).AddSeconds(-2))process.Kill();}
    }catch(Exception ex){Log("cleanup: "+ex.Message);}
   }
  }
  /// <summary>
  /// Blocks until the script exits and the client is confirmed ready, then returns a status text.
  /// Cancellation, timeout and every failure after the run folder exists go through CleanupSession.
  /// </summary>
  public static string StartGame(Server s,Preferences prefs,Action<string> report,Action<int,string> progress=null,Action loadingShown=null,CancellationToken cancellation=default(CancellationToken))
  {
   using(var singleLaunch=new Mutex(false,"Global\\SyroVel.ClientLaunch.v1"))
   {bool acquired=false;try{try{acquired=singleLaunch.WaitOne(0);}catch(AbandonedMutexException){acquired=true;}
    if(!acquired)throw new InvalidOperationException("另一个登录器正在启动游戏，请稍后再试。");cancellation.ThrowIfCancellationRequested();
   string dir=CheckClientDirectory(prefs.ClientDirectory);
   // Hashes are checked under the selected install root, not the launcher's Root.
   string installationRoot=InstallationRoot(dir);report("正在校验客户端文件…");VerifyFiles(installationRoot);
   cancellation.ThrowIfCancellationRequested();
   WriteOptions(prefs);
   // The session GUID names a fresh run folder that the script and this loop use to exchange
   // marker files.
   string session=Guid.NewGuid().ToString("N");string run=Path.Combine(installationRoot,".run","launcher",session);Directory.CreateDirectory(run);File.WriteAllText(Path.Combine(run,"realm-display-name.txt"),GameRealmNames.DisplayName(s.Name),new UTF8Encoding(false));
   IPv6Transport.Ensure(s,installationRoot,session,report);
   report("正在同步游戏选区名称…");GameRealmNames.SyncSelected(dir,s.Id,s.Name);ProcessStartInfo psi=CreateStartInfo(s,dir,session);
   cancellation.ThrowIfCancellationRequested();
   using(Process p=Process.Start(psi)){
    // Both pipes are read asynchronously before waiting, so the child does not stall on a full
    // output buffer.
    var stdoutTask=p.StandardOutput.ReadToEndAsync();
    var stderrTask=p.StandardError.ReadToEndAsync();
    report("正在加载游戏和兼容组件，请稍候…");
    Stopwatch launchTimer=Stopwatch.StartNew();string lastProgress=null;bool loadingWindowReported=false;
    // Polls every 150 ms.
    while(!p.WaitForExit(150))
    {
     if(cancellation.IsCancellationRequested){CleanupSession(run);throw new OperationCanceledException(cancellation);}
     // 720 s is the 12-minute cap named in the message; the script host is killed first, then the
     // session.
     if(launchTimer.Elapsed>=TimeSpan.FromSeconds(720)){try{p.Kill();}catch{}CleanupSession(run);throw new TimeoutException("启动超过 12 分钟，本次启动已取消，请查看启动日志后重试。");}
     string loadingReady=Path.Combine(run,"loading-window.ready");
     // loadingShown fires at most once per launch.
     if(!loadingWindowReported&&File.Exists(loadingReady)){loadingWindowReported=true;if(loadingShown!=null)loadingShown();}
     string progressFile=Path.Combine(run,"patch-progress.txt");
     // The first line is a percentage and the second a caption; "45\nPatching" reports 45, and 130
     // is clamped to 100. The file is reparsed only when its text changes. Sharing flags let the
     // writer keep it open, and an IOException is simply retried on the next poll.
     try{if(File.Exists(progressFile)){using(FileStream stream=new FileStream(progressFile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(StreamReader reader=new StreamReader(stream)) { string text=reader.ReadToEnd(); if(text!=lastProgress){lastProgress=text;string[] lines=text.Split('\n');int pct;if(lines.Length>=2 && int.TryParse(lines[0],out pct) && progress!=null)progress(Math.Max(0,Math.Min(100,pct)),lines[1].Trim());}}}}catch(IOException){}
    }
    // Background processes started by the script can hold the pipes open, so this waits only 2 s
    // and logs placeholder text for any stream still open.
    Task.WaitAll(new[]{stdoutTask,stderrTask},2000);
    string output=stdoutTask.Status==TaskStatus.RanToCompletion?stdoutTask.Result:"Startup output pipe remains open in a background process; see host.out.log.";
    string errors=stderrTask.Status==TaskStatus.RanToCompletion?stderrTask.Result:"See host.error.log for background host errors.";
    File.WriteAllText(Path.Combine(run,"launcher-start.log"),output+Environment.NewLine+errors,Encoding.UTF8);
    // A nonzero exit uses the script's client-window.error text when that file exists.
    if(p.ExitCode!=0){CleanupSession(run);string error=Path.Combine(run,"client-window.error");throw new InvalidOperationException(File.Exists(error)?File.ReadAllText(error,Encoding.UTF8):"游戏启动失败，详情见 "+Path.Combine(run,"launcher-start.log"));}
   }
   if(cancellation.IsCancellationRequested){CleanupSession(run);throw new OperationCanceledException(cancellation);}
   string ready=Path.Combine(run,"client-window.ready");int clientPid;
   // Success needs client-window.ready holding the PID of a live client and a matching assistant
   // receipt; any failure here cleans up and rethrows.
   try{
   if(!File.Exists(ready))throw new InvalidOperationException("客户端未确认就绪，请查看启动日志。");
   clientPid=int.Parse(File.ReadAllText(ready).Trim());
   using(Process clientProcess=Process.GetProcessById(clientPid))
   {if(clientProcess.HasExited)throw new InvalidOperationException("客户端在初始化后退出。");}
   RequireAssistantReceipt(run,clientPid);
   }catch{CleanupSession(run);throw;}
   Log("started server="+s.Id+" pid="+clientPid);return "游戏已启动 · PID "+clientPid;
   }finally{if(acquired)singleLaunch.ReleaseMutex();}
   }
  }
 }
}

/*
 * Fetches the public server status and the first news item over HTTPS, and writes rotating
 * launcher logs. Read is the shared download step: it returns null for a rejected address and
 * throws on network, HTTP or size failure. Both fetch methods catch those failures, log them, and
 * return a fallback (UNKNOWN status, or null news). Plain cleans every remote string before it
 * leaves this class.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using FensaVio.Patcher.Core;

namespace FensaVio.Launcher
{
    [DataContract] public sealed class PublicStatus { [DataMember(Name="state")] public string State { get; set; } [DataMember(Name="message")] public string Message { get; set; } }
    public sealed class NewsItem { public string Title; public string Date; public string Summary; }
    public static class PublicInfo
    {
        static async Task<string> Read(string location)
        {
            // Only absolute https addresses without user info or a fragment are fetched; anything
            // else gives null, which callers treat as unavailable.
            if (!Uri.TryCreate(location, UriKind.Absolute, out Uri uri) || uri.Scheme != "https" || uri.UserInfo != "" || uri.Fragment != "") return null;
            // The HttpClient timeout covers the request up to the headers; the token also bounds
            // the body reads below, so the whole fetch is held to about five seconds.
            using (var cancellation=new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
            using (var client=new HttpClient(new HttpClientHandler { AllowAutoRedirect=false, UseCookies=false }) { Timeout=TimeSpan.FromSeconds(5) })
            using (var response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,cancellation.Token)) {
                response.EnsureSuccessStatusCode(); using (var stream=await response.Content.ReadAsStreamAsync()) using (var output=new System.IO.MemoryStream()) {
                    // The size is checked before each write, so a body over 262144 bytes throws
                    // instead of being kept.
                    var buffer=new byte[8192]; int n; while((n=await stream.ReadAsync(buffer,0,buffer.Length,cancellation.Token))>0){ if(output.Length+n>262144) throw new System.IO.InvalidDataException("Feed limit"); output.Write(buffer,0,n);}
                    return System.Text.Encoding.UTF8.GetString(output.ToArray());
                }
            }
        }
        /// <summary>
        /// Removes tags, decodes HTML entities, drops control characters except newline and tab,
        /// then truncates; "&lt;b&gt;A&amp;amp;B&lt;/b&gt;\r\n" becomes "A&amp;B\n", and null
        /// becomes "".
        /// </summary>
        static string Plain(string text,int limit) => new string((WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(text??"","<[^>]*>","")) ?? "").Where(c=>!char.IsControl(c)||c=='\n'||c=='\t').Take(limit).ToArray());
        /// <summary>
        /// The state is upper-cased and checked against the four known values, so "online" becomes
        /// ONLINE and "degraded" becomes UNKNOWN.
        /// </summary>
        public static async Task<PublicStatus> FetchStatusAsync(string url) { try { string text=await Read(url); if(text==null) return new PublicStatus{State="UNKNOWN"}; var status=ManifestSerializer.Read<PublicStatus>(text); status.State=(status.State ?? "UNKNOWN").ToUpperInvariant(); if(Array.IndexOf(new[]{"ONLINE","MAINTENANCE","OFFLINE","UNKNOWN"}, status.State)<0) status.State="UNKNOWN"; status.Message=Plain(status.Message,500); return status;} catch { LauncherLog.Write("Status unavailable"); return new PublicStatus{State="UNKNOWN"};} }
        /// <summary>
        /// Prohibiting DTDs, clearing the resolver and capping characters stop the feed from
        /// pulling in external content or expanding beyond the download cap.
        /// </summary>
        public static async Task<NewsItem> FetchNewsAsync(string url) { try { string text=await Read(url); if(text==null) return null; var settings=new XmlReaderSettings {DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=262144}; using (var reader=XmlReader.Create(new System.IO.StringReader(text),settings)) {
                // Matching on local names takes the first RSS item or Atom entry whatever its
                // namespace; get reads only direct children and returns null when the child is
                // absent.
                var doc=XDocument.Load(reader); var item=doc.Descendants().FirstOrDefault(e=>e.Name.LocalName=="item" || e.Name.LocalName=="entry"); if(item==null) return null; Func<string,string> get=n=>item.Elements().FirstOrDefault(e=>e.Name.LocalName==n)?.Value;
                // Each field falls back in order, pubDate then updated, and description, summary,
                // then content.
                return new NewsItem{Title=Plain(get("title"),160),Date=Plain(get("pubDate")??get("updated"),80),Summary=Plain(get("description")??get("summary")??get("content"),3000)};}} catch { LauncherLog.Write("News unavailable"); return null; } }
    }
    internal static class LauncherLog {
        /// <summary>
        /// Serializes writers within this process so pruning, rotation and appending do not
        /// interleave.
        /// </summary>
        static readonly object Sync=new object();
        public static readonly string DirectoryPath=System.IO.Path.Combine(FensaVio.Patcher.Core.UserDataPaths.JalnoMex,"Launcher","logs");
        /// <summary>
        /// Each UTC day gets its own file, and day files not written for seven days are deleted. A
        /// file over 2 MiB is renamed to ".1", replacing any earlier archive, so the next line
        /// starts a fresh file. Every error is swallowed, so logging never throws to callers.
        /// </summary>
        public static void Write(string message){ try { lock(Sync){ System.IO.Directory.CreateDirectory(DirectoryPath); string path=System.IO.Path.Combine(DirectoryPath,"launcher-"+DateTime.UtcNow.ToString("yyyyMMdd")+".log"); foreach(string old in System.IO.Directory.GetFiles(DirectoryPath,"launcher-*.log")) if(System.IO.File.GetLastWriteTimeUtc(old)<DateTime.UtcNow.AddDays(-7)) System.IO.File.Delete(old); if(System.IO.File.Exists(path)&&new System.IO.FileInfo(path).Length>2097152){ string archive=path+".1"; if(System.IO.File.Exists(archive)) System.IO.File.Delete(archive); System.IO.File.Move(path,archive);} System.IO.File.AppendAllText(path, DateTime.UtcNow.ToString("o")+" "+message+Environment.NewLine, new System.Text.UTF8Encoding(false)); } } catch { }
        }
    }
}

/*
 * Reads and rewrites the game client's neuz.ini. Reads prefer the per-user copy under the JalnoMex
 * folder over the one in the install root. Save always writes the per-user copy, refuses while a
 * Neuz process runs, and swaps the edited text in through a temporary file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FensaVio.Patcher.Core
{
    public static class ClientOptions
    {
        public static readonly string[] Resolutions = { "800 600","1024 768","1280 720","1280 768","1280 800","1280 1024","1360 768","1366 768","1400 1050","1440 900","1600 900","1600 1200","1680 1050","1920 1080","1920 1200","2560 1440" };

        private static string UserOptionsPath()
        {
            return Path.Combine(UserDataPaths.JalnoMex, "neuz.ini");
        }

        private static string ReadPath(string root)
        {
            string userOptions = UserOptionsPath();
            if (File.Exists(userOptions))
                return userOptions;
            return PathSecurity.ResolveInsideRoot(root,"neuz.ini");
        }

        public static string Read(string root,string key,string fallback)
        {
            string path=ReadPath(root);
            if(!File.Exists(path))return fallback;
            // Keys match case-insensitively at the start of any line and must be followed by
            // whitespace. For the line "Sound 1 0.50 0.80", the key Sound yields "1 0.50 0.80".
            Match match=Regex.Match(File.ReadAllText(path),"(?im)^"+Regex.Escape(key)+"\\s+([^\\r\\n]*)");
            if(!match.Success)return fallback;
            return match.Groups[1].Value.Trim();
        }

        public static void Save(string root,string resolution,bool fullscreen,double effects,double music)
        {
            // NaN is tested separately because it fails every comparison and would otherwise slip
            // past the range checks.
            if(Resolutions.Contains(resolution)==false||double.IsNaN(effects)||double.IsNaN(music)||effects<0||effects>1||music<0||music>1)
                throw new InvalidDataException("Invalid client option.");
            if(Process.GetProcessesByName("Neuz").Length!=0)throw new IOException("Close the game before changing options.");
            string path=UserOptionsPath();
            string readPath=ReadPath(root);
            byte[] beforeBytes=File.Exists(readPath)?File.ReadAllBytes(readPath):new byte[0];
            Encoding encoding=Encoding.Default;
            bool hadUtf8Bom=beforeBytes.Length>=3&&beforeBytes[0]==0xEF&&beforeBytes[1]==0xBB&&beforeBytes[2]==0xBF;
            if(hadUtf8Bom)encoding=new UTF8Encoding(true);
            string text=encoding.GetString(beforeBytes);
            // The UTF-8 mark is removed here because the preamble is written separately below;
            // keeping it would write the mark twice.
            if(text.Length>0&&text[0]=='\uFEFF')text=text.Substring(1);
            Func<string,string,string> set=(key,value)=>{
                string pattern="(?im)^"+Regex.Escape(key)+"\\s+[^\\r\\n]*";
                if(Regex.IsMatch(text,pattern))return Regex.Replace(text,pattern,key+" "+value);
                // When no line matches, the pair is appended, with a CRLF added first if the text
                // doesn't already end in a newline.
                return text+(text.EndsWith("\n")||text.Length==0?"":"\r\n")+key+" "+value+"\r\n";
            };
            text=set("resolution",resolution);
            text=set("fullscreen",fullscreen?"1":"0");
            // Only the two volumes change. The first Sound field is kept, or reset to 1 if it
            // isn't 0 or 1. Volumes 0.5 and 0.8 give "Sound 1 0.50 0.80".
            string enabled=Read(root,"Sound","1 1.0 1.0").Split(' ')[0];
            if(enabled!="0"&&enabled!="1")enabled="1";
            text=set("Sound",enabled+" "+effects.ToString("0.00",CultureInfo.InvariantCulture)+" "+music.ToString("0.00",CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp=path+".launcher-tmp";
            using(FileStream output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))
            {
                byte[] preamble=encoding.GetPreamble();
                if(hadUtf8Bom)output.Write(preamble,0,preamble.Length);
                byte[] payload=encoding.GetBytes(text);
                output.Write(payload,0,payload.Length);
                output.Flush(true);
            }
            // Replace needs an existing destination, so a first save moves the temporary file
            // instead.
            if(File.Exists(path))File.Replace(temp,path,null);
            else File.Move(temp,path);
        }
    }
}

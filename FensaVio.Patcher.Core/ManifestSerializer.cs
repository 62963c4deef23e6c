/*
 * Converts between JSON text and the launcher's data contracts with DataContractJsonSerializer,
 * and defines those contracts. Reads reject empty input and anything over 64 MiB before
 * deserializing. File writes go to a uniquely named temporary file in the same directory, are
 * flushed to disk, and then replace or take the place of the target, so readers never see a
 * half-written file. PatchManifest and its nested types are the signed update description; the
 * plan and progress types carry work and status between patching, self-update and play gating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace FensaVio.Patcher.Core
{
    public static class ManifestSerializer
    {
        public static T Read<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("JSON document is empty.");
            // The limit counts UTF-8 bytes, not characters, matching what gets deserialized.
            if (Encoding.UTF8.GetByteCount(json) > 64 * 1024 * 1024) throw new InvalidDataException("JSON document exceeds 64 MiB.");
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            // The cast is unchecked beyond the serializer, so a JSON null yields a null result,
            // which Validate then reports as unparseable.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) return (T)serializer.ReadObject(stream);
        }
        /// <summary>
        /// ResolveInsideRoot takes the file's own directory as root, and its result is unused. The
        /// on-disk length is checked before the text is loaded.
        /// </summary>
        public static T ReadFile<T>(string path) { PathSecurity.ResolveInsideRoot(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileName(path)); if (new FileInfo(path).Length > 64L * 1024 * 1024) throw new InvalidDataException("JSON document exceeds 64 MiB."); return Read<T>(File.ReadAllText(path, Encoding.UTF8)); }
        public static PatchManifest ReadPatchManifestFile(string path) { return ReadFile<PatchManifest>(path); }
        public static string Write<T>(T value) { DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T)); using (MemoryStream stream = new MemoryStream()) { serializer.WriteObject(stream, value); return Encoding.UTF8.GetString(stream.ToArray()); } }
        /// <summary>
        /// CreateNew fails rather than overwrite an existing file, and the GUID keeps temporary
        /// names unique. The UTF-8 bytes have no BOM. Flush(true) pushes data to disk before the
        /// swap. File.Replace handles an existing target and File.Move a new one, and both stay
        /// within one directory.
        /// </summary>
        public static void WriteFile<T>(string path, T value) { Directory.CreateDirectory(Path.GetDirectoryName(path)); PathSecurity.ResolveInsideRoot(Path.GetDirectoryName(path), Path.GetFileName(path)); string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] bytes = new UTF8Encoding(false).GetBytes(Write<T>(value)); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); }
    }
    /// <summary>
    /// Order sets JSON member order. InitialFiles, ClientProtocolBuild, ReleaseId and
    /// ReleaseIdentitySignature use higher values, so they are written after the rest.
    /// EmitDefaultValue=false leaves null optional members out, so legacy manifests are written
    /// without release identity fields. The InitialFiles initializer applies only to objects built
    /// in code.
    /// </summary>
    [DataContract] public sealed class PatchManifest { [DataMember(Name="schemaVersion",Order=1)] public int SchemaVersion{get;set;} [DataMember(Name="releaseVersion",Order=2)] public string ReleaseVersion{get;set;} [DataMember(Name="releaseId",Order=21,EmitDefaultValue=false)] public string ReleaseId{get;set;} [DataMember(Name="releaseIdentitySignature",Order=22,EmitDefaultValue=false)] public ManifestSignatureInfo ReleaseIdentitySignature{get;set;} [DataMember(Name="channel",Order=3)] public string Channel{get;set;} [DataMember(Name="publishedUtc",Order=4)] public string PublishedUtc{get;set;} [DataMember(Name="minimumLauncherVersion",Order=5)] public string MinimumLauncherVersion{get;set;} [DataMember(Name="latestLauncherVersion",Order=6)] public string LatestLauncherVersion{get;set;} [DataMember(Name="minimumClientVersion",Order=7)] public string MinimumClientVersion{get;set;} [DataMember(Name="baseUrl",Order=8,EmitDefaultValue=false)] public string BaseUrl{get;set;} [DataMember(Name="previousRelease",Order=9,EmitDefaultValue=false)] public string PreviousRelease{get;set;} [DataMember(Name="patchNotes",Order=10)] public PatchNotesInfo PatchNotes{get;set;} [DataMember(Name="maintenance",Order=11)] public MaintenanceInfo Maintenance{get;set;} [DataMember(Name="serverStatus",Order=12)] public ServerStatusInfo ServerStatus{get;set;} [DataMember(Name="files",Order=13)] public List<PatchFileEntry> Files{get;set;} [DataMember(Name="delete",Order=14)] public List<PatchDeleteEntry> Delete{get;set;} [DataMember(Name="launcherFiles",Order=15)] public List<PatchFileEntry> LauncherFiles{get;set;} [DataMember(Name="signature",Order=16,EmitDefaultValue=false)] public ManifestSignatureInfo Signature{get;set;} [DataMember(Name="expiresUtc",Order=17)] public string ExpiresUtc{get;set;} [DataMember(Name="sequence",Order=18)] public long Sequence{get;set;} [DataMember(Name="clientProtocolBuild",Order=20)] public string ClientProtocolBuild{get;set;} [DataMember(Name="initialFiles",Order=19)] public List<PatchFileEntry> InitialFiles{get;set;} = new List<PatchFileEntry>(); }
    [DataContract] public sealed class PatchNotesInfo { [DataMember(Name="version",Order=1)] public string Version{get;set;} [DataMember(Name="date",Order=2)] public string Date{get;set;} [DataMember(Name="title",Order=3)] public string Title{get;set;} [DataMember(Name="summary",Order=4)] public string Summary{get;set;} }
    [DataContract] public sealed class MaintenanceInfo { [DataMember(Name="enabled",Order=1)] public bool Enabled{get;set;} [DataMember(Name="message",Order=2)] public string Message{get;set;} [DataMember(Name="estimatedEnd",Order=3,EmitDefaultValue=false)] public string EstimatedEnd{get;set;} }
    [DataContract] public sealed class ServerStatusInfo { [DataMember(Name="state",Order=1)] public string State{get;set;} [DataMember(Name="message",Order=2)] public string Message{get;set;} [DataMember(Name="statusUrl",Order=3,EmitDefaultValue=false)] public string StatusUrl{get;set;} }
    /// <summary>
    /// Size and Sha256 describe the installed file, while PayloadSize and PayloadSha256 describe
    /// the downloaded payload. The two pairs must be equal when compression is raw.
    /// </summary>
    [DataContract] public sealed class PatchFileEntry { [DataMember(Name="path",Order=1)] public string Path{get;set;} [DataMember(Name="size",Order=2)] public long Size{get;set;} [DataMember(Name="sha256",Order=3)] public string Sha256{get;set;} [DataMember(Name="payloadPath",Order=4)] public string PayloadPath{get;set;} [DataMember(Name="payloadSize",Order=5)] public long PayloadSize{get;set;} [DataMember(Name="compression",Order=6)] public string Compression{get;set;} [DataMember(Name="executable",Order=7)] public bool Executable{get;set;} [DataMember(Name="critical",Order=8)] public bool Critical{get;set;} [DataMember(Name="payloadSha256",Order=9)] public string PayloadSha256{get;set;} }
    [DataContract] public sealed class PatchDeleteEntry { [DataMember(Name="path",Order=1)] public string Path{get;set;} [DataMember(Name="sha256",Order=2)] public string Sha256{get;set;} }
    [DataContract] public sealed class ManifestSignatureInfo { [DataMember(Name="algorithm",Order=1)] public string Algorithm{get;set;} [DataMember(Name="keyId",Order=2)] public string KeyId{get;set;} [DataMember(Name="value",Order=3)] public string Value{get;set;} }
    /// <summary>
    /// IsCurrent is true only when nothing is queued to download or delete. VerifiedPayload carries
    /// no DataMember, so it is never written to or read from JSON.
    /// </summary>
    [DataContract] public sealed class PatchPlan { [DataMember] public List<PatchFileEntry> Download{get;set;}=new List<PatchFileEntry>(); [DataMember] public List<PatchDeleteEntry> Delete{get;set;}=new List<PatchDeleteEntry>(); [DataMember] public int ValidFiles{get;set;} [DataMember] public long DownloadBytes{get;set;} [DataMember] public long BackupBytes{get;set;} internal string VerifiedPayload{get;set;} public bool IsCurrent { get { return Download.Count==0 && Delete.Count==0; } } }
    public sealed class PatchProgress { public string Phase{get;set;} public string CurrentFile{get;set;} public long CurrentBytes{get;set;} public long CurrentTotal{get;set;} public long OverallBytes{get;set;} public long OverallTotal{get;set;} public double BytesPerSecond{get;set;} public string Message{get;set;} }
    /// <summary>
    /// Written and read through the same serializer; it carries a full PatchManifest alongside the
    /// list of staged files.
    /// </summary>
    [DataContract]
    public sealed class SelfUpdatePlan
    {
        [DataMember(Name="launcherProcessId",Order=1)] public int LauncherProcessId { get; set; }
        [DataMember(Name="launcherRoot",Order=2)] public string LauncherRoot { get; set; }
        [DataMember(Name="relaunchExecutable",Order=3)] public string RelaunchExecutable { get; set; }
        [DataMember(Name="relaunchArguments",Order=4)] public string RelaunchArguments { get; set; }
        [DataMember(Name="files",Order=5)] public List<SelfUpdateFile> Files { get; set; } = new List<SelfUpdateFile>();
        [DataMember(Name="manifest",Order=6)] public PatchManifest Manifest { get; set; }
    }
    [DataContract]
    public sealed class SelfUpdateFile
    {
        [DataMember(Name="stagedPath",Order=1)] public string StagedPath { get; set; }
        [DataMember(Name="targetPath",Order=2)] public string TargetPath { get; set; }
        [DataMember(Name="sha256",Order=3)] public string Sha256 { get; set; }
    }
    public sealed class LauncherGateState { public bool CanPlay { get; set; } public string Reason { get; set; } }
}

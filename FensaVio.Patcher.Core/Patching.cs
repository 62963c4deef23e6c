/*
 * Decides whether the installed client can be trusted and played. LoadCurrentAsync fetches a small
 * signed pointer and checks its signature, freshness and channel. It then reuses the local
 * installed manifest if the pointer describes it, or downloads and validates the full manifest.
 * VerifiedInstallReceipt keeps one DPAPI-protected record per install root of the last full
 * verification. TryUse accepts that record only while the installed manifest, the offered manifest
 * and key files on disk still agree. LauncherGate combines authenticity, launcher version,
 * maintenance and a complete scan into the play decision.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FensaVio.Patcher.Core
{
    public static class UserDataPaths
    {
        /// <summary>
        /// LOCALAPPDATA is used only when it is a rooted path that doesn't start with two
        /// backslashes. A relative or UNC value falls back to the shell folder lookup.
        /// </summary>
        public static string LocalAppData
        {
            get{
                string value=Environment.GetEnvironmentVariable("LOCALAPPDATA");
                if(string.IsNullOrWhiteSpace(value)==false&&Path.IsPathRooted(value)&&value.StartsWith(@"\\",StringComparison.Ordinal)==false)
                    return Path.GetFullPath(value);
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
        }

        public static string JalnoMex
        {
            get{return Path.Combine(LocalAppData,"JalnoMex");}
        }
    }

    public static class HashUtility
    {
        /// <summary>
        /// BitConverter yields uppercase pairs such as "AB-CD"; removing the dashes gives "ABCD".
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        public static string Sha256File(string path)
        {
            // FileShare.Read lets other readers open the file while it is hashed but keeps writers
            // out until the stream closes.
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var sha=SHA256.Create())
            return ToHex(sha.ComputeHash(stream));
        }

        public static async Task<string> Sha256FileAsync(string path,CancellationToken token)
        {
            // Cancellation is observed only before hashing starts. Once Sha256File runs, it reads
            // the whole file.
            return await Task.Run(()=>{token.ThrowIfCancellationRequested();return Sha256File(path);},token).ConfigureAwait(false);
        }

        /// <summary>
        /// Null hashes the same as the empty string.
        /// </summary>
        public static string Sha256Text(string value)
        {
            using(var sha=SHA256.Create())
            return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value??string.Empty)));
        }

        /// <summary>
        /// Hex digests compare case-insensitively, so an uppercase local digest matches a lowercase
        /// digest from a manifest.
        /// </summary>
        public static bool EqualsHash(string left,string right)
        {
            return string.Equals(left,right,StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Plaintext body of a receipt, serialized and then encrypted. TryUse checks every field
    /// against the installed manifest and the normalized root.
    /// </summary>
    [DataContract]
    internal sealed class VerifiedInstallRecord
    {
        [DataMember] public int SchemaVersion { get; set; }
        [DataMember] public string InstallRoot { get; set; }
        [DataMember] public string ReleaseVersion { get; set; }
        [DataMember] public long Sequence { get; set; }
        [DataMember] public string ManifestSha256 { get; set; }
        [DataMember] public string VerifiedUtc { get; set; }
    }

    public static class VerifiedInstallReceipt
    {
        /// <summary>
        /// Full path without a trailing separator, uppercased. Spellings of the same folder that
        /// differ only in letter case or a trailing separator therefore share one receipt and
        /// compare equal.
        /// </summary>
        private static string Root(string root)
        {
            return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        }

        private static string Digest(string value)
        {
            using(var sha=SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }

        private static string ReceiptPath(string root)
        {
            // The file name is the hex digest of the normalized root, so each install folder gets
            // its own receipt without the raw path in the name.
            return Path.Combine(Path.Combine(UserDataPaths.JalnoMex,"VerifiedInstalls"),Digest(Root(root))+".receipt");
        }

        private static string Fingerprint(PatchManifest manifest)
        {
            return Digest(ManifestSecurity.CanonicalSigningPayload(manifest));
        }

        /// <summary>
        /// Drops the expires, sequence and published lines from the canonical payload. What remains
        /// is the part that stays the same when a release is reissued with a new sequence or
        /// validity window.
        /// </summary>
        private static string ImmutableReleasePayload(PatchManifest manifest)
        {
            return string.Join("\n",ManifestSecurity.CanonicalSigningPayload(manifest).Split(new []{'\n'}).Where(line=>line.StartsWith("expires=",StringComparison.Ordinal)==false&&line.StartsWith("sequence=",StringComparison.Ordinal)==false&&line.StartsWith("published=",StringComparison.Ordinal)==false));
        }

        /// <summary>
        /// Requires the plan of a full scan of this exact manifest. The plan must be current, must
        /// count every manifest file as valid and must carry the same canonical payload; otherwise
        /// Save throws before anything is written.
        /// </summary>
        public static void Save(string root,PatchManifest manifest,PatchPlan fullScan)
        {
            ManifestSecurity.Authenticate(manifest);
            if(fullScan==null||fullScan.IsCurrent==false||fullScan.ValidFiles!=manifest.Files.Count||fullScan.VerifiedPayload!=ManifestSecurity.CanonicalSigningPayload(manifest))
                throw new InvalidDataException("A completed full verification is required before saving the installed receipt.");
            // A leftover transaction file means files may be half-updated, so no receipt is
            // written.
            if(HasInterruptedTransaction(root))throw new InvalidDataException("An update transaction remains active.");
            var record=new VerifiedInstallRecord{SchemaVersion=1,InstallRoot=Root(root),ReleaseVersion=manifest.ReleaseVersion,Sequence=manifest.Sequence,ManifestSha256=Fingerprint(manifest),VerifiedUtc=DateTime.UtcNow.ToString("o")};
            // Encrypted for the current Windows user, so under another account decryption fails
            // and TryUse returns false.
            byte[] protectedData=ProtectedData.Protect(Encoding.UTF8.GetBytes(ManifestSerializer.Write(record)),null,DataProtectionScope.CurrentUser);
            string path=ReceiptPath(root);Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A random temporary name with CreateNew keeps concurrent saves from sharing a
            // temporary file. The final Replace or Move then installs the complete receipt in one
            // step.
            string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(protectedData,0,protectedData.Length);output.Flush(true);}
            if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
        }

        public static bool HasInterruptedTransaction(string root)
        {
            return File.Exists(Path.Combine(root,".patch","transaction.json"))||File.Exists(Path.Combine(root,".launcher-update","transaction.json"));
        }

        /// <summary>
        /// Returns true when the stored receipt lets the launcher skip a full rescan. Every
        /// exception, including failed authentication, failed decryption or an unreadable file, is
        /// turned into false.
        /// </summary>
        public static bool TryUse(string root,PatchManifest manifest)
        {
            try
            {
                ManifestSecurity.Authenticate(manifest);
                if(HasInterruptedTransaction(root))return false;
                string installed=Path.Combine(root,".patch","installed.json");
                string receipt=ReceiptPath(root);
                // Receipts over 16 KiB are rejected before they are decrypted.
                if(File.Exists(receipt)==false||File.Exists(installed)==false||new FileInfo(receipt).Length>16384)return false;
                var stored=ManifestSerializer.ReadPatchManifestFile(installed);
                // The installed manifest passes AuthenticateHistorical rather than Authenticate,
                // which the offered manifest already had to pass above.
                ManifestSecurity.AuthenticateHistorical(stored);
                // The receipt covers either the very same signed manifest, or an older sequence of
                // the same release whose payload matches apart from sequence and dates. For
                // example, stored sequence 7 and offered sequence 8 of one release pass only if
                // their immutable payloads are equal.
                bool sameSequence=stored.Sequence==manifest.Sequence&&ManifestSecurity.CanonicalSigningPayload(stored)==ManifestSecurity.CanonicalSigningPayload(manifest);
                bool immutableOlder=stored.Sequence<manifest.Sequence&&stored.ReleaseVersion==manifest.ReleaseVersion&&ImmutableReleasePayload(stored)==ImmutableReleasePayload(manifest);
                if(stored.Channel!=manifest.Channel||(!sameSequence&&!immutableOlder))return false;
                byte[] plain=ProtectedData.Unprotect(File.ReadAllBytes(receipt),null,DataProtectionScope.CurrentUser);
                var record=ManifestSerializer.Read<VerifiedInstallRecord>(Encoding.UTF8.GetString(plain));
                DateTime verifiedUtc;
                // The record must name this normalized root and the installed manifest's release,
                // sequence and fingerprint. A verification time more than five minutes in the
                // future also rejects it.
                if(record==null||record.SchemaVersion!=1||record.InstallRoot!=Root(root)||record.ReleaseVersion!=stored.ReleaseVersion||record.Sequence!=stored.Sequence||!HashUtility.EqualsHash(record.ManifestSha256,Fingerprint(stored))||!DateTime.TryParse(record.VerifiedUtc,null,DateTimeStyles.RoundtripKind,out verifiedUtc)||verifiedUtc>DateTime.UtcNow.AddMinutes(5))return false;
                // Even with a valid receipt, these files are rehashed against the offered
                // manifest. Neuz.exe must be listed; the others are checked only when the manifest
                // lists them.
                string[] protectedFiles={"Neuz.exe","mss32.dll","NeuzD.dll","Theme/Default.thm"};
                foreach(var name in protectedFiles){
                    var entry=manifest.Files.SingleOrDefault(f=>f.Path.Equals(name,StringComparison.OrdinalIgnoreCase));
                    if(entry==null&&name!="Neuz.exe")continue;
                    if(entry==null)return false;
                    string file=PathSecurity.ResolveInsideRoot(root,entry.Path);
                    if(File.Exists(file)==false||new FileInfo(file).Length!=entry.Size||HashUtility.EqualsHash(HashUtility.Sha256File(file),entry.Sha256)==false)return false;
                }
                // Every launcher file must have an allowed path and must match its listed size and
                // hash on disk.
                foreach(var entry in manifest.LauncherFiles){
                    if(SelfUpdateSecurity.IsAllowed(entry.Path)==false)return false;
                    string file=PathSecurity.ResolveInsideRoot(root,entry.Path);
                    if(File.Exists(file)==false||new FileInfo(file).Length!=entry.Size||HashUtility.EqualsHash(HashUtility.Sha256File(file),entry.Sha256)==false)return false;
                }
                return true;
            }
            catch{return false;}
        }
    }

    /// <summary>
    /// Small signed document naming the current release and the fingerprint of its full manifest.
    /// Authenticate must succeed before its fields or Matches are relied on.
    /// </summary>
    [DataContract]
    public sealed class ReleasePointer
    {
        [DataMember(Name="schemaVersion")] public int SchemaVersion { get; set; }
        [DataMember(Name="channel")] public string Channel { get; set; }
        [DataMember(Name="releaseVersion")] public string ReleaseVersion { get; set; }
        [DataMember(Name="sequence")] public long Sequence { get; set; }
        [DataMember(Name="manifestFingerprint")] public string ManifestFingerprint { get; set; }
        [DataMember(Name="manifestUrl")] public string ManifestUrl { get; set; }
        [DataMember(Name="publishedUtc")] public string PublishedUtc { get; set; }
        [DataMember(Name="expiresUtc")] public string ExpiresUtc { get; set; }
        [DataMember(Name="signature")] public ManifestSignatureInfo Signature { get; set; }
        [DataMember(Name="releaseId", EmitDefaultValue=false)] public string ReleaseId { get; set; }
        [DataMember(Name="releaseIdentitySignature", EmitDefaultValue=false)] public  ManifestSignatureInfo ReleaseIdentitySignature { get; set; }

        /// <summary>
        /// Uppercase hex SHA-256 of the manifest's canonical signing payload, the same form that
        /// ManifestFingerprint carries.
        /// </summary>
        public static string Fingerprint(PatchManifest manifest)
        {
            using(var sha=SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ManifestSecurity.CanonicalSigningPayload(manifest)))).Replace("-", "");
        }

        /// <summary>
        /// Signatures cover exactly these lines in this order, so any change here breaks
        /// verification of existing pointers. The fingerprint is uppercased so that its case in the
        /// JSON doesn't alter the signed bytes.
        /// </summary>
        public string SigningPayload()
        {
            return string.Join("\n", new[]{"schema="+SchemaVersion.ToString(CultureInfo.InvariantCulture),"channel="+Channel,"release="+ReleaseVersion,"sequence="+Sequence.ToString(CultureInfo.InvariantCulture),"fingerprint="+ManifestFingerprint.ToUpperInvariant(),"manifestUrl="+ManifestUrl,"published="+PublishedUtc,"expires="+ExpiresUtc,"key="+Signature.KeyId,"algorithm="+Signature.Algorithm});
        }

        /// <summary>
        /// The identity signature covers the base payload plus the release id, which ties the id to
        /// this exact pointer.
        /// </summary>
        public string IdentitySigningPayload()
        {
            return SigningPayload()+"\nreleaseId="+(ReleaseId??string.Empty);
        }

        public void Authenticate(string expectedChannel,string expectedManifestUrl)
        {
            Version release;
            // Structural checks run before any cryptography. They require schema 1, the expected
            // channel, a parseable version, a positive sequence, a 64-digit hex fingerprint and a
            // manifest URL identical to the configured one.
            if(SchemaVersion!=1||Channel!=expectedChannel||!Version.TryParse(ReleaseVersion,out release)||Sequence<1||!Regex.IsMatch(ManifestFingerprint??string.Empty,"^[A-Fa-f0-9]{64}$")||!string.Equals(ManifestUrl,expectedManifestUrl,StringComparison.Ordinal)||Signature==null||Signature.Algorithm!="RSA-SHA256"||string.IsNullOrWhiteSpace(Signature.Value))
                throw new InvalidDataException("The current-release pointer is invalid.");
            // Releases that RequiresSignedReleaseIdentity selects need an id such as S0-0012 or
            // S0-0012-HF1 and a second signature under the same key, and 0.9.8 must carry S0-0008.
            // For all other releases both extension fields must be absent.
            bool identitySigned=ManifestSecurity.RequiresSignedReleaseIdentity(ReleaseVersion);
            if(identitySigned){
                if(!Regex.IsMatch(ReleaseId??string.Empty,"^S0-[0-9]{4}(?:-HF[0-9]+)?$")||(ReleaseVersion=="0.9.8"&&ReleaseId!="S0-0008")||ReleaseIdentitySignature==null||ReleaseIdentitySignature.Algorithm!="RSA-SHA256"||ReleaseIdentitySignature.KeyId!=Signature.KeyId||string.IsNullOrWhiteSpace(ReleaseIdentitySignature.Value))throw new InvalidDataException("The signed pointer release identity is missing or invalid.");
            }else if(!string.IsNullOrEmpty(ReleaseId)||ReleaseIdentitySignature!=null){
                throw new InvalidDataException("Legacy pointer cannot carry an unsigned release identity extension.");
            }
            DateTimeOffset published,expires;
            // Timestamps without an offset are read as UTC. Published may be at most five minutes
            // ahead of the local clock, expiry must still lie ahead, and the window may span at
            // most 31 days.
            if(!DateTimeOffset.TryParse(PublishedUtc,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out published)||!DateTimeOffset.TryParse(ExpiresUtc,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out expires)||published>DateTimeOffset.UtcNow.AddMinutes(5)||expires<=DateTimeOffset.UtcNow||expires<=published||expires-published>TimeSpan.FromDays(31))
                throw new InvalidDataException("The current-release pointer is stale or invalid.");
            PatchSource.ValidateSourceUri(new Uri(ManifestUrl,UriKind.Absolute),Channel);
            byte[] signature;try{signature=Convert.FromBase64String(Signature.Value);}catch(FormatException exception){throw new CryptographicException("Invalid pointer signature encoding.",exception);}
            // The key comes from TrustRoots by channel and key id and must be at least 3072 bits.
            // PersistKeyInCsp=false keeps the imported key out of the container store. The
            // identity signature is checked with the same key.
            using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(TrustRoots.Resolve(Channel,Signature.KeyId));if(rsa.KeySize<3072||!rsa.VerifyData(Encoding.UTF8.GetBytes(SigningPayload()),CryptoConfig.MapNameToOID("SHA256"),signature))throw new CryptographicException("Current-release pointer signature verification failed.");if(identitySigned){byte[] identitySignature;try{identitySignature=Convert.FromBase64String(ReleaseIdentitySignature.Value);}catch(FormatException exception){throw new CryptographicException("Pointer identity signature encoding is invalid.",exception);}if(!rsa.VerifyData(Encoding.UTF8.GetBytes(IdentitySigningPayload()),CryptoConfig.MapNameToOID("SHA256"),identitySignature))throw new CryptographicException("Current-release pointer identity signature verification failed.");}}
        }

        /// <summary>
        /// The manifest is authenticated first, so an invalid manifest throws rather than returning
        /// false. After that, channel, sequence, release, release id and fingerprint must all
        /// agree.
        /// </summary>
        public bool Matches(PatchManifest manifest)
        {
            if(manifest==null)return false;
            ManifestSecurity.Authenticate(manifest);
            return Channel==manifest.Channel&&Sequence==manifest.Sequence&&ReleaseVersion==manifest.ReleaseVersion&&ReleaseId==manifest.ReleaseId&&HashUtility.EqualsHash(ManifestFingerprint,Fingerprint(manifest));
        }

        public static Task<PatchManifest> LoadCurrentAsync(string pointerUrl,string manifestUrl,string channel,string installRoot,PatchEngine engine,CancellationToken token)
        {
            return LoadCurrentAsync(pointerUrl,manifestUrl,channel,installRoot,engine,token,null);
        }

        /// <summary>
        /// Without a pointer URL, the full manifest is always downloaded. With one, the pointer is
        /// authenticated first. A local installed.json of at most 64 MiB that the pointer matches
        /// is returned without a download, and read or validation errors on that file fall through
        /// to the download.
        /// </summary>
        public static async Task<PatchManifest> LoadCurrentAsync(string pointerUrl,string manifestUrl,string channel,string installRoot,PatchEngine engine,CancellationToken token,Action<string> diagnostic)
        {
            using(PatchSource manifestSource=new PatchSource(manifestUrl,channel))
            {
                manifestSource.Diagnostic+=diagnostic;
                if(string.IsNullOrWhiteSpace(pointerUrl))return await engine.FetchAndValidateManifestAsync(manifestSource,channel,true,null,token);
                ReleasePointer pointer;
                using(PatchSource pointerSource=new PatchSource(pointerUrl,channel))
                {
                    pointerSource.Diagnostic+=diagnostic;
                    pointer=ManifestSerializer.Read<ReleasePointer>(await pointerSource.FetchSmallAsync(token));
                }
                pointer.Authenticate(channel,manifestUrl);
                string local=PathSecurity.ResolveInsideRoot(installRoot,".patch/installed.json");
                try{if(File.Exists(local)&&new FileInfo(local).Length<=64L*1024*1024){var installed=ManifestSerializer.ReadPatchManifestFile(local);if(pointer.Matches(installed))return installed;}}
                catch(Exception exception) when(exception is IOException||exception is InvalidDataException||exception is CryptographicException||exception is SerializationException){}
                var full=await engine.FetchAndValidateManifestAsync(manifestSource,channel,true,null,token);
                // A downloaded manifest that the pointer doesn't describe is rejected, even when
                // its own signature is valid.
                if(!pointer.Matches(full))throw new InvalidDataException("The signed current pointer and full manifest disagree.");
                return full;
            }
        }
    }

    [DataContract]
    public sealed class LauncherConfiguration
    {
        [DataMember(Name="productionManifestUrl",Order=1)] public string ProductionManifestUrl { get; set; }
        [DataMember(Name="stagingManifestUrl",Order=2)] public string StagingManifestUrl { get; set; }
        [DataMember(Name="allowStagingChannel",Order=3)] public bool AllowStagingChannel { get; set; }
        [DataMember(Name="requireProductionSignature",Order=4)] public bool RequireProductionSignature { get; set; }
        [DataMember(Name="manifestPublicKeyXml",Order=5)] public string ManifestPublicKeyXml { get; set; }
        [DataMember(Name="websiteUrl",Order=6)] public string WebsiteUrl { get; set; }
        [DataMember(Name="createAccountUrl",Order=7)] public string CreateAccountUrl { get; set; }
        [DataMember(Name="wikiUrl",Order=8)] public string WikiUrl { get; set; }
        [DataMember(Name="supportUrl",Order=9)] public string SupportUrl { get; set; }
        [DataMember(Name="discordUrl",Order=10)] public string DiscordUrl { get; set; }
        [DataMember(Name="gameExecutable",Order=11)] public string GameExecutable { get; set; }
        [DataMember(Name="gameArguments",Order=12)] public string GameArguments { get; set; }
        [DataMember(Name="newsUrl",Order=13)] public string NewsUrl { get; set; }
        [DataMember(Name="statusUrl",Order=14)] public string StatusUrl { get; set; }
        [DataMember(Name="patchNotesUrl",Order=15)] public string PatchNotesUrl { get; set; }
        [DataMember(Name="productionPointerUrl",Order=16)] public string ProductionPointerUrl { get; set; }

        public static LauncherConfiguration Load(string path)
        {
            return ManifestSerializer.ReadFile<LauncherConfiguration>(path);
        }
    }

    [DataContract]
    public sealed class UserLauncherSettings
    {
        [DataMember(Name="gameDirectory",Order=1)] public string GameDirectory { get; set; }
        [DataMember(Name="channel",Order=2)] public string Channel { get; set; }

        public static string SettingsPath=>Path.Combine(UserDataPaths.JalnoMex,"Launcher","settings.json");

        /// <summary>
        /// Any failure reading existing settings, such as corrupt JSON, falls back to the given
        /// directory and the Production channel.
        /// </summary>
        public static UserLauncherSettings LoadOrDefault(string defaultGameDirectory)
        {
            try{if(File.Exists(SettingsPath))return ManifestSerializer.ReadFile<UserLauncherSettings>(SettingsPath);}
            catch{}
            return new UserLauncherSettings{GameDirectory=defaultGameDirectory,Channel="Production"};
        }

        public void Save()
        {
            ManifestSerializer.WriteFile(SettingsPath,this);
        }
    }

    public static class LauncherGate
    {
        /// <summary>
        /// The launcher counts as outdated whenever it is older than the latest version, not only
        /// when it is below the minimum, and a pending file repair forces an update too. A null
        /// current version or unparsable metadata throws.
        /// </summary>
        public static bool RequiresLauncherUpdate(PatchManifest manifest,Version current,bool filesNeedRepair)
        {
            ManifestSecurity.Authenticate(manifest);
            Version minimum;
            Version latest;
            if(current==null||!Version.TryParse(manifest.MinimumLauncherVersion,out minimum)||!Version.TryParse(manifest.LatestLauncherVersion,out latest))
                throw new InvalidDataException("Invalid launcher version metadata.");
            return filesNeedRepair||current<minimum||current<latest;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure's reason is returned. Authentication
        /// errors become a denial instead of propagating.
        /// </summary>
        public static LauncherGateState Evaluate(PatchManifest manifest,PatchPlan plan,Version launcherVersion,bool transactionActive)
        {
            if(manifest==null)return Deny("Patch status has not been verified.");
            try{ManifestSecurity.Authenticate(manifest);}catch{return Deny("Manifest authenticity or freshness failed.");}
            if(transactionActive)return Deny("An update transaction is still active.");
            Version minimum;
            if(!Version.TryParse(manifest.MinimumLauncherVersion,out minimum))return Deny("The manifest contains an invalid launcher version.");
            if(launcherVersion<minimum)return Deny("A launcher update is required.");
            // Maintenance is recognized either from the server status state or from the
            // maintenance flag. When the flag's message is set, that message is shown.
            if(manifest.ServerStatus!=null&&string.Equals(manifest.ServerStatus.State,"Maintenance",StringComparison.OrdinalIgnoreCase))return Deny("Maintenance is active.");
            if(manifest.Maintenance!=null&&manifest.Maintenance.Enabled)return Deny(manifest.Maintenance.Message??"Maintenance is active.");
            if(plan==null||plan.IsCurrent==false)return Deny("Client update or repair is required.");
            bool hasMainExecutable=manifest.Files.Any(f=>f.Path.Equals("Neuz.exe",StringComparison.OrdinalIgnoreCase));
            // The plan must describe a scan of this exact manifest with every file valid, and the
            // manifest must list Neuz.exe.
            if(plan.VerifiedPayload!=ManifestSecurity.CanonicalSigningPayload(manifest)||plan.ValidFiles!=manifest.Files.Count||!hasMainExecutable)return Deny("A complete authenticated client scan is required.");
            return new LauncherGateState{CanPlay=true,Reason="Ready to play."};
        }

        private static LauncherGateState Deny(string reason)
        {
            return new LauncherGateState{CanPlay=false,Reason=reason};
        }
    }

    public static class PublicStatusGate
    {
        /// <summary>
        /// Only the state ONLINE, in any letter case, allows play; null and every other value do
        /// not.
        /// </summary>
        public static bool AllowsPlay(string state)
        {
            return string.Equals(state,"ONLINE",StringComparison.OrdinalIgnoreCase);
        }
    }
}

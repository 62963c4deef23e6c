/*
 * Applies a batch of file replacements, additions and deletions under one root as a single unit,
 * with an encrypted journal on disk that records each change before it happens. Commit validates
 * every change, writes the journal, then marks and applies changes one by one; any exception makes
 * it call Recover, which walks the started changes in reverse and puts verified original bytes
 * back. Recover also runs at the start of every Commit, so a journal left by a crash is resolved
 * before new work begins. A lock file held open for the object's lifetime keeps a second instance
 * out of the same storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace FensaVio.Patcher.Core
{
    [DataContract]
    public sealed class SafeTransactionState
    {
        [DataMember]
        public string State { get; set; } // Committing, Completed, RolledBack

        /// <summary>
        /// Commit stores the caller's own list here, so the per-change fields it fills in are
        /// exactly what a later Recover reads from the journal.
        /// </summary>
        [DataMember]
        public List<SafeChange> Changes { get; set; } = new List<SafeChange>();
    }

    [DataContract]
    public sealed class SafeChange
    {
        [DataMember] public string Target { get; set; }
        /// <summary>
        /// Storage-relative path of the new bytes; null means the target is removed, in which case
        /// Commit moves any existing file into the backup slot.
        /// </summary>
        [DataMember] public string Staged { get; set; }
        [DataMember] public string NewHash { get; set; }
        [DataMember] public string OldHash { get; set; }
        /// <summary>
        /// Commit sets this to storage/backup/&lt;transaction id&gt;/&lt;index&gt;.old, and Recover
        /// refuses any value not under storage/backup/.
        /// </summary>
        [DataMember] public string Backup { get; set; }
        [DataMember] public bool HadOriginal { get; set; }
        /// <summary>
        /// Turned true and journaled just before this change touches the disk; Recover skips
        /// entries still false because nothing was done to them.
        /// </summary>
        [DataMember] public bool Intent { get; set; }
    }

    /// <summary>
    /// Atomically replaces files within one owned storage root and restores all verified previous
    /// bytes if any replacement or completion-marker step fails. A cross-process operation lock blocks
    /// a second updater while recovery, verification, or launch-critical replacement is in progress.
    /// </summary>
    public sealed class SafeTransaction : IDisposable
    {
        private readonly string root;
        private readonly string storage;
        private readonly string journal;
        /// <summary>
        /// Opened with FileShare.None and held until Dispose, so a second instance over the same
        /// storage fails in its constructor instead of running concurrently.
        /// </summary>
        private readonly FileStream operationLock;

        public SafeTransaction(string root, string storage)
        {
            this.root = Path.GetFullPath(root);
            this.storage = PathSecurity.NormalizeRelativePath(storage);
            Directory.CreateDirectory(PathSecurity.ResolveInsideRoot(root, storage));
            journal = PathSecurity.ResolveInsideRoot(root, storage + "/transaction.json");
            operationLock = new FileStream(
                PathSecurity.ResolveInsideRoot(root, storage + "/operation.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }

        /// <summary>
        /// Every journal entry is validated before any file is touched, so a malformed journal
        /// throws without a partial rollback.
        /// </summary>
        public void Recover()
        {
            if (!File.Exists(journal)) return;
            SafeTransactionState state = ReadJournal(journal);
            if (state.Changes == null || state.Changes.Count > 100000) throw new InvalidDataException("Invalid recovery journal.");
            foreach (SafeChange c in state.Changes)
            {
                // The allow-list depends on the owning storage: the .patch folder uses the patch
                // policy, any other storage uses the self-update list.
                bool allowedTarget = storage == ".patch"
                    ? new PatchPolicy().CanReplace(c.Target)
                    : SelfUpdateSecurity.IsAllowed(c.Target);
                if (!allowedTarget) throw new InvalidDataException("Recovery target is not permitted.");
                if (c.Backup == null || !c.Backup.StartsWith(storage + "/backup/", StringComparison.Ordinal))
                    throw new InvalidDataException("Recovery backup escapes owned storage.");
                // These two calls serve only as path checks; their results are discarded.
                PathSecurity.ResolveInsideRoot(root, c.Backup);
                PathSecurity.ResolveInsideRoot(root, c.Target);
            }
            // A finished or already rolled-back journal needs no file work; only the journal
            // itself is removed.
            if (state.State == "Completed" || state.State == "RolledBack") { File.Delete(journal); return; }
            if (state.State != "Committing")
                throw new InvalidDataException("Unknown transaction state; manual recovery required.");
            // Undo runs in reverse so the last applied change is reverted first, mirroring the
            // order Commit used.
            foreach (SafeChange c in state.Changes.AsEnumerable().Reverse())
            {
                if (!c.Intent) continue;
                string target = PathSecurity.ResolveInsideRoot(root, c.Target);
                string backup = PathSecurity.ResolveInsideRoot(root, c.Backup);
                if (c.HadOriginal)
                {
                    // A target that already holds its original hash was never changed or was
                    // already restored, so it is left as is.
                    if (!File.Exists(target) || !HashUtility.EqualsHash(HashUtility.Sha256File(target), c.OldHash))
                    {
                        if (!File.Exists(backup) || !HashUtility.EqualsHash(HashUtility.Sha256File(backup), c.OldHash))
                            throw new IOException("Verified recovery backup unavailable; transaction retained.");
                        // A target matching neither the old nor the new hash was altered by
                        // something else; throwing keeps the journal so those bytes are not
                        // overwritten.
                        if (File.Exists(target) && !HashUtility.EqualsHash(HashUtility.Sha256File(target), c.NewHash))
                            throw new IOException("Target changed outside updater; recovery paused.");
                        // Rollback itself is atomic through a hidden temp: a power loss leaves either
                        // the applied file, or the verified original plus scratch storage.
                        string scratch = PathSecurity.ResolveInsideRoot(root, storage + "/restore-" + Guid.NewGuid().ToString("N"));
                        DurableCopy(backup, scratch);
                        if (File.Exists(target)) File.Replace(scratch, target, null, true);
                        else File.Move(scratch, target);
                    }
                }
                else if (File.Exists(target))
                {
                    // For a change that created a new file, only a file still holding the applied
                    // hash is deleted.
                    if (!HashUtility.EqualsHash(HashUtility.Sha256File(target), c.NewHash))
                        throw new IOException("New target changed outside updater; recovery paused.");
                    File.Delete(target);
                }
            }
            // RolledBack is persisted before deletion so a crash between the two steps leaves a
            // journal the next Recover simply discards.
            state.State = "RolledBack";
            WriteJournal(journal, state);
            File.Delete(journal);
        }

        /// <summary>
        /// afterReplace receives the zero-based position of each applied change, and beforeComplete
        /// runs before Completed is written; an exception from either rolls back the whole batch.
        /// </summary>
        public void Commit(List<SafeChange> changes, Action<int> afterReplace = null, Action beforeComplete = null)
        {
            // Resolves any interrupted earlier transaction first, so its journal is not
            // overwritten by this one.
            Recover();
            SafeTransactionState state = new SafeTransactionState { State = "Committing", Changes = changes };
            string id = Guid.NewGuid().ToString("N");
            int index = 0;
            foreach (SafeChange c in changes)
            {
                string target = PathSecurity.ResolveInsideRoot(root, c.Target);
                bool allowedTarget = storage == ".patch"
                    ? new PatchPolicy().CanReplace(c.Target)
                    : SelfUpdateSecurity.IsAllowed(c.Target);
                if (!allowedTarget) throw new InvalidDataException("Unsafe transaction target.");
                c.HadOriginal = File.Exists(target);
                c.OldHash = c.HadOriginal ? HashUtility.Sha256File(target) : null;
                // For example, the third change of a transaction in storage .patch gets
                // .patch/backup/<id>/2.old.
                c.Backup = storage + "/backup/" + id + "/" + (index++).ToString() + ".old";
                // Check that the original can be opened exclusively before the journal is written.
                if (c.HadOriginal)
                    using (File.Open(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                // Staged files must sit inside owned storage and already hash to NewHash, so a bad
                // payload fails before anything is journaled or moved.
                if (c.Staged != null)
                {
                    if (!c.Staged.StartsWith(storage + "/", StringComparison.Ordinal)) throw new InvalidDataException("Staging escapes owned storage.");
                    string stagedPath = PathSecurity.ResolveInsideRoot(root, c.Staged);
                    if (!HashUtility.EqualsHash(HashUtility.Sha256File(stagedPath), c.NewHash)) throw new InvalidDataException("Staged hash mismatch.");
                }
            }
            // Nothing has moved yet; from here on any failure is undone through Recover, which
            // reads this journal.
            WriteJournal(journal, state);
            try
            {
                index = 0;
                foreach (SafeChange c in changes)
                {
                    string target = PathSecurity.ResolveInsideRoot(root, c.Target);
                    string backup = PathSecurity.ResolveInsideRoot(root, c.Backup);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    if (c.HadOriginal)
                    {
                        if (!File.Exists(target) || !HashUtility.EqualsHash(HashUtility.Sha256File(target), c.OldHash))
                            throw new IOException("Target changed before commit.");
                    }
                    // Intent is journaled before the move so a crash during the move is still
                    // visible to recovery; without this write Recover would skip the change.
                    c.Intent = true;
                    WriteJournal(journal, state);
                    if (c.Staged == null) { if (c.HadOriginal) File.Move(target, backup); }
                    else
                    {
                        string staged = PathSecurity.ResolveInsideRoot(root, c.Staged);
                        // File.Replace moves the staged file over the target and keeps the
                        // previous target as the backup in one call.
                        if (c.HadOriginal) File.Replace(staged, target, backup, true);
                        else File.Move(staged, target);
                        string applied = HashUtility.Sha256File(target);
                        if (!HashUtility.EqualsHash(applied, c.NewHash))
                        {
                            // Staged bytes altered since validation: the journal records what this
                            // change put in place, so Recover undoes it instead of pausing.
                            c.NewHash = applied;
                            WriteJournal(journal, state);
                            throw new InvalidDataException("Applied hash mismatch.");
                        }
                    }
                    if (afterReplace != null) afterReplace(index++);
                }
                if (beforeComplete != null) beforeComplete();
                state.State = "Completed";
                WriteJournal(journal, state);
                File.Delete(journal);
            }
            catch
            {
                // Recover reads the journal from disk, which already marks every started change,
                // and then the original exception is rethrown.
                Recover();
                throw;
            }
        }

        private static void DurableCopy(string source, string target)
        {
            // CreateNew makes the copy fail if the scratch name already exists, and Flush(true)
            // forces the bytes to disk before the file is renamed over the target.
            using (FileStream input = File.OpenRead(source))
            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                output.Flush(true);
            }
        }

        public static void WriteJournal(string path, SafeTransactionState state)
        {
            // The journal is encrypted with DPAPI for the current Windows user plus a fixed
            // entropy string, then Base64-encoded, so only the same user account can read it back.
            byte[] payload = ProtectedData.Protect(Encoding.UTF8.GetBytes(ManifestSerializer.Write(state)), Encoding.UTF8.GetBytes("Ascend signed-patcher journal v2"), DataProtectionScope.CurrentUser);
            ManifestSerializer.WriteFile(path, Convert.ToBase64String(payload));
        }
        private static SafeTransactionState ReadJournal(string path)
        {
            byte[] protectedPayload = Convert.FromBase64String(ManifestSerializer.ReadFile<string>(path));
            // Unprotect throws if the data was altered or belongs to another user, so Recover
            // fails instead of acting on it.
            byte[] payload = ProtectedData.Unprotect(protectedPayload, Encoding.UTF8.GetBytes("Ascend signed-patcher journal v2"), DataProtectionScope.CurrentUser);
            return ManifestSerializer.Read<SafeTransactionState>(Encoding.UTF8.GetString(payload));
        }
        public void Dispose() { operationLock.Dispose(); }
    }
}

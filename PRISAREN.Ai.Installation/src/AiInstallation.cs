/*
 * Installs, verifies and removes a downloaded MCP runtime package and wires it into selected AI
 * agent configurations, keeping all state under one per-user state directory. Each public
 * operation takes an exclusive lock file, lets FileTransaction.Recover finish any interrupted
 * transaction, and reads the JSON receipt that records the package manifest and the files each
 * agent owns. InstallAsync downloads a manifest and a size-checked archive through a
 * caller-supplied request factory and extracts it into a temporary staging folder.
 * CommitVerifiedPackage then moves it into a folder named by the archive hash, and commits the
 * receipt and connection file in one FileTransaction. Replaced or uninstalled packages are listed
 * in retired.json, and CleanupRetired deletes them later, keeping entries whose files are still
 * locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Ai.Installation
{
    public sealed class AiInstallation
    {
        public string StateDirectory { get; }
        public string CompatibilityHash { get; }
        public string EditorVersion { get; }
        public string EditorPath { get; }
        public string TokenPath { get; }
        public string ReceiptPath { get { return Path.Combine(StateDirectory, "installation.json"); } }
        public string ConnectionPath { get { return Path.Combine(StateDirectory, "connection.json"); } }
        /// <summary>
        /// Only checks that the receipt file exists; ReadReceipt is what validates its contents.
        /// </summary>
        public bool IsInstalled { get { return File.Exists(ReceiptPath); } }
        /// <summary>
        /// True while retired.json exists, i.e. some retired package has not been fully removed by
        /// CleanupRetired.
        /// </summary>
        public bool HasPendingCleanup { get { return File.Exists(Path.Combine(StateDirectory, "retired.json")); } }
        private string RetiredPath { get { return Path.Combine(StateDirectory, "retired.json"); } }
        public const string LearnMoreUrl = "https://vendor-site.example/ai";
        /// <summary>
        /// Settable internally so EnsureOtherInstancesClosed can use another probe; an exception
        /// from it is treated as "not a live instance" and that record is skipped.
        /// </summary>
        internal Func<int, PRISAREN.Mcp.Abstractions.ProcessProbeResult> InstanceProcessProbe { get; set; }
            = PRISAREN.Mcp.Abstractions.ProcessProbe.Probe;

        /// <summary>
        /// The state and token locations default to folders under LocalApplicationData when the
        /// optional arguments are null.
        /// </summary>
        public AiInstallation(string editorPath, string contractsPath, string editorVersion,
            string stateDirectory = null, string tokenPath = null)
        {
            EditorPath = Path.GetFullPath(editorPath);
            EditorVersion = editorVersion;
            // Computed from editorPath as passed, not from the normalized EditorPath; receipts and
            // manifests are compared against this value.
            CompatibilityHash = Hashing.Compatibility(editorPath, contractsPath);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            StateDirectory = stateDirectory ?? Path.Combine(appData, "PRISAREN", "ai");
            TokenPath = tokenPath ?? Path.Combine(appData, "PRISAREN", "mcp", "token");
            // Checked at construction, before any state is read or written.
            FileTransaction.RejectLinks(StateDirectory);
        }

        /// <summary>
        /// Packages are stored by archive SHA-256, so two installs of the same archive share one
        /// folder; only a value accepted by PackageManifest.IsHash becomes the folder name.
        /// </summary>
        private string PackageDirectory(PackageManifest manifest)
        {
            if (!PackageManifest.IsHash(manifest.ArchiveSha256)) throw new InvalidDataException("Invalid installed package receipt.");
            return Path.Combine(StateDirectory, "packages", manifest.ArchiveSha256);
        }

        /// <summary>
        /// Creates and restricts the state folder, then opens operation.lock with FileShare.None;
        /// while the caller holds the returned stream, a second open fails with IOException, which
        /// is reported as a concurrent operation.
        /// </summary>
        private IDisposable Lock()
        {
            Directory.CreateDirectory(StateDirectory);
            ProtectDirectory(StateDirectory);
            try
            {
                return new FileStream(Path.Combine(StateDirectory, "operation.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                throw new IOException("Another PRISAREN AI installation operation is in progress. Try again when it finishes.");
            }
        }
        /// <summary>
        /// Returns null when there is no receipt; malformed JSON, a schema other than 1 or an empty
        /// agent list throw InvalidDataException. The ACL is reapplied before the file is read.
        /// </summary>
        public InstallationReceipt ReadReceipt()
        {
            if (!File.Exists(ReceiptPath)) return null;
            ProtectFile(ReceiptPath);
            InstallationReceipt receipt;
            try { receipt = JsonConvert.DeserializeObject<InstallationReceipt>(File.ReadAllText(ReceiptPath)); }
            catch (JsonException)
            {
                throw new InvalidDataException("Invalid PRISAREN AI installation receipt. Restore its backup before changing the installation.");
            }
            if (receipt == null || receipt.SchemaVersion != 1 || receipt.Agents.Count == 0)
            {
                throw new InvalidDataException("Invalid PRISAREN AI installation receipt.");
            }
            // Validated against its own stored hash and version, so only internal consistency is
            // checked here; callers compare the package with this editor themselves.
            receipt.Package.Validate(receipt.Package.CompatibilityHash, receipt.Package.EditorVersion);
            ValidateOwnership(receipt);
            return receipt;
        }

        /// <summary>
        /// Each agent must have one of six known profile ids, and no id may repeat. A "dsh" agent
        /// with PluginFiles is checked as a plugin owning one file per DshPlugin asset. Every other
        /// agent must own exactly one copy of each package file under the skill prefix, with
        /// matching hash and size.
        /// </summary>
        private static void ValidateOwnership(InstallationReceipt receipt)
        {
            var skillOwned = new HashSet<string>(StringComparer.Ordinal);
            // Every non-plugin agent must own exactly this many skill files.
            var skillFiles = receipt.Package.Files.Where(f => f.Path.StartsWith("skills/prisaren-mcp/", StringComparison.Ordinal)).ToArray();
            foreach (var agent in receipt.Agents)
            {
                var profile = agent?.Profile;
                // A "dsh" agent without PluginFiles is validated as an ordinary skill agent.
                var pluginAgent = profile?.Id == "dsh" && agent.PluginFiles != null;
                // Add returning false rejects a duplicate id. SkillDirectory may be empty only for
                // a plugin agent. InstructionPath may be empty, meaning no instruction file, but
                // when set it must be rooted. Because && binds tighter than ||, each pluginAgent
                // clause applies only to its own comparison.
                if (profile == null || !new[] { "codex", "claude", "cursor", "opencode", "agy", "dsh" }.Contains(profile.Id)
                    || !skillOwned.Add(profile.Id) || string.IsNullOrWhiteSpace(profile.Name)
                    || string.IsNullOrWhiteSpace(profile.ConfigPath) || !Path.IsPathRooted(profile.ConfigPath)
                    || profile.SkillDirectory == null
                    || !pluginAgent && (string.IsNullOrWhiteSpace(profile.SkillDirectory) || !Path.IsPathRooted(profile.SkillDirectory))
                    || profile.InstructionPath == null || profile.InstructionPath.Length > 0 && !Path.IsPathRooted(profile.InstructionPath)
                    || agent.SkillFiles.Count != (pluginAgent ? 0 : skillFiles.Length) || string.IsNullOrWhiteSpace(agent.Configuration))
                {
                    throw new InvalidDataException("Invalid PRISAREN AI agent ownership receipt.");
                }
                if (pluginAgent)
                {
                    // A plugin agent owns neither skill nor instruction files, and its plugin
                    // folder must be a rooted path.
                    if (profile.SkillDirectory.Length != 0 || profile.InstructionPath.Length != 0
                        || string.IsNullOrWhiteSpace(profile.PluginDirectory) || !Path.IsPathRooted(profile.PluginDirectory)
                        || agent.PluginFiles.Count != DshPlugin.Assets.Length)
                        throw new InvalidDataException("Invalid PRISAREN AI harness plugin receipt.");
                    // Paths are compared case-insensitively, and each asset must match exactly one
                    // entry with a positive size and a valid hash.
                    foreach (var asset in DshPlugin.Assets)
                    {
                        var path = Path.Combine(profile.PluginDirectory, asset.Replace('/', Path.DirectorySeparatorChar));
                        var matches = agent.PluginFiles.Where(f => f != null && string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)).ToArray();
                        if (matches.Length != 1 || matches[0].Size <= 0 || !PackageManifest.IsHash(matches[0].Sha256))
                            throw new InvalidDataException("Invalid PRISAREN AI harness plugin ownership.");
                    }
                    continue;
                }
                // A non-plugin agent must carry no plugin data at all.
                if (agent.PluginFiles != null || profile.PluginDirectory != null)
                    throw new InvalidDataException("Unexpected PRISAREN AI plugin ownership.");
                foreach (var expected in skillFiles)
                {
                    // For example, "skills/prisaren-mcp/docs/a.md" gives "docs\a.md" on Windows,
                    // which is joined to the skill folder and normalized before lookup.
                    var relative = expected.Path.Substring("skills/prisaren-mcp/".Length).Replace('/', Path.DirectorySeparatorChar);
                    var path = Path.GetFullPath(Path.Combine(profile.SkillDirectory, relative));
                    var owned = agent.SkillFiles.Where(f => f != null && string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (owned.Length != 1 || owned[0].Sha256 != expected.Sha256 || owned[0].Size != expected.Size)
                        throw new InvalidDataException("Invalid PRISAREN AI skill ownership receipt.");
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is installed or when the installed package targets another
        /// compatibility hash or editor version. A missing file, or one whose size or hash differs,
        /// throws. Otherwise it returns the package's runtime subfolder. Every file is rehashed on
        /// each call, and recovery and retired cleanup run first under the lock.
        /// </summary>
        public string VerifiedRuntimeDirectory()
        {
            using (Lock())
            {
                FileTransaction.Recover(StateDirectory);
                CleanupRetired();
                var receipt = ReadReceipt();
                if (receipt == null || receipt.Package.CompatibilityHash != CompatibilityHash || receipt.Package.EditorVersion != EditorVersion) return null;
                string packageDir = PackageDirectory(receipt.Package);
                foreach (var file in receipt.Package.Files)
                {
                    string path = Path.Combine(packageDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                    FileTransaction.RejectLinks(path);
                    if (!File.Exists(path) || new FileInfo(path).Length != file.Size
                        || Hashing.File(path) != file.Sha256)
                        throw new InvalidDataException("The installed PRISAREN MCP package is damaged. Reinstall it from PRISAREN AI.");
                }
                return Path.Combine(packageDir, "runtime");
            }
        }

        /// <summary>
        /// Runs on the thread pool under the lock. The result is the reservation detail when the
        /// URL reservation is missing, otherwise null. The license is checked before the manifest
        /// download, before the archive download and again after extraction. Progress goes: license
        /// 0, download 5 to 75, verify 80, reserve 85, complete 100.
        /// </summary>
        public Task<string> InstallAsync(IReadOnlyList<AgentProfile> agents,
            Func<string, HttpWebRequest> requestFactory, Func<bool> licensed, int port,
            IProgress<InstallProgress> progress, CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                using (Lock())
                {
                    FileTransaction.Recover(StateDirectory);
                    EnsureOtherInstancesClosed();
                    // Checked only after recovery and the open-instance check; an empty selection
                    // or repeated id is rejected.
                    if (agents.Count == 0 || agents.Select(a => a.Id).Distinct().Count() != agents.Count)
                        throw new InvalidOperationException("Select at least one agent, without duplicates.");
                    RequireLicense(licensed);
                    progress?.Report(new InstallProgress("license", 0));
                    // A null target makes Download read JSON into memory, capped at 256 KiB.
                    byte[] raw = Download(requestFactory, "manifest", null, cancellation, progress);
                    PackageManifest manifest;
                    try { manifest = JsonConvert.DeserializeObject<PackageManifest>(Encoding.UTF8.GetString(raw)) ?? throw new InvalidDataException("Empty package manifest."); }
                    catch (JsonException) { throw new InvalidDataException("The license server returned an invalid package manifest."); }
                    manifest.Validate(CompatibilityHash, EditorVersion);
                    cancellation.ThrowIfCancellationRequested();
                    // Staging sits inside the state directory, so CommitVerifiedPackage's
                    // Directory.Move stays on one volume, which Directory.Move needs.
                    string temp = Path.Combine(StateDirectory, "download-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(temp);
                    try
                    {
                        RequireLicense(licensed);
                        string archive = Path.Combine(temp, "package.zip");
                        // The archive must be exactly manifest.ArchiveBytes long.
                        Download(requestFactory, "download", new DownloadTarget(archive, manifest.ArchiveBytes), cancellation, progress);
                        cancellation.ThrowIfCancellationRequested();
                        progress?.Report(new InstallProgress("verify", 80));
                        string staging = Path.Combine(temp, "verified");
                        // CommitVerifiedPackage rehashes every staged file anyway, so the staged
                        // files are checked a second time.
                        manifest.ExtractVerified(archive, staging);
                        RequireLicense(licensed);
                        cancellation.ThrowIfCancellationRequested();
                        progress?.Report(new InstallProgress("reserve", 85));
                        // The reservation result is recorded in the receipt even when its status
                        // is Missing.
                        var reservation = McpUrlReservation.Ensure(McpUrlReservation.UrlPrefixFor(port));
                        CommitVerifiedPackage(agents, manifest, staging, port, reservation);
                        progress?.Report(new InstallProgress("complete", 100));
                        return reservation.Status == McpUrlReservation.ReservationStatus.Missing ? reservation.Detail : null;
                    }
                    finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
                }
            }, cancellation);
        }

        /// <summary>
        /// Takes no lock itself; InstallAsync calls it while holding Lock. Old agent integrations,
        /// new integrations, the retirement of the previous package, the receipt and the connection
        /// file are all staged in one transaction and committed together.
        /// </summary>
        public void CommitVerifiedPackage(IReadOnlyList<AgentProfile> agents,
            PackageManifest manifest, string staging, int port,
            McpUrlReservation.ReservationResult? reservation = null)
        {
            manifest.Validate(CompatibilityHash, EditorVersion);
            // Every manifest file must exist in staging with a matching hash; extra staged files
            // are not looked at.
            foreach (var file in manifest.Files)
            {
                string path = Path.Combine(staging, file.Path.Replace('/', Path.DirectorySeparatorChar));
                FileTransaction.RejectLinks(path);
                if (!File.Exists(path) || Hashing.File(path) != file.Sha256)
                    throw new InvalidDataException("Unverified package files.");
            }
            string packageDir = PackageDirectory(manifest);
            FileTransaction.RejectLinks(packageDir);
            var transaction = new FileTransaction(StateDirectory);
            var existing = ReadReceipt();
            // Old integrations are removed first, so an agent dropped from the new selection loses
            // its configuration in the same commit.
            if (existing != null) foreach (var agent in existing.Agents) AgentIntegration.Remove(transaction, agent);
            // Reuses the existing token, or creates one, so agent configurations keep the same
            // value across reinstalls.
            string token = GetToken();
            var installationReceipt = new InstallationReceipt
            {
                EditorPath = EditorPath, Package = manifest,
                McpUrlPrefix = McpUrlReservation.UrlPrefixFor(port),
                McpReservation = reservation?.Status.ToString(), McpReservationDetail = reservation?.Detail
            };
            foreach (var profile in agents)
            {
                var owned = AgentIntegration.Install(transaction, profile, staging, manifest, token, port, ConnectionPath);
                // Directories created by an earlier installation stay owned only while they still
                // contain a file or path owned by this agent.
                var createdSkill = existing?.Agents.SingleOrDefault(a => a.Profile.Id == profile.Id)?.CreatedDirectories;
                // The owned file paths plus the agent's config and instruction paths; empty
                // entries are dropped.
                var paths = owned.SkillFiles.Concat(owned.PluginFiles ?? Enumerable.Empty<PackageFile>()).Select(f => f.Path)
                    .Concat(new[] { profile.ConfigPath, profile.InstructionPath }).Where(p => p.Length > 0).ToArray();
                // A directory created earlier is kept only if some owned path lies strictly below
                // it. For example, "C:\a\x" is kept for "C:\a\x\SKILL.md", while the appended
                // separator stops "C:\a\xy\f" from matching.
                if (createdSkill != null) owned.CreatedDirectories = (owned.CreatedDirectories ?? Enumerable.Empty<string>()).Concat(
                    createdSkill.Where(d => paths.Any(p => {
                        string full = Path.GetFullPath(p);
                        string owner = Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar);
                        return full.StartsWith(owner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                    }))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                installationReceipt.Agents.Add(owned);
            }
            // The verified package ID is the SHA-256 of the immutable archive. Owned-file cleanup
            // therefore cannot disturb a version that may be referenced by another editor/agent.
            bool createdPackage = false;
            // The new package is first listed as retired, in its own committed transaction. If the
            // main commit then fails, a later CleanupRetired can delete the orphaned folder. Once
            // the receipt commits, CleanupRetired finds it active and drops it from the list
            // without deleting it.
            if (!Directory.Exists(packageDir))
            {
                var retirement = new FileTransaction(StateDirectory);
                Retire(retirement, manifest);
                retirement.Commit();
                Directory.CreateDirectory(Path.GetDirectoryName(packageDir));
                Directory.Move(staging, packageDir);
                createdPackage = true;
            }
            else foreach (var file in manifest.Files)
                    if (Hashing.File(Path.Combine(packageDir, file.Path.Replace('/', Path.DirectorySeparatorChar))) != file.Sha256)
                        throw new InvalidDataException("The existing immutable package was modified; restart PRISAREN and remove it before reinstalling.");
            try
            {
                // The previous package is retired only when it differs; reinstalling the same
                // archive keeps its folder.
                if (existing != null && existing.Package.ArchiveSha256 != manifest.ArchiveSha256) Retire(transaction, existing.Package);
                transaction.Text(ReceiptPath, JsonConvert.SerializeObject(installationReceipt, Formatting.Indented));
                transaction.Text(ConnectionPath, DshPlugin.Connection(manifest, packageDir, TokenPath, port));
                transaction.Commit();
            }
            catch
            {
                // A newly moved package folder is deleted only when no transaction.json is left in
                // the state directory; otherwise it stays, and it is still listed in retired.json.
                if (createdPackage && !File.Exists(Path.Combine(StateDirectory, "transaction.json"))) Directory.Delete(packageDir, true);
                throw;
            }
            // The ACLs are applied after the commit, to the files the transaction wrote.
            ProtectFile(ReceiptPath); ProtectFile(ConnectionPath);
        }

        /// <summary>
        /// Returns null when nothing is installed, after still running retired cleanup. Otherwise
        /// it returns the detail from removing the URL reservation.
        /// </summary>
        public string Uninstall()
        {
            using (Lock())
            {
                FileTransaction.Recover(StateDirectory);
                EnsureOtherInstancesClosed();
                var receipt = ReadReceipt();
                if (receipt == null) { CleanupRetired(); return null; }
                var transaction = new FileTransaction(StateDirectory);
                // Agent removals, the package retirement and the deletion of both state files are
                // committed together, so a failure leaves the receipt describing the old state.
                foreach (var agent in receipt.Agents) AgentIntegration.Remove(transaction, agent);
                Retire(transaction, receipt.Package);
                transaction.Set(ReceiptPath, null); transaction.Set(ConnectionPath, null);
                transaction.Commit();
                // Package deletion is attempted only after the retirement/receipt transaction
                // commits; files still in use stay listed as retired for a later cleanup.
                CleanupRetired();
                // A receipt without a stored prefix falls back to the prefix for port 7391.
                return McpUrlReservation.Remove(receipt.McpUrlPrefix ?? McpUrlReservation.UrlPrefixFor(7391)).Detail;
            }
        }

        /// <summary>
        /// Only stages the rewrite; nothing is deleted here. Manifests are kept unique by archive
        /// hash, so retiring the same package twice lists it once.
        /// </summary>
        private void Retire(FileTransaction transaction, PackageManifest manifest)
        {
            var retired = File.Exists(RetiredPath)
                ? JsonConvert.DeserializeObject<List<PackageManifest>>(File.ReadAllText(RetiredPath)) : new List<PackageManifest>();
            if (retired.All(m => m.ArchiveSha256 != manifest.ArchiveSha256)) retired.Add(manifest);
            transaction.Text(RetiredPath, JsonConvert.SerializeObject(retired));
        }

        /// <summary>
        /// Works through every retired manifest. The active package is dropped from the list
        /// without being touched. Packages whose files all deleted or were already gone have their
        /// emptied folders pruned. Packages with a locked file stay listed, and the shortened list
        /// is written back at the end.
        /// </summary>
        private void CleanupRetired()
        {
            if (!File.Exists(RetiredPath)) return;
            var retired = JsonConvert.DeserializeObject<List<PackageManifest>>(File.ReadAllText(RetiredPath))
                ?? throw new InvalidDataException("Invalid package cleanup receipt.");
            string active = ReadReceipt()?.Package.ArchiveSha256;
            var remaining = new List<PackageManifest>();
            foreach (var manifest in retired)
            {
                // Validated with its own values so the paths built below come from a checked
                // manifest before anything is deleted.
                manifest.Validate(manifest.CompatibilityHash, manifest.EditorVersion);
                if (manifest.ArchiveSha256 == active) continue;
                bool waiting = false;
                string packageDir = PackageDirectory(manifest);
                foreach (var file in manifest.Files)
                {
                    string path = Path.Combine(packageDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                    FileTransaction.RejectLinks(path);
                    if (!File.Exists(path)) continue;
                    // A file whose hash changed stops the whole cleanup, and retired.json is left
                    // as it was.
                    if (Hashing.File(path) != file.Sha256) throw new IOException("An edited package file was preserved: " + path);
                    // A locked or denied file marks the package as waiting, but its other files
                    // are still deleted on this pass.
                    try { File.Delete(path); } catch (IOException) { waiting = true; } catch (UnauthorizedAccessException) { waiting = true; }
                }
                if (waiting) remaining.Add(manifest);
                else if (Directory.Exists(packageDir))
                {
                    // Only directories containing a manifest file can be in the set; therefore removing
                    // those unique parents cannot delete unrelated user content. Parent pruning is depth
                    // sorted and stops at the first non-empty folder.
                    var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Collects each ancestor folder between a file and the package folder. For
                    // file "runtime/bin/x.dll" under package folder P, it adds P\runtime\bin and
                    // then P\runtime, and stops at P because P's path is not longer than
                    // packageDir.
                    foreach (var file in manifest.Files) for (string p = Path.GetDirectoryName(Path.Combine(packageDir, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                        p != null && p.Length > packageDir.Length; p = Path.GetDirectoryName(p)) directories.Add(p);
                    // Longest paths go first, so children are removed before their parents; a
                    // folder that still has entries is skipped.
                    foreach (var directory in directories.OrderByDescending(p => p.Length))
                    {
                        FileTransaction.RejectLinks(directory);
                        if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
                    }
                    // The package folder itself is removed only when empty.
                    if (!Directory.EnumerateFileSystemEntries(packageDir).Any()) Directory.Delete(packageDir);
                }
            }
            // Passes null when nothing remains to clean up.
            FileTransaction.AtomicWrite(RetiredPath, remaining.Count == 0 ? null : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(remaining)));
        }

        /// <summary>
        /// An existing token is read as ASCII and trimmed, and must be 32 to 256 letters, digits,
        /// '-' or '_'; otherwise it throws and leaves the file as it is. A new token is 32 random
        /// bytes in URL-safe base64 without padding: 44 characters minus one '=' gives 43, which
        /// passes the same check.
        /// </summary>
        private string GetToken()
        {
            FileTransaction.RejectLinks(TokenPath);
            string path = PRISAREN.Mcp.PrisarenLongPath.ForIo(TokenPath);
            if (File.Exists(path))
            {
                ProtectFile(path);
                string value = File.ReadAllText(path, Encoding.ASCII).Trim();
                if (value.Length < 32 || value.Length > 256 || value.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
                    throw new InvalidDataException("The existing PRISAREN MCP token is invalid. It was preserved.");
                return value;
            }
            Directory.CreateDirectory(PRISAREN.Mcp.PrisarenLongPath.ForIo(Path.GetDirectoryName(TokenPath)));
            ProtectDirectory(Path.GetDirectoryName(TokenPath));
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            string token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            byte[] data = Encoding.ASCII.GetBytes(token);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows the empty file is created with CreateNew and restricted before the
                // token is written, so the token is never stored under inherited permissions.
                // CreateNew throws if the file appeared after the Exists check.
                using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                new FileInfo(path).SetAccessControl(TokenSecurity());
            }
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(data, 0, data.Length);
                // Flush(true) also flushes the OS buffers, so the token is on disk before it goes
                // into agent configurations.
                file.Flush(true);
            }
            return token;
        }

        /// <summary>
        /// Makes the current user the owner and sole holder of a full-control rule; it is also used
        /// for the receipt and connection file.
        /// </summary>
        private static FileSecurity TokenSecurity()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                var user = identity.User ?? throw new InvalidOperationException("No Windows user identity.");
                var security = new FileSecurity();
                security.SetOwner(user);
                // Drop inherited ACEs so that only the current user can access the protected file.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
                    AccessControlType.Allow));
                return security;
            }
        }

        /// <summary>
        /// Does nothing off Windows.
        /// </summary>
        private static void ProtectFile(string path)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                new FileInfo(PRISAREN.Mcp.PrisarenLongPath.ForIo(path)).SetAccessControl(TokenSecurity());
            }
        }

        /// <summary>
        /// Inheritance flags make files and subfolders created later get the same single-user rule.
        /// </summary>
        private static void ProtectDirectory(string path)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                var user = identity.User ?? throw new InvalidOperationException("No Windows user identity.");
                var security = new DirectorySecurity();
                security.SetOwner(user);
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                new DirectoryInfo(PRISAREN.Mcp.PrisarenLongPath.ForIo(path)).SetAccessControl(security);
            }
        }

        /// <summary>
        /// A null target means an in-memory JSON manifest; a non-null one names the archive file
        /// and its exact expected length.
        /// </summary>
        private sealed class DownloadTarget
        {
            public string Path;
            public long Length;

            public DownloadTarget(string path, long length)
            {
                Path = path;
                Length = length;
            }
        }

        private static void RequireLicense(Func<bool> licensed)
        {
            if (!licensed()) throw new UnauthorizedAccessException("The PRISAREN AI license is not active. Visit vendor-site.example/ai.");
        }

        /// <summary>
        /// The factory gets CompatibilityHash + "|" + phase, for example "&lt;hash&gt;|download".
        /// Content types are compared without parameters, so "application/json; charset=utf-8"
        /// matches. An unknown ContentLength of -1 passes for the manifest, but an archive must
        /// announce its exact length. Progress for an archive of 1,000,000 bytes after 500,000 read
        /// is 5 + 70 * 500000 / 1000000 = 40; manifest progress stays at 5.
        /// </summary>
        private byte[] Download(Func<string, HttpWebRequest> factory, string phase, DownloadTarget target, CancellationToken cancellation, IProgress<InstallProgress> progress)
        {
            cancellation.ThrowIfCancellationRequested();
            HttpWebRequest request = factory(CompatibilityHash + "|" + phase)
                ?? throw new IOException("Could not create the licensed PRISAREN AI request.");
            // On cancellation the request is aborted, or the response closed once one exists; the
            // exceptions this causes are turned into OperationCanceledException by the first
            // catch.
            using (cancellation.Register(request.Abort))
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (cancellation.Register(response.Close))
                {
                    string expectedType = target == null ? "application/json" : "application/zip";
                    if (!response.ContentType.Split(';')[0].Trim().Equals(expectedType, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The license server does not support this PRISAREN AI request or rejected authentication.");
                    long maxLength = target == null ? 256L * 1024L : target.Length;
                    if (response.ContentLength > maxLength || (target != null && response.ContentLength != target.Length))
                        throw new InvalidDataException("Unexpected package download length.");
                    using (var stream = response.GetResponseStream())
                    using (Stream output = target == null ? new MemoryStream() : (Stream)new FileStream(target.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            total += read;
                            if (total > maxLength) throw new InvalidDataException("PRISAREN AI download exceeds its size limit.");
                            output.Write(buffer, 0, read);
                            if (progress != null) progress.Report(new InstallProgress("download", target == null ? 5 : 5 + (int)(70 * total / maxLength)));
                        }
                        // A stream that ends early is reported as interrupted instead of being
                        // left as a short archive.
                        if (target != null && total != target.Length) throw new EndOfStreamException("The PRISAREN AI download was interrupted.");
                        return target == null ? ((MemoryStream)output).ToArray() : Array.Empty<byte>();
                    }
                }
            }
            catch (Exception exception) when (cancellation.IsCancellationRequested
                && (exception is IOException || exception is ObjectDisposedException || exception is WebException))
            {
                throw new OperationCanceledException(cancellation);
            }
            catch (WebException ex)
            {
                cancellation.ThrowIfCancellationRequested();
                using (var response = ex.Response as HttpWebResponse)
                {
                    if (response != null && response.StatusCode == HttpStatusCode.Forbidden)
                        throw new UnauthorizedAccessException("The server denied PRISAREN AI access. Refresh the license or visit vendor-site.example/ai.");
                    if (response != null && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Conflict))
                        throw new IOException("No compatible PRISAREN MCP package is published for this editor build yet.");
                    throw new IOException("PRISAREN AI download failed. Check the connection and retry.", ex);
                }
            }
        }

        /// <summary>
        /// Scans the *.json instance records in an "instances" folder next to the token file.
        /// Unreadable records, records without a positive pid, this process and failed probes are
        /// skipped. A Live or Provenless verdict from ProcessProbe.JudgeRecord throws; any other
        /// verdict is ignored.
        /// </summary>
        private void EnsureOtherInstancesClosed()
        {
            string directory = Path.Combine(Path.GetDirectoryName(TokenPath), "instances");
            if (!Directory.Exists(directory)) return;
            using (Process self = Process.GetCurrentProcess())
            foreach (string file in Directory.GetFiles(directory, "*.json"))
            {
                JObject record;
                try
                {
                    // DateParseHandling.None keeps timestamps as strings, so ReadRecordTime parses
                    // them itself with the invariant culture.
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(File.ReadAllText(file)))
                    { DateParseHandling = DateParseHandling.None })
                        record = JObject.Load(reader);
                }
                catch (Exception exception) when (exception is JsonException || exception is IOException || exception is UnauthorizedAccessException)
                {
                    // A malformed record was never launchable and carries no process identity.
                    continue;
                }
                // A missing or null "pid" casts to null and the record is skipped.
                int? pid = (int?)record["pid"];
                if (pid == null || pid.Value <= 0 || pid.Value == self.Id) continue;

                PRISAREN.Mcp.Abstractions.ProcessProbeResult probe;
                try { probe = InstanceProcessProbe(pid.Value); }
                catch (Exception) { continue; }                 // Indeterminate: not our live instance.

                var verdict = PRISAREN.Mcp.Abstractions.ProcessProbe.JudgeRecord(probe,
                    ReadRecordTime(record["process_started_at"]),
                    ReadRecordTime(record["started_at"]),
                    (string)record["exe"]);
                if (verdict == PRISAREN.Mcp.Abstractions.InstanceRecordVerdict.Provenless
                    || verdict == PRISAREN.Mcp.Abstractions.InstanceRecordVerdict.Live)
                {
                    throw new IOException("Close other PRISAREN windows before changing PRISAREN MCP installation.");
                }
            }
        }

        /// <summary>
        /// Returns null for a missing or unparsable value; the round-trip style keeps the offset
        /// written in the record.
        /// </summary>
        private static DateTimeOffset? ReadRecordTime(JToken field)
        {
            return DateTimeOffset.TryParse((string)field, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var value) ? (DateTimeOffset?)value : null;
        }
    }
}

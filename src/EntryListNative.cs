using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelteVia.Services
{
    /// <summary>
    /// The entry list's native cars: folders the installer makes, one car each, with its own
    /// sound bank inside. Careful never to touch a folder we did not make or a source car.
    /// </summary>
    public static class EntryListNative
    {
        /// <summary>The folder name prefix every native car gets.</summary>
        public const string FolderPrefix = "nhel_";

        /// <summary>
        /// These dot prefixes fail IsPlainSegment, so no manifest folder can ever name a scratch
        /// dir, and CleanupLeftovers can delete them freely.
        /// </summary>
        public const string StagePrefix = ".nhel-stage-";
        public const string OldPrefix = ".nhel-old-";
        public const string DownloadPrefix = ".nhel-dl-";

        /// <summary>
        /// Why this plan refuses to write a car into <paramref name="carsRoot"/>, or <c>null</c>
        /// when it is fine. The invariants are deliberately crude — substring and path checks, no
        /// regex.
        /// </summary>
        public static string? Validate(EntryListClient.Car car, string carsRoot,
            IReadOnlyCollection<string> protectedCarIds)
        {
            var native = car.Native!;
            var folder = native.Folder;

            // Runs before any Path.Combine, so the folder cannot reach outside carsRoot.
            if (!IsPlainSegment(folder))
                return $"native folder '{folder}' is not a plain folder name";
            // The slot car is the server's own.
            if (string.Equals(folder, "evnovia_server_slot", StringComparison.OrdinalIgnoreCase))
                return "native folder is the slot car";
            // A pack may not build a native car on top of one of its own source cars.
            if (protectedCarIds.Contains(folder, StringComparer.OrdinalIgnoreCase))
                return $"native folder '{folder}' is a source car of this pack";

            // Without both values the archive can be neither fetched nor checked.
            if (string.IsNullOrEmpty(native.DownloadUrl) || string.IsNullOrEmpty(native.Sha256))
                return "native entry has no download_url/sha256";

            // An entry without its own bank is not a native car at all.
            var sound = native.Sound;
            if (sound == null || string.IsNullOrEmpty(sound.Sha256) || string.IsNullOrEmpty(sound.DownloadUrl))
                return "native entry has no sound sha256/download_url";
            // An empty sound file is allowed; SoundRelativePath then falls back to
            // sfx/{folder}.bank.
            if (!string.IsNullOrEmpty(sound.File) && !IsSafeRelativeFile(sound.File))
                return $"sound file '{sound.File}' escapes the car folder";

            // Validation only: the unprefixed, unmarked folder is refused, never touched.
            var target = Path.Combine(carsRoot, folder);
            // A pre-existing folder we did not create is somebody's real setup. A prefixed one is
            // ours even if the marker is corrupt — the next swap replaces it wholesale.
            if (!folder.StartsWith(FolderPrefix, StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(target)
                && EntryListNativeMarker.Read(target) == null)
                return $"'{folder}' already exists and was not installed by EvnoVia";
            return null;
        }

        /// <summary>
        /// Where the native car's sound bank lives relative to its folder — the entry's own
        /// sound file, or sfx/{folder}.bank when it names none.
        /// </summary>
        public static string SoundRelativePath(EntryListClient.NativeCar n)
        {
            var rel = n.Sound?.File;
            // Manifest paths use '/', and this becomes a Windows path, for example
            // "sfx/nhel_x.bank" -> "sfx\nhel_x.bank".
            return (string.IsNullOrEmpty(rel) ? "sfx/" + n.Folder + ".bank" : rel!)
                .Replace('/', '\\');
        }

        /// <summary>
        /// A missing or negative file_size counts as 0, so byte totals never go negative.
        /// </summary>
        public static long BankSize(EntryListClient.NativeCar n) => Math.Max(0L, n.Sound?.FileSize ?? 0L);

        /// <summary>One bank this computer already holds for a native car, with why we trust the copy.</summary>
        public sealed record LocalBank(string? Path, string Reason);

        /// <summary>
        /// The best bank this computer holds for a native car; when there is none, a bank with a
        /// null path whose reason says why each candidate lost.
        /// </summary>
        public static LocalBank FindLocalBank(string carsRoot, EntryListClient.NativeCar n,
            EntryListHashCache cache)
        {
            var reasons = new List<string>();
            // Candidates arrive best first, so the first match wins; the lazy enumeration still
            // fills reasons for each loser.
            var best = LocalBankCandidates(carsRoot, n, cache, reasons).FirstOrDefault();
            if (best != null) return new LocalBank(best.Path, best.Reason);
            return new LocalBank(null, reasons.Count == 0 ? "no local bank" : string.Join("; ", reasons));
        }

        /// <summary>
        /// Every bank this computer holds for the entry's sound, best first. A copy that fails a
        /// check is not a candidate but a named reason in <paramref name="reasons"/>.
        /// </summary>
        public static List<LocalBank> LocalBankCandidates(string carsRoot, EntryListClient.NativeCar n,
            EntryListHashCache cache, List<string> reasons)
        {
            var sound = n.Sound!;
            var found = new List<LocalBank>();
            foreach (var p in BankCandidates(carsRoot, n, reasons))
            {
                var rel = Rel(carsRoot, p);
                // The candidate was seen by File.Exists moments earlier; a file removed in between
                // throws here.
                var len = new FileInfo(p).Length;
                // A file_size of 0 or less skips the size test, leaving only the hash to decide.
                if (sound.FileSize > 0 && len != sound.FileSize)
                {
                    reasons.Add($"{rel} size {len} != {sound.FileSize}");
                    continue;
                }

                var sha = MarkerSoundSha(carsRoot, n, p) ?? cache.TryGetKnown(p);
                // No known hash: the copy is still offered, since CopyVerifiedAsync hashes while
                // copying and drops a mismatch.
                if (sha == null)
                    found.Add(new LocalBank(p, $"size match {rel}, sha256 checked on copy"));
                else if (string.Equals(sha, sound.Sha256, StringComparison.OrdinalIgnoreCase))
                    found.Add(new LocalBank(p, $"match {rel}"));
                else
                    reasons.Add($"{rel} sha256 differs");
            }
            return found;
        }

        /// <summary>
        /// Bank files worth checking for the entry's sound, best first: the native car's own
        /// bank, then its source car's sfx/.
        /// </summary>
        private static IEnumerable<string> BankCandidates(
            string carsRoot, EntryListClient.NativeCar n, List<string> reasons)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var own = Path.Combine(carsRoot, n.Folder, SoundRelativePath(n));
            // The native car's own bank comes first: its marker may vouch for it without hashing.
            if (File.Exists(own) && seen.Add(own)) yield return own;

            var src = n.Sound!.SourceCarId;
            // A null or empty source id gives no candidate and no reason; only a non-empty bad one
            // is reported.
            if (IsPlainSegment(src))
            {
                var dir = Path.Combine(carsRoot, src, "sfx");
                // With no {src}.bank in place, a sole other bank in sfx/ is the fallback.
                var named = Path.Combine(dir, src + ".bank");
                if (File.Exists(named) && seen.Add(named)) yield return named;
                else if (Directory.Exists(dir))
                {
                    // A directory with several banks offers no single candidate worth proving against.
                    var banks = Directory.GetFiles(dir, "*.bank");
                    if (banks.Length == 1 && seen.Add(banks[0])) yield return banks[0];
                    else if (banks.Length > 1)
                        reasons.Add($"{src}/sfx has {banks.Length} banks and no {src}.bank");
                }
                else reasons.Add($"source car {src} not installed");
            }
            else if (!string.IsNullOrEmpty(src))
                reasons.Add($"source_car_id '{src}' is not a plain folder name");
        }

        /// <summary>
        /// The sound.sha256 the *native* marker records for this exact file — but only while the
        /// file's size and mtime still equal the ones that marker recorded.
        /// </summary>
        private static string? MarkerSoundSha(string carsRoot, EntryListClient.NativeCar n, string candidate)
        {
            var target = Path.Combine(carsRoot, n.Folder);
            // Only the native car's own bank is covered by its marker; a source car's bank gets
            // null here.
            if (!string.Equals(candidate, Path.Combine(target, SoundRelativePath(n)),
                    StringComparison.OrdinalIgnoreCase)) return null;
            var m = EntryListNativeMarker.Read(target);
            var sha = m?.SoundSha256;
            if (string.IsNullOrEmpty(sha)) return null;
            var fi = new FileInfo(candidate);
            // Any write since the marker changes size or mtime and voids the recorded hash.
            return m!.SoundSize == fi.Length && m.SoundMtime == fi.LastWriteTimeUtc.Ticks ? sha : null;
        }

        /// <summary>
        /// Where a native car stands in this installation, cheapest check first: a marker whose
        /// three digests match and whose stored size and mtime still equal the bank's own is
        /// trusted without reading the bank; otherwise the bank is hashed.
        /// </summary>
        public static CarInstallState Classify(string carDir, EntryListClient.NativeCar n, EntryListHashCache cache)
        {
            var m = EntryListNativeMarker.Read(carDir);
            // Missing also covers an unreadable marker, since Read returns null for it.
            if (m == null) return CarInstallState.Missing;

            // The version compares exactly, while the digests ignore case, as the hex may be in
            // either case.
            if (!string.Equals(m.Sha256, n.Sha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(m.Version, n.Version, StringComparison.Ordinal)
                || !string.Equals(m.SoundSha256, n.Sound!.Sha256, StringComparison.OrdinalIgnoreCase))
                return CarInstallState.Outdated;

            var bank = Path.Combine(carDir, SoundRelativePath(n));
            // Digests agree but the bank is gone or the wrong size, so the folder is broken rather
            // than outdated.
            if (!File.Exists(bank)) return CarInstallState.Broken;
            var fi = new FileInfo(bank);
            if (n.Sound.FileSize > 0 && fi.Length != n.Sound.FileSize) return CarInstallState.Broken;

            // The hashless proof: the marker's own words about *this* file.
            if (m.SoundSize == fi.Length && m.SoundMtime == fi.LastWriteTimeUtc.Ticks)
                return CarInstallState.Current;

            // Slow path: hashes the whole bank through the cache; a read failure counts as broken.
            try
            {
                return string.Equals(cache.GetSha256(bank), n.Sound.Sha256, StringComparison.OrdinalIgnoreCase)
                    ? CarInstallState.Current : CarInstallState.Broken;
            }
            catch (IOException) { return CarInstallState.Broken; }
        }

        /// <summary>Drops staging/backup/download leftovers a killed run may have left behind.</summary>
        public static void CleanupLeftovers(string carsRoot)
        {
            if (!Directory.Exists(carsRoot)) return;
            // The wildcard is narrow already; the prefix checks below keep any other dot folder
            // out of reach.
            foreach (var d in Directory.EnumerateDirectories(carsRoot, ".nhel-*"))
            {
                var name = Path.GetFileName(d);
                // The download scratch folder is included.
                if (!(name.StartsWith(StagePrefix, StringComparison.Ordinal)
                      || name.StartsWith(OldPrefix, StringComparison.Ordinal)
                      || name.StartsWith(DownloadPrefix, StringComparison.Ordinal))) continue;
                try
                {
                    // Recursive delete: anything under these prefixes is only ever installer
                    // scratch.
                    Directory.Delete(d, true);
                    EntryListLog.Write($"cleanup: removed leftover cars/{name}");
                }
                catch (Exception ex) { EntryListLog.Write($"cleanup: could not remove cars/{name} ({ex.Message})"); }
            }
        }

        // --- shape checks ---

        /// <summary>A bare folder name: no separator, no rooting, no traversal, nothing Windows
        /// would trim or reinterpret.</summary>
        public static bool IsPlainSegment(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Names with outer whitespace are refused, since Windows drops trailing spaces and
            // dots.
            if (name != name.Trim() || name == "." || name == "..") return false;
            // A leading dot is refused, which also keeps install and scratch folders apart.
            if (name.StartsWith('.') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            // GetInvalidFileNameChars differs by platform, so the separators and colon are checked
            // outright.
            return name.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
        }

        /// <summary>A relative path built only from plain segments — what the manifest's
        /// `sound_file` is checked against before anything is joined onto a folder.</summary>
        private static bool IsSafeRelativeFile(string rel)
        {
            // Empty segments from "a//b", a leading slash or a trailing slash fail IsPlainSegment,
            // so rooted paths are refused.
            var parts = rel.Replace('\\', '/').Split('/');
            return parts.Length > 0 && parts.All(IsPlainSegment);
        }

        /// <summary>Car-folder-relative path, '/'-separated — for traces only.</summary>
        internal static string Rel(string carsRoot, string path)
            => Path.GetRelativePath(carsRoot, path).Replace('\\', '/');
    }
    /// <summary>
    /// Installs one native car: archive into a throwaway staging folder, the bank, the marker,
    /// then a rename-swap into place, so a half-made car never sits where the server looks.
    /// </summary>
    public static class EntryListNativeInstaller
    {
        /// <summary>1 MiB read/write buffer.</summary>
        private const int CopyBufferBytes = 1 << 20;

        /// <summary>Copies a local bank into its destination while hashing it; the copy is kept
        /// only when the hash matches <paramref name="expectedSha256"/>.</summary>
        public static async Task<bool> CopyVerifiedAsync(string source, string dest, string expectedSha256,
            EntryListHashCache? cache, CancellationToken ct)
        {
            // The copy writes to .part first, so a partial or mismatched copy never sits at dest.
            var part = dest + ".part";
            string sha;
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                CopyBufferBytes, FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None,
                CopyBufferBytes, FileOptions.Asynchronous))
            using (var hash = System.Security.Cryptography.IncrementalHash
                .CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var buf = new byte[CopyBufferBytes];
                int n;
                while ((n = await input.ReadAsync(buf, ct)) > 0)
                {
                    hash.AppendData(buf, 0, n);
                    await output.WriteAsync(buf.AsMemory(0, n), ct);
                }
                // Lowercase hex, to match the lowercased digests in the markers.
                sha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
            // The hash is of the source, so it is cached even when it mismatches; the next plan
            // then reports that copy as differing.
            cache?.Remember(source, sha);
            if (!string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                return false;
            }
            // Overwrites dest only after the hash matched.
            File.Move(part, dest, true);
            return true;
        }


        /// <summary>Installs a native car from its archive and bank on a worker thread.</summary>
        public static Task InstallAsync(EntryListClient.Car car, string zipPath, string bankPath,
            string soundSource, string carsRoot, Action<InstallActions.InstallProgress>? onProgress,
            CancellationToken ct = default)
            => Task.Run(() => Install(car, zipPath, bankPath, soundSource, carsRoot, onProgress, ct), ct);

        private static void Install(EntryListClient.Car car, string zipPath, string bankPath,
            string soundSource, string carsRoot, Action<InstallActions.InstallProgress>? onProgress,
            CancellationToken ct)
        {
            var native = car.Native ?? throw new EntryListInstallException($"{car.CarId}: not native.", "verify");
            var folder = native.Folder;
            var final = Path.Combine(carsRoot, folder);
            // Checked again even after Validate, since the install must not write outside carsRoot
            // whatever calls it.
            if (!EntryListNative.IsPlainSegment(folder) || !ContentVerifier.IsInsideDirectory(final, carsRoot))
                throw new EntryListInstallException($"{car.CarId}: unsafe native folder.", "verify");

            // A fresh GUID per run, so concurrent or killed runs never share staging.
            var staging = Path.Combine(carsRoot,
                $"{EntryListNative.StagePrefix}{Guid.NewGuid():N}");
            try
            {
                Directory.CreateDirectory(staging);
                EntryListInstaller.ExtractInto(folder, zipPath, staging, onProgress, ct);
                // Anything without data/ or data.acd at the root is refused before the swap can
                // replace a working car.
                if (!Directory.Exists(Path.Combine(staging, "data"))
                    && !File.Exists(Path.Combine(staging, "data.acd")))
                    throw new EntryListInstallException($"{folder}: archive has no data/ or data.acd at its root.", "verify");

                // The bank goes in after the archive; the marker records the pair.
                var bankDest = Path.Combine(staging, EntryListNative.SoundRelativePath(native));
                // The sound path is checked against staging as well, as a second guard on top of
                // Validate.
                if (!ContentVerifier.IsInsideDirectory(bankDest, staging))
                    throw new EntryListInstallException($"{folder}: unsafe sound file path.", "verify");
                Directory.CreateDirectory(Path.GetDirectoryName(bankDest)!);
                // The bank is moved, not copied: bankPath is gone after this and lives in the car
                // folder.
                File.Move(bankPath, bankDest, true);

                // Size and mtime are read after the move, so the marker matches the file exactly
                // as installed.
                var bankFi = new FileInfo(bankDest);
                EntryListNativeMarker.Write(staging, new EntryListNativeMarker
                {
                    CarId = car.CarId,
                    Folder = folder,
                    Version = native.Version,
                    Sha256 = native.Sha256?.ToLowerInvariant(),
                    SoundSha256 = native.Sound!.Sha256?.ToLowerInvariant(),
                    SoundSource = soundSource,
                    InstalledAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    SoundSize = bankFi.Length,
                    SoundMtime = bankFi.LastWriteTimeUtc.Ticks,
                });

                var backup = Path.Combine(carsRoot, $"{EntryListNative.OldPrefix}{Guid.NewGuid():N}");
                // The swap is the last step, so the marker and bank are already inside when the
                // folder appears.
                EntryListInstaller.Swap(staging, final, backup);
                EntryListLog.Write($"{folder}: marker written + swapped into {final}");
            }
            finally
            {
                // After a good swap staging no longer exists; after a failure it is deleted here.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                catch { /* swap may have moved it; nothing to clean */ }
            }
        }
    }
}

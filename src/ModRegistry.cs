using System.IO;
using System.Text.Json;

namespace WelteVia.Services;

/// <summary>
/// The single source of truth for what the launcher has placed into Assetto Corsa.
///
/// Everything is written to the game tree ourselves (see ModInstaller). The registry
/// records *which* relative paths each install owns so it can be removed cleanly, and —
/// crucially — so the launcher can show things it did NOT install without touching them.
/// </summary>
public static class ModRegistry
{
    private const int PreviewWidth = 480;

    public sealed record Backup(string Path, string BackupPath);

    public sealed class ModRecord
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "pack";
        public string InstalledAt { get; set; } = "";
        public List<string> Paths { get; set; } = new();   // relative to AC root (copied installs only)

        /// Labels shown in the UI — what the user thinks they get, not the mechanical paths.
        public List<string> Display { get; set; } = new();
        /// Files we moved aside before installing (e.g. a Kunos track we replaced). Put back on remove.
        public List<Backup> Backups { get; set; } = new();
        public int FileCount { get; set; }
    }

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductIdentity.LocalDataDirectoryName);
    private static string RegistryPath => Path.Combine(Dir, "mods.json");

    public static string BackupRoot
    {
        get
        {
            var ac = AcPaths.FindAcInstallPath();
            // Backups go inside the AC tree when it can be found, and under local app data
            // otherwise, so the value can change between calls if detection changes.
            return !string.IsNullOrEmpty(ac)
                ? Path.Combine(ac, ".evnovia-mod-backups")
                : Path.Combine(Dir, "mod-backups");
        }
    }

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static List<ModRecord> Load(bool forWrite = false)
    {
        lock (Gate)
        {
            try
            {
                // A missing file yields an empty list. An unreadable or malformed one does too for
                // readers, but Add and Remove get the error: their Save would overwrite every
                // record they could not read.
                if (File.Exists(RegistryPath))
                    return JsonSerializer.Deserialize<List<ModRecord>>(File.ReadAllText(RegistryPath), JsonOpts) ?? new();
            }
            catch (Exception ex) when (!forWrite) { System.Diagnostics.Trace.WriteLine("[mods] load failed: " + ex.Message); }
            return new();
        }
    }

    /// <summary>
    /// Callers must already hold Gate, since the load-modify-save sequence has to be atomic.
    /// </summary>
    private static void Save(List<ModRecord> mods)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Failures are traced and rethrown, so the caller learns the record was not persisted.
            File.WriteAllText(RegistryPath, JsonSerializer.Serialize(mods, JsonOpts));
        }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[mods] save failed: " + ex.Message); throw; }
    }

    public static void Add(ModRecord record)
    {
        lock (Gate)
        {
            // Load takes the same lock again; C# monitors are re-entrant, so calling it while Gate
            // is held does not deadlock.
            var mods = Load(forWrite: true);
            // Ids compare ordinally and a re-install replaces its old record, so at most one
            // record exists per id and the newest sits at index 0.
            mods.RemoveAll(m => string.Equals(m.Id, record.Id, StringComparison.Ordinal));
            mods.Insert(0, record);
            Save(mods);
        }
    }

    /// Remove a managed install: delete what it put down, put back whatever it displaced.
    public static bool Remove(string id)
    {
        lock (Gate)
        {
            var mods = Load(forWrite: true);
            // If two records somehow share an id, only the first is removed per call.
            var rec = mods.FirstOrDefault(m => m.Id == id);
            if (rec == null) return false;

            var ac = AcPaths.FindAcInstallPath();
            var restoreFailed = false;
            if (!string.IsNullOrEmpty(ac))
            {
                // Owned paths are deleted before the backups are moved back, because a backup can
                // sit at the same path this install put down; reversing the order would delete the
                // just-restored original.
                foreach (var rel in rec.Paths)
                {
                    var p = Path.Combine(ac, rel.Replace('/', '\\'));
                    if (InstallActions.IsInsideDirectory(p, ac)) TryDelete(p);
                }
                foreach (var b in rec.Backups)
                {
                    var path = Path.Combine(ac, b.Path.Replace('/', '\\'));
                    // Paths come from a JSON file on disk, so each one is checked to resolve
                    // inside the AC root before anything is deleted or moved there.
                    if (!InstallActions.IsInsideDirectory(path, ac)) continue;
                    // A backup that has already gone is skipped without touching the target, so
                    // whatever sits there now is kept rather than deleted with nothing to replace
                    // it.
                    if (!Directory.Exists(b.BackupPath) && !File.Exists(b.BackupPath)) continue;
                    // Deleting the target first matters because a directory or file left there
                    // makes Directory.Move and File.Move throw, and the displaced original would
                    // stay in the backup folder.
                    TryDelete(path);                                  // clear leftovers at the target
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        if (Directory.Exists(b.BackupPath)) Directory.Move(b.BackupPath, path);
                        else File.Move(b.BackupPath, path);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"[mods] restore failed ({b.Path}): {ex.Message}");
                        restoreFailed = true;
                    }
                }
            }

            // Both owned paths and backup targets are passed in, so parent folders emptied by
            // either loop get pruned.
            if (!string.IsNullOrEmpty(ac))
                CleanEmptyDirs(ac, rec.Paths.Concat(rec.Backups.Select(b => b.Path)));
            // The per-install backup folder goes after the restores, since by then its contents
            // have been moved back; it stays when one failed, so that original is not lost.
            if (!restoreFailed) TryDelete(Path.Combine(BackupRoot, rec.Id));
            mods.Remove(rec);
            Save(mods);
            return true;
        }
    }

    /// <summary>Everything in the game tree, for the "Your content" counters. Keyed by the
    /// directory (car/track) — a directory is the unit AC loads. Match on paths, take
    /// metadata from the registry when we happen to have it.</summary>
    private static readonly (string Rel, string Kind)[] ScanDirs =
    {
        (@"content\cars",   "car"),
        (@"content\tracks", "track"),
        (@"apps\lua",       "app"),
    };

    private static readonly System.Collections.Generic.HashSet<string> KunosCars = new(StringComparer.OrdinalIgnoreCase)
    {
        "abarth500","abarth500_s1","alfa_romeo_giulietta_qv","alfa_romeo_giulietta_qv_le","bmw_1m",
        "bmw_1m_s3","bmw_m3_e30","bmw_m3_e30_drift","bmw_m3_e30_dtm","bmw_m3_e30_gra","bmw_m3_e30_s1",
        "bmw_m3_e92","bmw_m3_e92_drift","bmw_m3_e92_s1","bmw_m3_gt2","bmw_z4","bmw_z4_drift",
        "bmw_z4_gt3","bmw_z4_s1","ferrari_312t","ferrari_458","ferrari_458_gt2","ferrari_458_s3",
        "ferrari_599xxevo","ferrari_f40","ferrari_f40_s3","ferrari_laferrari","ks_abarth500_assetto_corse",
        "ks_abarth_595ss","ks_abarth_595ss_s1","ks_abarth_595ss_s2","ks_alfa_33_stradale","ks_alfa_giulia_qv",
        "ks_alfa_mito_qv","ks_alfa_romeo_155_v6","ks_alfa_romeo_4c","ks_alfa_romeo_gta","ks_audi_a1s1",
        "ks_audi_r18_etron_quattro","ks_audi_r8_lms","ks_audi_r8_lms_2016","ks_audi_r8_plus","ks_audi_sport_quattro",
        "ks_audi_sport_quattro_rally","ks_audi_sport_quattro_s1","ks_audi_tt_cup","ks_audi_tt_vln","ks_bmw_m235i_racing",
        "ks_bmw_m4","ks_bmw_m4_akrapovic","ks_corvette_c7_stingray","ks_corvette_c7r","ks_ferrari_250_gto",
        "ks_ferrari_288_gto","ks_ferrari_312_67","ks_ferrari_330_p4","ks_ferrari_488_challenge_evo","ks_ferrari_488_gt3",
        "ks_ferrari_488_gt3_2020","ks_ferrari_488_gtb","ks_ferrari_812_superfast","ks_ferrari_f138","ks_ferrari_f2004",
        "ks_ferrari_fxx_k","ks_ferrari_sf15t","ks_ferrari_sf70h","ks_ford_escort_mk1","ks_ford_gt40",
        "ks_ford_mustang_2015","ks_glickenhaus_scg003","ks_ktm_xbow_gt4","ks_lamborghini_aventador_sv","ks_lamborghini_countach",
        "ks_lamborghini_countach_s1","ks_lamborghini_gallardo_sl","ks_lamborghini_gallardo_sl_s3","ks_lamborghini_huracan_gt3","ks_lamborghini_huracan_performante",
        "ks_lamborghini_huracan_st","ks_lamborghini_miura_sv","ks_lamborghini_sesto_elemento","ks_lotus_25","ks_lotus_3_eleven",
        "ks_lotus_72d","ks_maserati_250f_12cyl","ks_maserati_250f_6cyl","ks_maserati_alfieri","ks_maserati_gt_mc_gt4",
        "ks_maserati_levante","ks_maserati_mc12_gt1","ks_maserati_quattroporte","ks_mazda_787b","ks_mazda_miata",
        "ks_mazda_mx5_cup","ks_mazda_mx5_nd","ks_mazda_rx7_spirit_r","ks_mazda_rx7_tuned","ks_mclaren_570s",
        "ks_mclaren_650_gt3","ks_mclaren_f1_gtr","ks_mclaren_p1","ks_mclaren_p1_gtr","ks_mercedes_190_evo2",
        "ks_mercedes_amg_gt3","ks_mercedes_c9","ks_nissan_370z","ks_nissan_gtr","ks_nissan_gtr_gt3",
        "ks_nissan_skyline_r34","ks_pagani_huayra_bc","ks_porsche_718_boxster_s","ks_porsche_718_boxster_s_pdk","ks_porsche_718_cayman_s",
        "ks_porsche_718_spyder_rs","ks_porsche_908_lh","ks_porsche_911_carrera_rsr","ks_porsche_911_gt1","ks_porsche_911_gt3_cup_2017",
        "ks_porsche_911_gt3_r_2016","ks_porsche_911_gt3_rs","ks_porsche_911_r","ks_porsche_911_rsr_2017","ks_porsche_917_30",
        "ks_porsche_917_k","ks_porsche_918_spyder","ks_porsche_919_hybrid_2015","ks_porsche_919_hybrid_2016","ks_porsche_935_78_moby_dick",
        "ks_porsche_962c_longtail","ks_porsche_962c_shorttail","ks_porsche_991_carrera_s","ks_porsche_991_turbo_s","ks_porsche_cayenne",
        "ks_porsche_cayman_gt4_clubsport","ks_porsche_cayman_gt4_std","ks_porsche_macan","ks_porsche_panamera","ks_praga_r1",
        "ks_ruf_rt12r","ks_ruf_rt12r_awd","ks_toyota_ae86","ks_toyota_ae86_drift","ks_toyota_ae86_tuned",
        "ks_toyota_celica_st185","ks_toyota_gt86","ks_toyota_supra_mkiv","ks_toyota_supra_mkiv_drift","ks_toyota_supra_mkiv_tuned",
        "ks_toyota_ts040","ktm_xbow_r","lotus_2_eleven","lotus_2_eleven_gt4","lotus_49",
        "lotus_98t","lotus_elise_sc","lotus_elise_sc_s1","lotus_elise_sc_s2","lotus_evora_gtc",
        "lotus_evora_gte","lotus_evora_gte_carbon","lotus_evora_gx","lotus_evora_s","lotus_evora_s_s2",
        "lotus_exige_240","lotus_exige_240_s3","lotus_exige_s","lotus_exige_s_roadster","lotus_exige_scura",
        "lotus_exige_v6_cup","lotus_exos_125","lotus_exos_125_s1","mclaren_mp412c","mclaren_mp412c_gt3",
        "mercedes_sls","mercedes_sls_gt3","p4-5_2011","pagani_huayra","pagani_zonda_r",
        "ruf_yellowbird","shelby_cobra_427sc","tatuusfa1",
    };
    private static readonly System.Collections.Generic.HashSet<string> KunosTracks = new(StringComparer.OrdinalIgnoreCase)
    { "drift", "imola", "magione", "monza", "mugello", "spa" };

    /// The folders a Pure install puts down, relative to the AC root.
    private static readonly string[] PureAreas =
    { "apps/lua/PureConfig", "apps/lua/PurePlanner", "apps/lua/PurePP", "extension/weather/pure" };

    private static bool IsKunos(string kind, string name)
    {
        // Any name with the ks_ prefix counts as stock, whatever its kind, including apps.
        if (name.StartsWith("ks_", StringComparison.OrdinalIgnoreCase)) return true;
        // Only cars and tracks have lists; any other kind without the prefix is never protected.
        return kind == "car" ? KunosCars.Contains(name) : kind == "track" && KunosTracks.Contains(name);
    }

    public sealed record InstalledItem(
        string Id, string Name, string Kind,
        string InstalledAt, int FileCount, List<string> Paths, bool Managed, long SizeBytes,
        bool Protected = false);

    public static List<InstalledItem> ListAll()
    {
        var result = new List<InstalledItem>();
        var registry = Load();
        var ac = AcPaths.FindAcInstallPath();

        // The launcher's own installs first, newest first.
        result.AddRange(registry.Select(m => new InstalledItem(m.Id, m.Name, m.Kind, m.InstalledAt, m.FileCount,
            m.Display.Count > 0 ? m.Display : m.Paths, Managed: true, SizeBytes: -1)));

        // Then everything else that exists in the tree.
        var known = new HashSet<string>(registry.SelectMany(m => m.Paths), StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(ac))
        {
            foreach (var (rel, kind) in ScanDirs)
            {
                var baseDir = Path.Combine(ac, rel);
                if (!Directory.Exists(baseDir)) continue;
                foreach (var dir in Directory.GetDirectories(baseDir).OrderBy(Path.GetFileName))
                {
                    var name = Path.GetFileName(dir);
                    // Dot-prefixed folders are skipped, which also hides the
                    // ".evnovia-mod-backups" folder if it sits under a scanned root.
                    if (name.StartsWith('.')) continue; // backup folders etc.
                    var relPath = rel.Replace('\\', '/') + "/" + name;
                    if (known.Contains(relPath)) continue; // already shown as a managed install
                    if (PureAreas.Contains(relPath, StringComparer.OrdinalIgnoreCase)) continue; // Pure shows as its area below
                    var isKunos = IsKunos(kind, name);
                    // Unmanaged rows use their relative path as the id; the '/' in it is how
                    // ResolveAbsolute and CardMetaFor tell them apart from registry ids.
                    result.Add(new InstalledItem(relPath, name, kind, "", 0, new() { relPath }, Managed: false, SizeBytes: -1, Protected: isKunos));
                }
            }
            AddDetectedPure(result, registry, ac);
        }

        // Duplicate ids are dropped case-insensitively, keeping the first; managed rows come
        // first, so they win over scanned ones.
        return result.GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
    }

    /// Pure installs by a path we don't recognise as ours (the BaseConfigs patch included)
    /// get detected by their footprint and shown as ONE grouped "Pure" entry.
    private static void AddDetectedPure(List<InstalledItem> result, List<ModRecord> registry, string ac)
    {
        // Only the PureConfig prefix is checked, so any registry record with a path under it
        // suppresses the detected Pure row.
        if (registry.Any(m => m.Paths.Any(p => p.Replace('\\', '/').StartsWith("apps/lua/PureConfig", StringComparison.OrdinalIgnoreCase))))
            return; // it's one of our Pure packs, so it's already represented
        var present = PureAreas.Where(a => Directory.Exists(Path.Combine(ac, a.Replace('/', '\\')))).ToList();
        if (present.Count == 0) return;
        // The first present area becomes the id, such as "apps/lua/PureConfig", so this row goes
        // through the path branch elsewhere.
        result.Add(new InstalledItem(present[0], "Pure", "graphics", "", 0, present, Managed: false, SizeBytes: -1, Protected: true));
    }

    /// Remove a bare path — the escape hatch for anything we didn't install.
    public static bool RemovePath(string relPath)
    {
        var ac = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(ac)) return false;
        var norm = relPath.Replace('\\', '/');

        // Allow-list only these roots. The launcher never deletes outside them.
        var allowed = ScanDirs.Any(d => norm.StartsWith(d.Rel.Replace('\\', '/') + "/", StringComparison.OrdinalIgnoreCase));
        if (!allowed) return false;

        // Kunos content is never removable from here.
        var parts = norm.Split('/');
        // For "content/cars/foo/data", parts[2] is "foo", so even a subpath inside a stock car is
        // refused.
        if (parts.Length >= 3)
        {
            // For apps/lua paths parts[1] is "lua", so kind stays empty and the Kunos check is
            // skipped.
            var kind = parts[1].Equals("cars", StringComparison.OrdinalIgnoreCase) ? "car"
                     : parts[1].Equals("tracks", StringComparison.OrdinalIgnoreCase) ? "track" : "";
            if (kind.Length > 0 && IsKunos(kind, parts[2])) return false;
        }

        var path = Path.Combine(ac, norm.Replace('/', '\\'));
        if (!InstallActions.IsInsideDirectory(path, ac)) return false;
        // True means the path passed the checks, not that the delete succeeded; TryDelete only
        // traces failures.
        TryDelete(path);
        return true;
    }

    /// The absolute path behind a row — to show on disk or to check what's there.
    public static string? ResolveAbsolute(string id)
    {
        // For a registry id, only the first owned path is resolved.
        var rel = id.Contains('/') ? id : Load().FirstOrDefault(m => m.Id == id)?.Paths.FirstOrDefault();
        if (rel == null) return null;
        var ac = AcPaths.FindAcInstallPath();
        if (string.IsNullOrEmpty(ac)) return null;
        var p = Path.Combine(ac, rel.Replace('/', '\\'));
        return InstallActions.IsInsideDirectory(p, ac) ? p : null;
    }

    /// Remove now-empty directories we created (content/cars, content/tracks...) while
    /// never touching AC roots or anything that still has files in it.
    private static readonly HashSet<string> AcRoots = new(StringComparer.OrdinalIgnoreCase)
    { "apps", "content", "extension", "system" };

    private static void CleanEmptyDirs(string acPath, IEnumerable<string> relPaths)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rel in relPaths)
        {
            var dir = Path.GetDirectoryName(rel.Replace('/', '\\'));
            while (!string.IsNullOrEmpty(dir))
            {
                var norm = dir.Replace('\\', '/');
                // The seen set stops a shared parent from being walked twice; reaching a top-level
                // AC root ends the walk, so roots are never deleted.
                if (AcRoots.Contains(norm) || !seen.Add(norm)) break;
                var full = Path.Combine(acPath, dir);
                if (!InstallActions.IsInsideDirectory(full, acPath) || !Directory.Exists(full) ||
                    Directory.EnumerateFileSystemEntries(full).Any()) break;
                // Non-recursive delete, so a file appearing between the check and the delete makes
                // it fail and the walk stops.
                try { Directory.Delete(full); } catch { break; }
                dir = Path.GetDirectoryName(dir);
            }
        }
    }

    /// <summary>Size + preview for an installed content item, keyed by its id.
    /// Registry rows carry several Paths, so the size is summed over all of them, while the
    /// preview comes from the first car or track path among them — area support dirs
    /// (apps/lua/PureConfig*) carry no preview of their own.</summary>
    public static List<(string Id, long Size, string? Preview)> CardMetaFor(IEnumerable<string> ids)
    {
        var ac = AcPaths.FindAcInstallPath();
        // Grouping keeps the first record per id, so duplicate ids in the file cannot make
        // ToDictionary throw.
        var registry = Load().GroupBy(m => m.Id, StringComparer.Ordinal)
                             .ToDictionary(g => g.Key, g => g.First().Paths, StringComparer.Ordinal);
        var result = new List<(string, long, string?)>();
        foreach (var id in ids)
        {
            var paths = id.Contains('/')
                ? new List<string> { id }
                : (registry.TryGetValue(id, out var p) ? p : null);
            // An id that is neither a path nor a known registry id reports size 0 and no preview.
            if (paths == null) { result.Add((id, 0, null)); continue; } // ephemeral — nothing to measure
            result.Add((id, DiskSize(ac, paths), PreviewFor(ac, paths)));
        }
        return result;
    }

    private static string? PreviewFor(string? acPath, IEnumerable<string> relPaths)
    {
        if (string.IsNullOrEmpty(acPath)) return null;
        string? rel = null;
        foreach (var p in relPaths)
        {
            var n = p.Replace('\\', '/');
            // Only the first car or track path is tried; if it has no preview, later paths are not
            // searched.
            if (n.StartsWith("content/cars/", StringComparison.OrdinalIgnoreCase))   { rel = CarPreview(acPath, n);   break; }
            if (n.StartsWith("content/tracks/", StringComparison.OrdinalIgnoreCase)) { rel = TrackPreview(acPath, n); break; }
        }
        if (rel == null) return null;
        return ToDataUri(Path.Combine(acPath, rel.Replace('/', '\\')));
    }

    private static string? ToDataUri(string abs)
    {
        try
        {
            // The file-size cap only stops a runaway asset showing up in a list dialog.
            // DecodePixelWidth makes WPF decode + downscale in-loader.
            var fi = new FileInfo(abs);
            // Files over 20,000,000 bytes are skipped before decoding.
            if (!fi.Exists || fi.Length > 20_000_000) return null;
            var bytes = DownscaleJpeg(abs, PreviewWidth);
            return bytes is { Length: > 0 } ? "data:image/jpeg;base64," + Convert.ToBase64String(bytes) : null;
        }
        catch (Exception ex)
        {
            // Last-resort net for malformed assets; record it so a blank thumb has a cause.
            System.Diagnostics.Trace.WriteLine($"[mods] preview read failed ({abs}): {ex.Message}");
            return null;
        }
    }

    private static byte[]? DownscaleJpeg(string abs, int maxWidth)
    {
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file during EndInit, so the handle is released before the method
        // returns.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; // release the file handle
        bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
        bmp.UriSource = new Uri(abs);
        // Only the width is set, so a 1920x1080 preview decodes at 480x270.
        bmp.DecodePixelWidth = maxWidth; // keeps aspect, decodes at the small size
        bmp.EndInit();
        // Freezing lets the bitmap be encoded on a thread other than the one that created it.
        bmp.Freeze();

        // Track previews are PNG but are re-encoded as JPEG here, which matches the jpeg data URI
        // prefix.
        var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 80 };
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    private static string? CarPreview(string acPath, string carRel)
    {
        var p = carRel.Split('/');
        if (p.Length < 3) return null;
        var carRoot = $"{p[0]}/{p[1]}/{p[2]}";
        var skins = Path.Combine(acPath, carRoot.Replace('/', '\\'), "skins");
        if (!Directory.Exists(skins)) return null;
        // Skins are sorted by folder name so the same skin's preview is picked every time.
        foreach (var s in Directory.EnumerateDirectories(skins).OrderBy(Path.GetFileName))
        {
            if (File.Exists(Path.Combine(s, "preview.jpg")))
                return carRoot + "/skins/" + Path.GetFileName(s) + "/preview.jpg";
        }
        return null; // stock skins ship no preview — fall back to the type icon
    }

    private static string? TrackPreview(string acPath, string trackRel)
    {
        var p = trackRel.Split('/');
        if (p.Length < 3) return null;
        var trackRoot = $"{p[0]}/{p[1]}/{p[2]}";
        var ui = Path.Combine(acPath, trackRoot.Replace('/', '\\'), "ui");
        if (!Directory.Exists(ui)) return null;
        // The base layout's preview wins; otherwise layout subfolders are tried in name order.
        if (File.Exists(Path.Combine(ui, "preview.png"))) return trackRoot + "/ui/preview.png"; // base layout
        foreach (var layout in Directory.EnumerateDirectories(ui).OrderBy(Path.GetFileName))
            if (File.Exists(Path.Combine(layout, "preview.png")))
                return trackRoot + "/ui/" + Path.GetFileName(layout) + "/preview.png";
        return null; // most tracks ship no preview
    }

    private static long DiskSize(string? acPath, IEnumerable<string> relPaths)
    {
        if (string.IsNullOrEmpty(acPath)) return 0;
        long total = 0;
        foreach (var rel in relPaths)
        {
            var path = Path.Combine(acPath, rel.Replace('/', '\\'));
            if (!InstallActions.IsInsideDirectory(path, acPath)) continue;
            try
            {
                // A single unreadable file throws out of the enumeration, so the path's partial
                // total stays but its remaining files are not counted.
                if (File.Exists(path)) total += new FileInfo(path).Length;
                else if (Directory.Exists(path))
                    foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        total += new FileInfo(f).Length;
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[mods] size failed ({rel}): {ex.Message}"); }
        }
        return total;
    }

    /// <summary>
    /// Missing paths are a no-op, and errors are traced rather than thrown, so callers carry on
    /// after partial failures.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[mods] delete failed ({path}): {ex.Message}"); }
    }
}

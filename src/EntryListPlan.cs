using System.Collections.Generic;
using System.Linq;

namespace WelteVia.Services
{
    /// <summary>One car's resolved install decision: what to ask for and where it comes from.</summary>
    public sealed class CarPlanItem
    {
        public required EntryListClient.Car Car { get; init; }
        public required CarInstallState State { get; init; }

        /// <summary>Every state other than current needs an install.</summary>
        public bool NeedsInstall => State != CarInstallState.Current;

        public EntryListClient.NativeCar? Native => Car.Native;
        public bool IsNative => Car.Native != null;

        /// <summary>Native cars only: a verified bank already on this computer, and why
        /// it is trusted — the reason a fetch is skipped.</summary>
        public string? LocalBankPath { get; init; }
        public string? BankDecision { get; init; }

        /// <summary>The car's own folder — the native name, or the car id.</summary>
        public string Label => Native?.Folder ?? Car.CarId ?? "";

        /// <summary>
        /// What this item costs to *download*. A native car's bank is its `sound.file_size` when
        /// it will be fetched — and nothing when <see cref="LocalBankPath"/> spared the fetch.
        /// </summary>
        public long DownloadBytes
        {
            get
            {
                var n = Native;
                if (n == null) return Car.FileSize;
                // The archive is always fetched; the bank is added only when no local copy was
                // found. For example, a 50 MB archive with a 20 MB bank and no local copy gives 70
                // MB.
                return n.FileSize + (LocalBankPath == null ? EntryListNative.BankSize(n) : 0L);
            }
        }

        /// <summary>Download saved by verified local bank reuse.</summary>
        public long SavedBytes
        {
            get
            {
                var n = Native;
                // Non-zero only for a native car whose bank comes from this computer.
                return n == null || LocalBankPath == null ? 0L : EntryListNative.BankSize(n);
            }
        }

        public long FootprintBytes
        {
            get
            {
                var n = Native;
                if (n == null) return Car.FileSize;
                // The full on-disk size, counting the bank whether it is fetched or reused.
                return n.FileSize + EntryListNative.BankSize(n);
            }
        }

        /// <summary>Bytes already on disk at this car's destination.</summary>
        public long ExistingBytes { get; init; }

        /// <summary>How much the destination is estimated to grow: the car's footprint less what
        /// already exists there, never below zero.</summary>
        public long GrowthBytes => System.Math.Max(0L, FootprintBytes - ExistingBytes);
    }

    /// <summary>
    /// The whole entry-list install decision, taken *before* anything is downloaded or
    /// extracted.
    /// </summary>
    public sealed class EntryListPlan
    {
        public required string SlotRoot { get; init; }
        public required string CarsRoot { get; init; }
        public required List<CarPlanItem> Items { get; init; }

        /// <summary>Archive footprint of every car the install needs (compressed sizes).</summary>
        public long PackSize { get; init; }

        /// <summary>Spare space the install needs.</summary>
        public long RequiredFreeBytes { get; init; }

        /// <summary>Free space on the destination drive, or null if it could not be read.</summary>
        public long? FreeBytes { get; init; }

        /// <summary>True when a server id would be a path segment — the plan refuses to write at all.</summary>
        public bool HasUnsafeId { get; init; }
        public string? UnsafeReason { get; init; }

        /// <summary>
        /// Built again on each access; the totals below each rebuild it.
        /// </summary>
        public IReadOnlyList<CarPlanItem> ToInstall => Items.Where(i => i.NeedsInstall).ToList();

        /// <summary>
        /// Total bytes the install still has to *download*: every car it needs, plus any native
        /// bank that could not be taken from the computer instead.
        /// </summary>
        public long DownloadBytes
            => ToInstall.Sum(i => i.DownloadBytes);

        /// <summary>
        /// Bank bytes this computer already supplies — a verified local copy that skips a
        /// download.
        /// </summary>
        public long SavedBytes => ToInstall.Sum(i => i.SavedBytes);

        /// <summary>
        /// Counts only cars being installed, so a current car's bank adds nothing.
        /// </summary>
        public int LocalSoundCount => ToInstall.Count(i => i.LocalBankPath != null);

        public bool IsEmpty => Items.Count == 0;

        /// <summary>True when the free space is unknown or covers what the install needs.</summary>
        public bool HasEnoughDisk => FreeBytes is not long free || free >= RequiredFreeBytes;
    }
}

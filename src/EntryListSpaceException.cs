/*
 * Defines an IOException that records the path, the bytes needed and the bytes free when possible;
 * InstallFailure.From checks for it before anything else.
 */
using System.IO;

namespace WelteVia.Services
{
    public sealed class EntryListSpaceException : IOException
    {
        public string Path { get; }
        public long NeededBytes { get; }
        public long? FreeBytes { get; }

        public EntryListSpaceException(string path, long neededBytes, long? freeBytes)
            : base($"Not enough disk space for {path}: need {neededBytes} bytes, {freeBytes} free.")
        {
            Path = path;
            NeededBytes = neededBytes;
            FreeBytes = freeBytes;
        }
    }
}

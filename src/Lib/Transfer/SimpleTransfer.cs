using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.Transfer
{
    public record StreamPath(Stream Stream, long Length, int BlockSize);

    public record SourcePath(StreamPath StreamPath);

    /// <summary>
    /// Append adds to an existing file instead of replacing it; WriteThrough writes past the system cache.
    /// </summary>
    public record LocalDiskPath(string FullPath, bool Append, bool WriteThrough);

    /// <summary>
    /// Without Overwrite, an existing target file fails the transfer.
    /// </summary>
    public record TargetPath(LocalDiskPath LocalDiskPath, bool Overwrite);

    public record TransferPath(SourcePath Source, TargetPath Target);

    public record TransferProgress(long CurrSize, long TotalSize);

    /// <summary>
    /// Copies a stream to a file block by block, raising Progress after each block. A
    /// timeoutMilliseconds of 0 sets no time limit.
    /// </summary>
    public class SimpleTransfer
    {
        private readonly TransferPath _path;
        private readonly ILogger _logger;
        private readonly int _timeoutMilliseconds;

        public SimpleTransfer(TransferPath path, ILogger logger, int timeoutMilliseconds)
        {
            _path = path;
            _logger = logger;
            _timeoutMilliseconds = timeoutMilliseconds;
        }

        public event EventHandler<TransferProgress> Progress;

        public async Task TransferAsync(CancellationToken token)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (_timeoutMilliseconds > 0)
                cts.CancelAfter(_timeoutMilliseconds);
            var source = _path.Source.StreamPath;
            var disk = _path.Target.LocalDiskPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(disk.FullPath)));
            var mode = disk.Append ? FileMode.Append : _path.Target.Overwrite ? FileMode.Create : FileMode.CreateNew;
            await using var target = new FileStream(disk.FullPath, mode, FileAccess.Write, FileShare.None, source.BlockSize,
                disk.WriteThrough ? FileOptions.WriteThrough : FileOptions.None);
            var buffer = new byte[source.BlockSize];
            long currSize = 0;
            int read;
            while ((read = await source.Stream.ReadAsync(buffer, cts.Token)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                currSize += read;
                Progress?.Invoke(this, new TransferProgress(currSize, source.Length));
            }
            _logger.LogDebug("Transferred {Size} bytes to {Path}", currSize, disk.FullPath);
        }
    }
}

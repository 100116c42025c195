/*
 * Runs a batch of transfer jobs on worker tasks that drain one shared queue, each worker holding
 * its own RemoteClient from the factory. RunJobAsync handles each job: it connects on demand,
 * picks a download, a plain upload or a segmented SFTP upload, and retries failures up to the
 * configured count. Byte counts flow into each job's TransferredBytes and on to ProgressChanged,
 * and every state change raises JobChanged. CancelAll cancels the running batch's token and marks
 * queued jobs cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DradaNo.Models;

namespace DradaNo.Services
{
    /// <summary>
    /// Runs transfer jobs, up to Parallelism at once, each worker over its own login.
    /// </summary>
    public sealed class TransferQueue
    {
        private readonly Func<RemoteClient> _newClient;
        private readonly AppConfig _config;
        private readonly Action<LogEntry> _log;
        /// <summary>
        /// CancelAll replaces this rather than resetting it; each RunAsync captures the current
        /// token when it starts.
        /// </summary>
        private CancellationTokenSource _cts = new();

        public TransferQueue(Func<RemoteClient> newClient, AppConfig config, Action<LogEntry> log)
        {
            _newClient = newClient;
            _config = config;
            _log = log ?? (_ => { });
            // Read when each batch starts, so a change affects only later batches.
            Parallelism = config.Transfer.Parallelism;
        }

        public int Parallelism { get; set; }

        /// <summary>Every job queued so far; lock it to read.</summary>
        public List<TransferJob> Jobs { get; } = new();

        /// <summary>Raised on worker threads.</summary>
        public event Action<TransferJob> JobChanged;
        public event Action<TransferProgressInfo> ProgressChanged;

        public string Summary
        {
            get
            {
                // One "count state" pair per state present, ordered by the enum's values, e.g. "3
                // completed, 1 failed".
                lock (Jobs)
                    return string.Join(", ", Jobs.GroupBy(j => j.State).OrderBy(g => g.Key).Select(g => $"{g.Count()} {g.Key.ToString().ToLowerInvariant()}"));
            }
        }

        public async Task RunAsync(IReadOnlyList<TransferJob> jobs)
        {
            lock (Jobs) Jobs.AddRange(jobs);
            var ct = _cts.Token;
            var pending = new ConcurrentQueue<TransferJob>(jobs);
            var total = jobs.Sum(j => j.Size);
            // Covers only this batch's jobs: 50 of 200 bytes reports 25%, and a batch with no
            // bytes at all reports 100%.
            void Report()
            {
                var done = jobs.Sum(j => j.TransferredBytes);
                ProgressChanged?.Invoke(new TransferProgressInfo(total > 0 ? 100.0 * done / total : 100, done, total));
            }

            // Starts one worker per job up to Parallelism, and never fewer than one: Parallelism 4
            // with 2 jobs starts 2 workers, and Parallelism 0 starts 1.
            var workers = Enumerable.Range(0, Math.Clamp(Parallelism, 1, Math.Max(1, jobs.Count))).Select(_ => Task.Run(async () =>
            {
                // The client connects lazily in RunJobAsync and is disposed once its worker finds
                // the queue empty.
                await using var client = _newClient();
                while (pending.TryDequeue(out var job))
                    await RunJobAsync(client, job, Report, ct);
            }));
            await Task.WhenAll(workers);
            // A final report after every worker ends, so listeners see the closing totals.
            Report();
        }

        public void CancelAll()
        {
            // A fresh source is swapped in first, so the next RunAsync is unaffected while the
            // running batch's captured token is cancelled. Its jobs still in the queue then hit
            // ThrowIfCancellationRequested and end Cancelled.
            Interlocked.Exchange(ref _cts, new CancellationTokenSource()).Cancel();
            lock (Jobs)
            {
                // Jobs not yet picked up are marked at once rather than when a worker dequeues
                // them.
                foreach (var job in Jobs.Where(j => j.State == JobState.Queued).ToList())
                    SetState(job, JobState.Cancelled);
            }
        }

        private async Task RunJobAsync(RemoteClient client, TransferJob job, Action report, CancellationToken ct)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Checked at the top of every attempt, so a job dequeued after cancellation
                    // never starts.
                    ct.ThrowIfCancellationRequested();
                    SetState(job, JobState.Running);
                    if (!client.IsConnected)
                        await client.ConnectAsync(ct);
                    // ActionProgress calls back synchronously on the transfer's thread, so
                    // TransferredBytes follows the byte counts in order.
                    var progress = new ActionProgress<long>(bytes => { job.TransferredBytes = bytes; report(); });
                    if (job.Direction == TransferDirection.Download)
                        await client.DownloadFileAsync(job.RemotePath, job.LocalPath, progress, ct);
                    else if (IsSegmented(client, job))
                        await UploadSegmentedAsync(client, job, report, ct);
                    else
                        await client.UploadFileAsync(job.LocalPath, job.RemotePath, progress, ct);
                    SetState(job, JobState.Completed);
                    return;
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // After cancellation, any failure of any type counts as Cancelled and is not
                    // retried.
                    SetState(job, JobState.Cancelled);
                    return;
                }
                catch (Exception ex) when (attempt < _config.Transfer.MaxRetries)
                {
                    Log(LogType.Warning, $"{job.RemotePath}: {ex.Message}; retry {attempt + 1} of {_config.Transfer.MaxRetries}");
                    // Disconnecting makes IsConnected false, so the next attempt reconnects; with
                    // MaxRetries 2 a job gets up to three tries.
                    await client.DisconnectAsync();
                }
                catch (Exception ex)
                {
                    job.Error = ex.Message;
                    SetState(job, JobState.Failed);
                    Log(LogType.Error, $"{job.RemotePath}: {ex.Message}");
                    return;
                }
            }
        }

        /// <summary>
        /// Segments need SFTP, more than one part, and a file of at least SegmentThresholdMb
        /// mebibytes; 100 means 104857600 bytes or more.
        /// </summary>
        private bool IsSegmented(RemoteClient client, TransferJob job) =>
            _config.Transfer.SegmentedUploads && client.IsSftp && _config.Transfer.SegmentCount > 1 &&
            job.Size >= _config.Transfer.SegmentThresholdMb * 1024L * 1024L;

        /// <summary>Parts 1..SegmentCount go up in parallel, each over its own login, at its own offset.</summary>
        private async Task UploadSegmentedAsync(RemoteClient client, TransferJob job, Action report, CancellationToken ct)
        {
            var parts = _config.Transfer.SegmentCount;
            // Ceiling division: 10 bytes in 3 parts gives partSize 4, so parts start at 0, 4 and 8
            // and carry 4, 4 and 2 bytes.
            var partSize = (job.Size + parts - 1) / parts;
            var done = new long[parts];
            Log(LogType.Info, $"Uploading {job.RemotePath} as {parts} parts");
            // A zero-byte write with truncate creates or empties the remote file once, before the
            // parts open it with OpenOrCreate and fill their own ranges.
            await client.WriteAtAsync(job.LocalPath, job.RemotePath, 0, 0, true, null, ct);
            // Parts starting at or past the end are skipped: 2 bytes in 3 parts gives partSize 1
            // and offsets 0, 1 and 2, so the third part is dropped.
            await Task.WhenAll(Enumerable.Range(0, parts).Where(i => i * partSize < job.Size).Select(async i =>
            {
                var offset = i * partSize;
                await using var part = _newClient();
                await part.ConnectAsync(ct);
                // Each part records its own count in done[i], and the job's total is their sum,
                // reported after every chunk.
                await part.WriteAtAsync(job.LocalPath, job.RemotePath, offset, Math.Min(partSize, job.Size - offset), false,
                    new ActionProgress<long>(bytes => { done[i] = bytes; job.TransferredBytes = done.Sum(); report(); }), ct);
                Log(LogType.Debug, $"{job.RemotePath}: part {i + 1} of {parts} done");
            }));
        }

        /// <summary>
        /// JobChanged fires on whichever thread changed the state, a worker or the caller of
        /// CancelAll.
        /// </summary>
        private void SetState(TransferJob job, JobState state)
        {
            job.State = state;
            JobChanged?.Invoke(job);
        }

        private void Log(LogType type, string message) => _log(new LogEntry { Type = type, Message = message });
    }

    /// <summary>Reports on the calling thread, so counts arrive in order.</summary>
    internal sealed class ActionProgress<T> : IProgress<T>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, nothing is posted to a synchronization context; Report calls
        /// the action directly and returns after it.
        /// </summary>
        private readonly Action<T> _report;
        public ActionProgress(Action<T> report) => _report = report;
        public void Report(T value) => _report(value);
    }
}

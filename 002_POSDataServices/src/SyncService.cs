/*
 * Keeps a context factory and a static claim flag; callers that get true from
 * TryBeginBackgroundUpload must later call EndBackgroundUpload.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Core.Models;
using POS.Core.Printing;

namespace POS.Data.Services;

public sealed partial class SyncService
{
    /// <summary>
    /// Static, so every instance in the process shares it: 0 means free, 1 means claimed.
    /// </summary>
    private static int _backgroundUploadRunning;
    private readonly IDbContextFactory<PosDbContext> _factory;
    public SyncService(IDbContextFactory<PosDbContext> factory) { _factory = factory; }

    /// <summary>Batches posted by the current upload.</summary>
    private int _batchCount;

    private SyncServerClient.BatchResult PostBatch(object payload)
    {
        _batchCount++;
        return SyncServerClient.PostBatch(payload);
    }

    private static ServiceResult Fail(SyncServerClient.BatchResult result, string stage)
        => ServiceResult.Fail($"Cloud upload failed ({stage}): {result.Message ?? "no answer from server"}");

    /// <summary>One background upload per process, whichever part of the app starts it.</summary>
    public static bool TryBeginBackgroundUpload()
        => Interlocked.CompareExchange(ref _backgroundUploadRunning, 1, 0) == 0;

    /// <summary>
    /// Clears the flag unconditionally, even when no upload claimed it.
    /// </summary>
    public static void EndBackgroundUpload()
        => Interlocked.Exchange(ref _backgroundUploadRunning, 0);
}

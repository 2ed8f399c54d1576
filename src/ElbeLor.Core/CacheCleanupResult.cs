/*
 * Reports the total batch bytes before pruning, the bytes left, and how many batches were deleted.
 */
namespace ElbeLor.Core;

public sealed record CacheCleanupResult(long BeforeBytes, long RemainingBytes, int RemovedBatches);

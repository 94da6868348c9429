/*
 * Immutable counts of sync jobs per status, with a derived active total.
 */
namespace PellaFen.Domain;

public sealed record SyncJobStatistics(
    int Pending,
    int Running,
    int RetryScheduled,
    int Succeeded,
    int Failed,
    int Cancelled)
{
    /// <summary>
    /// Leaves out Succeeded, Failed and Cancelled; e.g. 2 pending, 1 running and 3 retry-scheduled
    /// give 6.
    /// </summary>
    public int Active => Pending + Running + RetryScheduled;
}

/*
 * Tests the domain rules that take no I/O: a cloud file identity needs a non-blank provider and
 * remote id, transfer percentages are clamped and need a positive total, and job statistics count
 * what is still active.
 */
using PellaFen.Domain;

namespace PellaFen.Tests;

public sealed class DomainRulesTests
{
    [Theory]
    [InlineData("", "id")]
    [InlineData("google-drive", " ")]
    public void CloudFileIdentityRefusesBlankParts(string provider, string remoteId)
    {
        Assert.ThrowsAny<ArgumentException>(() => CloudFileIdentity.Create(provider, remoteId));
        // Runs in each theory row: a valid identity gets version 1.
        Assert.Equal(1, CloudFileIdentity.Create("google-drive", "abc").Version);
    }

    [Theory]
    [InlineData(150L, 100L, 100d)]
    [InlineData(-5L, 100L, 0d)]
    [InlineData(25L, 100L, 25d)]
    [InlineData(10L, 0L, null)]
    [InlineData(10L, null, null)]
    public void TransferPercentageIsClampedAndNullWithoutTotal(long transferred, long? total, double? expected)
    {
        // 150 of 100 clamps to 100 and -5 clamps to 0. A total of 0 or no total at all gives null
        // instead of a division.
        Assert.Equal(expected, new TransferProgress(Guid.NewGuid(), transferred, total, 0).Percentage);
    }

    [Fact]
    public void ActiveJobsCountOnlyUnfinished()
    {
        // 6 is the sum of the first three values, 2+1+3.
        Assert.Equal(6, new SyncJobStatistics(2, 1, 3, 10, 4, 5).Active);
    }
}

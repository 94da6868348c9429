using PellaFen.Application.Persistence;

namespace PellaFen.Infrastructure.Persistence;

public sealed class SqliteProviderStateRepository : IProviderStateRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public SqliteProviderStateRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<string?> GetAsync(Guid accountId, string provider, string stateKey, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT StateValue FROM ProviderState
WHERE AccountId = $accountId AND Provider = $provider AND StateKey = $stateKey;
""";
        command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(accountId));
        command.Parameters.AddWithValue("$provider", provider);
        command.Parameters.AddWithValue("$stateKey", stateKey);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    public async Task SetAsync(Guid accountId, string provider, string stateKey, string stateValue, DateTimeOffset updatedUtc, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO ProviderState (AccountId, Provider, StateKey, StateValue, UpdatedUtc)
VALUES ($accountId, $provider, $stateKey, $stateValue, $updatedUtc)
ON CONFLICT(AccountId, Provider, StateKey) DO UPDATE SET
    StateValue = excluded.StateValue,
    UpdatedUtc = excluded.UpdatedUtc;
""";
        command.Parameters.AddWithValue("$accountId", SqliteValue.Guid(accountId));
        command.Parameters.AddWithValue("$provider", provider);
        command.Parameters.AddWithValue("$stateKey", stateKey);
        command.Parameters.AddWithValue("$stateValue", SqliteValue.NullableString(stateValue));
        command.Parameters.AddWithValue("$updatedUtc", SqliteValue.DateTime(updatedUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

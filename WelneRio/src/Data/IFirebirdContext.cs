/*
 * Contract for opening Firebird connections, testing connectivity and resetting cached connection
 * state.
 */
using FirebirdSql.Data.FirebirdClient;

namespace WelneRio.Data;

public interface IFirebirdContext
{
    Task<FbConnection> CreateConnectionAsync();
    Task<bool> TestConnectionAsync();
    void InvalidateConnectionCache();
}

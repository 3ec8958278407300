/*
 * Reads users from the USUARIOS table over Firebird and turns each row into a Usuario. It offers
 * two lookups: one by login name, which compares case-insensitively and skips rows whose
 * ELIMINADO_EN is set, and one by ID, which has no such filter. Each call opens its own connection
 * from the injected context and runs a parameterized query. The first row is handed to MapUsuario;
 * if there is no row, the call returns null. Any exception is logged and rethrown unchanged.
 */
using WelneRio.Models.Domain;
using FirebirdSql.Data.FirebirdClient;

namespace WelneRio.Data.Repositories;

/// <summary>
/// Implementación del repositorio de usuarios
/// Trabaja con la tabla USUARIOS de Calvevo
/// </summary>
public class UsuarioRepository : IUsuarioRepository
{
    /// <summary>
    /// Supplies a fresh connection on every call; no connection is kept between calls.
    /// </summary>
    private readonly IFirebirdContext _context;
    private readonly ILogger<UsuarioRepository> _logger;

    public UsuarioRepository(IFirebirdContext context, ILogger<UsuarioRepository> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Obtiene un usuario por su nombre de usuario (login)
    /// Usa UPPER para comparación case-insensitive
    /// </summary>
    public async Task<Usuario?> GetByUsuarioAsync(string usuario)
    {
        // The catch adds a log entry and rethrows with the original stack, so callers still see
        // the failure.
        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            // FIRST 1 returns at most one row. With no ORDER BY, if "ana" and "ANA" both exist and
            // neither is deleted, the query does not fix which one comes back.
            await using var command = new FbCommand(@"
                SELECT FIRST 1
                    ID, NOMBRE_COMPLETO, DIRECCION, TELEFONO,
                    USUARIO, CLAVE, PERMISOS, CREATED_ON,
                    CORREO, ESTA_EN_CAJA_ID, ELIMINADO_EN
                FROM USUARIOS
                WHERE UPPER(USUARIO) = UPPER(@Usuario)
                  AND ELIMINADO_EN IS NULL", connection);

            command.Parameters.AddWithValue("@Usuario", usuario);

            await using var reader = await command.ExecuteReaderAsync();

            // Only the first row is read; an empty result gives null rather than an exception.
            if (await reader.ReadAsync())
            {
                return MapUsuario(reader);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al buscar usuario: {Usuario}", usuario);
            throw;
        }
    }

    /// <summary>
    /// Obtiene un usuario por su ID
    /// </summary>
    public async Task<Usuario?> GetByIdAsync(int id)
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            // Unlike the login lookup, deleted users are returned too, so callers must check
            // EliminadoEn themselves.
            await using var command = new FbCommand(@"
                SELECT
                    ID, NOMBRE_COMPLETO, DIRECCION, TELEFONO,
                    USUARIO, CLAVE, PERMISOS, CREATED_ON,
                    CORREO, ESTA_EN_CAJA_ID, ELIMINADO_EN
                FROM USUARIOS
                WHERE ID = @Id", connection);

            command.Parameters.AddWithValue("@Id", id);

            await using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return MapUsuario(reader);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al buscar usuario por ID: {Id}", id);
            throw;
        }
    }

    #region Métodos privados

    /// <summary>
    /// Mapea un reader a un objeto Usuario
    /// </summary>
    private static Usuario MapUsuario(FbDataReader reader)
    {
        // Columns are read by name, so SELECT order doesn't matter, but both queries must select
        // all eleven columns. NULL NOMBRE_COMPLETO or CLAVE becomes an empty string and NULL
        // CREATED_ON becomes DateTime.MinValue. Other nullable columns become null. ID and USUARIO
        // are read without a null check, so a NULL in either throws.
        return new Usuario
        {
            Id = reader.GetInt32(reader.GetOrdinal("ID")),
            NombreCompleto = reader.IsDBNull(reader.GetOrdinal("NOMBRE_COMPLETO"))
                ? string.Empty : reader.GetString(reader.GetOrdinal("NOMBRE_COMPLETO")),
            Direccion = reader.IsDBNull(reader.GetOrdinal("DIRECCION"))
                ? null : reader.GetString(reader.GetOrdinal("DIRECCION")),
            Telefono = reader.IsDBNull(reader.GetOrdinal("TELEFONO"))
                ? null : reader.GetString(reader.GetOrdinal("TELEFONO")),
            NombreUsuario = reader.GetString(reader.GetOrdinal("USUARIO")),
            Clave = reader.IsDBNull(reader.GetOrdinal("CLAVE"))
                ? string.Empty : reader.GetString(reader.GetOrdinal("CLAVE")),
            Permisos = reader.IsDBNull(reader.GetOrdinal("PERMISOS"))
                ? null : reader.GetString(reader.GetOrdinal("PERMISOS")),
            CreatedOn = reader.IsDBNull(reader.GetOrdinal("CREATED_ON"))
                ? DateTime.MinValue : reader.GetDateTime(reader.GetOrdinal("CREATED_ON")),
            Correo = reader.IsDBNull(reader.GetOrdinal("CORREO"))
                ? null : reader.GetString(reader.GetOrdinal("CORREO")),
            EstaEnCajaId = reader.IsDBNull(reader.GetOrdinal("ESTA_EN_CAJA_ID"))
                ? null : reader.GetInt32(reader.GetOrdinal("ESTA_EN_CAJA_ID")),
            EliminadoEn = reader.IsDBNull(reader.GetOrdinal("ELIMINADO_EN"))
                ? null : reader.GetDateTime(reader.GetOrdinal("ELIMINADO_EN"))
        };
    }

    #endregion
}

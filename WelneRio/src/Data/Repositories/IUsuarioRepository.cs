/*
 * Looks up users by login name or by numeric id.
 */
using WelneRio.Models.Domain;

namespace WelneRio.Data.Repositories;

public interface IUsuarioRepository
{
    Task<Usuario?> GetByUsuarioAsync(string usuario);
    Task<Usuario?> GetByIdAsync(int id);
}

/*
 * Storage contract for inventory count sessions and their scanned items; items are addressed by
 * session id plus barcode, and create and update calls return the stored entity.
 */
using WelneRio.Models.Domain;

namespace WelneRio.Data.Repositories;

public interface IConteoRepository
{
    Task<List<SesionConteo>> GetAllSesionesAsync();
    Task<SesionConteo?> GetSesionByIdAsync(int id);
    Task<SesionConteo> CreateSesionAsync(SesionConteo sesion);
    Task<SesionConteo> UpdateSesionAsync(SesionConteo sesion);
    Task<ItemConteo> AddItemAsync(int sesionId, ItemConteo item);
    Task<ItemConteo?> GetItemByCodigoAsync(int sesionId, string codigoBarras);
    Task<ItemConteo> UpdateItemAsync(int sesionId, ItemConteo item);
    Task DeleteSesionAsync(int id);
}

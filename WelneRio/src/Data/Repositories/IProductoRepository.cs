/*
 * Product lookups, paged listing with limite and offset, search, stock and price updates, and
 * creation. GetExistenciaRealAsync reports stock for one warehouse, defaulting to warehouse 1. The
 * batch method returns each requested code's product paired with its real stock, keyed by code.
 */
using WelneRio.Models.Domain;

namespace WelneRio.Data.Repositories;

public interface IProductoRepository
{
    Task<Producto?> GetByCodigoAsync(string codigo);
    Task<Producto?> GetByIdAsync(int id);
    Task<List<Producto>> GetAllAsync(int limite = 100, int offset = 0);
    Task<List<Producto>> GetAllForSyncAsync(int limite = 500, int offset = 0);
    Task<List<Producto>> BuscarAsync(string termino, int limite = 50);
    Task<List<Producto>> GetProductosBajoStockAsync();
    Task<bool> UpdateInventarioAsync(int productoId, double nuevoInventario);
    Task<bool> UpdatePreciosAsync(int productoId, decimal? costo, decimal? precioVenta, string? descripcion);
    Task<bool> ExisteAsync(string codigo);
    Task<int> CreateAsync(Producto producto);
    Task<int> GetNextIdAsync();
    Task<double> GetExistenciaRealAsync(int productoId, int almacenId = 1);
    Task<Dictionary<string, (Producto Producto, double ExistenciaReal)>> GetProductosConExistenciaBatchAsync(IEnumerable<string> codigos);
}

/*
 * Storage contract for inventory receipts, adjustments, history and stock levels. Write methods
 * take an optional FbTransaction so a caller can group them in one transaction, and stock updates
 * default to warehouse 1. InsertarMovimientoDesdeCloudAsync takes a product code and a signed
 * quantity; the transfer job passes outgoing amounts as negative ajuste movements.
 */
using FirebirdSql.Data.FirebirdClient;
using WelneRio.Models.Domain;

namespace WelneRio.Data.Repositories;

public interface IInventarioRepository
{
    Task<int> GetSiguienteFolioReciboAsync();
    Task<int> GetSiguienteFolioAjusteAsync();
    Task<int> CrearReciboAsync(InventarioRecibo recibo, FbTransaction? transaccion = null);
    Task<int> CrearAjusteAsync(InventarioAjuste ajuste, FbTransaction? transaccion = null);
    Task<int> CrearHistorialAsync(InventarioHistorial historial, FbTransaction? transaccion = null);
    Task<bool> ActualizarInventarioProductoAsync(int productoId, double nuevoInventario, int almacenId = 1, FbTransaction? transaccion = null);
    Task<List<InventarioHistorial>> GetHistorialByProductoAsync(int productoId, int limite = 50);
    Task<List<HistorialConProducto>> GetHistorialRecienteAsync(int limite = 20);
    Task<bool> InsertarMovimientoDesdeCloudAsync(string codigo, string tipo, decimal cantidad, decimal? costo, string observaciones);
}

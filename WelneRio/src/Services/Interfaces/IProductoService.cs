/*
 * Product queries and edits exposed as response DTOs: lookup by code, paged listing, search,
 * create and update by code, and reorder lists. The smart reorder report takes coverage days,
 * default 15, and a sort key, default urgencia.
 */
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;

namespace WelneRio.Services.Interfaces;

public interface IProductoService
{
    Task<ProductoResponse?> GetByCodigoAsync(string codigo);
    Task<List<ProductoResponse>> GetAllAsync(int limite = 100, int offset = 0);
    Task<List<ProductoResponse>> BuscarAsync(string termino, int limite = 50);
    Task<ApiResponse<ListaReabastoResponse>> GetReabastoAsync();
    Task<ApiResponse<ProductoResponse>> CrearAsync(CrearProductoRequest request);
    Task<ApiResponse<ProductoResponse>> ActualizarAsync(string codigo, ActualizarProductoRequest request);
    Task<ApiResponse<ReabastoInteligenteResponse>> GetReabastoInteligenteAsync(int diasCobertura = 15, string ordenarPor = "urgencia");
}

/*
 * Product consumption reports over a named period, defaulting to mes, for all products or for one
 * code.
 */
using WelneRio.Models.DTOs.Response;

namespace WelneRio.Services.Interfaces;

public interface IConsumoService
{
    Task<ApiResponse<ListaConsumoResponse>> GetConsumoProductosAsync(string periodo = "mes", int limite = 50);
    Task<ApiResponse<ConsumoProductoResponse>> GetConsumoProductoAsync(string codigo, string periodo = "mes");
}

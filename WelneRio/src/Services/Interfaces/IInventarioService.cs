/*
 * Processes stock receipts, adjustments and batches of movements, returning ApiResponse results;
 * the batch call returns a LoteResultResponse.
 */
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;

namespace WelneRio.Services.Interfaces;

public interface IInventarioService
{
    Task<ApiResponse> ProcesarEntradaAsync(EntradaInventarioRequest request);
    Task<ApiResponse> ProcesarAjusteAsync(AjusteInventarioRequest request);
    Task<ApiResponse<WelneRio.Models.DTOs.Response.LoteResultResponse>> ProcesarLoteAsync(List<Models.DTOs.Request.MovimientoLoteItemRequest> movimientos);
}

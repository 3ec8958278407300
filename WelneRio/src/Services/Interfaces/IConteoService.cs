/*
 * Drives inventory count sessions: listing and creating them, registering scanned items one at a
 * time or in bulk, reviewing differences, closing, applying differences and cancelling. Every
 * result comes wrapped in ApiResponse, and every item and lifecycle operation takes the session
 * id.
 */
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;

namespace WelneRio.Services.Interfaces;

public interface IConteoService
{
    Task<ApiResponse<ListaSesionesResponse>> GetSesionesAsync();
    Task<ApiResponse<SesionConteoResponse>> GetSesionAsync(int id);
    Task<ApiResponse<SesionConteoResponse>> CrearSesionAsync(CrearSesionConteoRequest request);
    Task<ApiResponse<ItemConteoResponse>> RegistrarItemAsync(int sesionId, RegistrarItemConteoRequest request);
    Task<ApiResponse<List<ItemConteoResponse>>> RegistrarItemsAsync(int sesionId, RegistrarItemsConteoRequest request);
    Task<ApiResponse<DiferenciasConteoResponse>> GetDiferenciasAsync(int sesionId);
    Task<ApiResponse<SesionConteoResponse>> CerrarSesionAsync(int sesionId);
    Task<ApiResponse<AplicarConteoResponse>> AplicarDiferenciasAsync(int sesionId, AplicarConteoRequest request);
    Task<ApiResponse> CancelarSesionAsync(int sesionId);
}

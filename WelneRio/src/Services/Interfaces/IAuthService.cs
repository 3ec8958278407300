/*
 * Login and token validation, both returning a LoginResponse wrapped in ApiResponse.
 */
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;

namespace WelneRio.Services.Interfaces;

public interface IAuthService
{
    Task<ApiResponse<LoginResponse>> LoginAsync(LoginRequest request);
    Task<ApiResponse<LoginResponse>> ValidarTokenAsync(string token);
}

using System;
using System.Collections.Generic;

namespace WelneRio.Manager
{
    /// <summary>
    /// Respuesta estándar de SelteLor.Cloud: { success, message, data }.
    /// </summary>
    public class CloudApiResponse<T>
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Null when the server omits data; callers check Success and Data before use.
        /// </summary>
        public T? Data { get; set; }
    }

    /// <summary>
    /// Sesión del portal: POST /api/auth/login.
    /// </summary>
    public class CloudAuthResponse
    {
        public string Token { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Email { get; set; } = "";
        public string Rol { get; set; } = "";
        /// <summary>
        /// Starts empty so the login handler can call Count and FindIndex when the field is absent
        /// from the JSON.
        /// </summary>
        public List<CloudSucursalInfo> Sucursales { get; set; } = new();
    }

    /// <summary>
    /// Sucursal con su API Key (null si el rol no puede verla): GET /api/sucursales.
    /// </summary>
    public class CloudSucursalInfo
    {
        public Guid Id { get; set; }
        public string Nombre { get; set; } = "";
        public string? ApiKey { get; set; }
    }

    /// <summary>
    /// Sucursal creada: POST /api/sucursales.
    /// </summary>
    public class CloudSucursalResponse : CloudSucursalInfo
    {
    }
}

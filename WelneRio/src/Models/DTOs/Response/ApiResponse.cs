/*
 * Response shapes for the service layer. ApiResponse<T> is an envelope holding a success flag, a
 * payload, a message and an optional error list, and its static factories fill those fields. The
 * non-generic ApiResponse serves results that carry no payload. The remaining classes are plain
 * containers for batch outcomes, per-product consumption figures, consumption lists and
 * counting-session summaries. Nothing here validates or derives values; callers set every figure
 * themselves.
 */
namespace WelneRio.Models.DTOs.Response
{
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public T? Data { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<string>? Errors { get; set; }

        /// <summary>
        /// Sets Success to true and leaves Errors null, so clients can branch on Success alone.
        /// </summary>
        public static ApiResponse<T> Ok(T data, string message = "Operación exitosa")
        {
            return new ApiResponse<T>
            {
                Success = true,
                Message = message,
                Data = data
            };
        }

        /// <summary>
        /// Data stays at default(T), which is null for reference types, and Errors may also stay
        /// null when the caller passes none.
        /// </summary>
        public static ApiResponse<T> Error(string message, List<string>? errors = null)
        {
            return new ApiResponse<T>
            {
                Success = false,
                Message = message,
                Errors = errors
            };
        }
    }

    /// <summary>
    /// Fixes T to object. The `new` factories hide the base ones, so ApiResponse.Ok() and
    /// ApiResponse.Error() return the non-generic type and Data stays null.
    /// </summary>
    public class ApiResponse : ApiResponse<object>
    {
        public static new ApiResponse Ok(string message = "Operación exitosa")
        {
            return new ApiResponse
            {
                Success = true,
                Message = message
            };
        }

        public static new ApiResponse Error(string message, List<string>? errors = null)
        {
            return new ApiResponse
            {
                Success = false,
                Message = message,
                Errors = errors
            };
        }
    }

    /// <summary>
    /// The counts are assigned by the caller. Nothing here keeps TotalProcesados equal to Exitosos
    /// plus Fallidos or to Detalles.Count.
    /// </summary>
    public class LoteResultResponse
    {
        public int TotalProcesados { get; set; }
        public int Exitosos { get; set; }
        public int Fallidos { get; set; }
        public List<LoteItemResult> Detalles { get; set; } = new();
    }

    public class LoteItemResult
    {
        public bool Success { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string? Error { get; set; }
    }

    public class ConsumoProductoResponse
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public double ExistenciaActual { get; set; }
        public double ConsumoDiario { get; set; }
        public double ConsumoSemanal { get; set; }
        public double ConsumoMensual { get; set; }
        public double DiasStockRestante { get; set; }
        /// <summary>
        /// Holds "baja" until the caller sets another value, so an unclassified product reads as
        /// low speed.
        /// </summary>
        public string Velocidad { get; set; } = "baja";
        public double InventarioMinimo { get; set; }
        public double InventarioMaximo { get; set; }
        public decimal CostoUnitario { get; set; }
        public int? DepartamentoId { get; set; }
    }

    public class ListaConsumoResponse
    {
        public int TotalProductos { get; set; }
        public int ProductosCriticos { get; set; }
        public int ProductosAlerta { get; set; }
        public List<ConsumoProductoResponse> Productos { get; set; } = new();
        public string PeriodoAnalisis { get; set; } = string.Empty;
    }

    public class SesionConteoResponse
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Descripcion { get; set; }
        /// <summary>
        /// Defaults to "Abierta", so a session built without an explicit state reports as open.
        /// </summary>
        public string Estado { get; set; } = "Abierta";
        public int? DepartamentoId { get; set; }
        public string? DepartamentoNombre { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaCierre { get; set; }
        public int TotalProductosContados { get; set; }
        public int TotalProductosConDiferencia { get; set; }
        public decimal ValorDiferencia { get; set; }
    }
}

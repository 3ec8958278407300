/*
 * Builds sales analytics (summary, profit, trend, top products, hourly sales, per-shift sales,
 * per-department sales, a combined dashboard and ticket detail) from IVentasRepository queries.
 * Each public method awaits its repository calls one after another and maps the rows to response
 * objects. Every ratio is computed in memory, and when its denominator is zero the result is 0.
 * Any exception is logged and rethrown unchanged. GetDashboardAsync reuses the same derivations
 * and GetTopProductosAsync, and it shares the private FormatHora with GetVentasPorHoraAsync; the
 * class keeps no state beyond the injected repository and logger.
 */
using WelneRio.Data.Repositories;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;

namespace WelneRio.Services.Implementations
{
    public class VentasService : IVentasService
    {
        private readonly IVentasRepository _ventasRepository;
        private readonly ILogger<VentasService> _logger;

        public VentasService(
            IVentasRepository ventasRepository,
            ILogger<VentasService> logger)
        {
            _ventasRepository = ventasRepository;
            _logger = logger;
        }

        /// <summary>
        /// The three totals come from separate repository calls. periodo is only echoed back and
        /// does not affect the query range.
        /// </summary>
        public async Task<ResumenVentasResponse> GetResumenAsync(DateTime desde, DateTime hasta, string periodo = "dia")
        {
            try
            {
                var totalVentas = await _ventasRepository.GetTotalVentasAsync(desde, hasta);
                var totalGanancia = await _ventasRepository.GetTotalGananciaAsync(desde, hasta);
                var numeroTickets = await _ventasRepository.GetNumeroTicketsAsync(desde, hasta);

                // The comparison window has the same length and ends one day before desde.
                // Example: desde on the 10th at 00:00 and hasta on the 16th at 00:00 give a 6-day
                // span, so the previous window runs from the 3rd at 00:00 to the 9th at 00:00.
                var rangoDias = hasta - desde;
                var desdeAnterior = desde - rangoDias - TimeSpan.FromDays(1);
                var hastaAnterior = desde - TimeSpan.FromDays(1);
                var ventasAnterior = await _ventasRepository.GetTotalVentasAsync(desdeAnterior, hastaAnterior);

                double porcentajeCambio = 0;
                // With no sales in the previous window the change stays 0, even if the current
                // window has sales. Example: 200 before and 250 now gives (50 / 200) * 100 = 25.
                if (ventasAnterior > 0)
                {
                    porcentajeCambio = (double)((totalVentas - ventasAnterior) / ventasAnterior * 100);
                }

                return new ResumenVentasResponse
                {
                    Desde = desde,
                    Hasta = hasta,
                    Periodo = periodo,
                    TotalVentas = totalVentas,
                    TotalGanancia = totalGanancia,
                    NumeroTickets = numeroTickets,
                    TicketPromedio = numeroTickets > 0 ? totalVentas / numeroTickets : 0,
                    MargenPorcentaje = totalVentas > 0 ? (double)(totalGanancia / totalVentas * 100) : 0,
                    VentasPeriodoAnterior = ventasAnterior,
                    PorcentajeCambio = porcentajeCambio
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener resumen de ventas");
                throw;
            }
        }

        /// <summary>
        /// Uses the same three totals as GetResumenAsync but has no comparison window.
        /// GananciaPorTicket divides profit, not sales, by the ticket count.
        /// </summary>
        public async Task<UtilidadResponse> GetUtilidadAsync(DateTime desde, DateTime hasta)
        {
            try
            {
                var totalVentas = await _ventasRepository.GetTotalVentasAsync(desde, hasta);
                var totalGanancia = await _ventasRepository.GetTotalGananciaAsync(desde, hasta);
                var numeroTickets = await _ventasRepository.GetNumeroTicketsAsync(desde, hasta);

                return new UtilidadResponse
                {
                    Desde = desde,
                    Hasta = hasta,
                    VentaBruta = totalVentas,
                    Ganancia = totalGanancia,
                    MargenPorcentaje = totalVentas > 0 ? (double)(totalGanancia / totalVentas * 100) : 0,
                    NumeroTickets = numeroTickets,
                    GananciaPorTicket = numeroTickets > 0 ? totalGanancia / numeroTickets : 0
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener utilidad");
                throw;
            }
        }

        /// <summary>
        /// periodo is matched case-insensitively; "mes" looks back 30 days and any other value
        /// falls back to 7. A null periodo makes ToLower throw, and that exception is logged and
        /// rethrown.
        /// </summary>
        public async Task<TendenciaVentasResponse> GetTendenciaAsync(string periodo = "semana")
        {
            try
            {
                // Midnight tomorrow minus one second gives 23:59:59 today in local time, so all of
                // today's sales fall inside the window.
                DateTime hasta = DateTime.Now.Date.AddDays(1).AddSeconds(-1);
                DateTime desde;

                switch (periodo.ToLower())
                {
                    case "semana":
                        // Starting at midnight seven days ago, the window covers eight calendar
                        // days once today is included.
                        desde = DateTime.Now.Date.AddDays(-7);
                        break;
                    case "mes":
                        desde = DateTime.Now.Date.AddDays(-30);
                        break;
                    default:
                        desde = DateTime.Now.Date.AddDays(-7);
                        break;
                }

                var cortes = await _ventasRepository.GetCortesPorPeriodoAsync(desde, hasta);
                var datos = new List<TendenciaVentaItem>();

                // When the window has no cuts, the method falls back to the repository's daily
                // trend. Otherwise it builds the series from the cuts, and days with no cuts get
                // no entry.
                if (cortes.Count == 0)
                {
                    var tendencia = await _ventasRepository.GetTendenciaDiariaAsync(desde, hasta);
                    datos = tendencia.Select(d => new TendenciaVentaItem
                    {
                        Fecha = d.Fecha,
                        Etiqueta = d.Fecha.ToString("ddd dd"),
                        TotalVentas = d.TotalVentas,
                        TotalGanancia = d.TotalGanancia,
                        NumeroTickets = d.NumeroTickets
                    }).ToList();
                }
                else
                {
                    // Several cuts on the same calendar day are summed into one point, and the
                    // days are ordered oldest first.
                    foreach (var grupo in cortes.GroupBy(c => c.Dia.Date).OrderBy(g => g.Key))
                    {
                        datos.Add(new TendenciaVentaItem
                        {
                            Fecha = grupo.Key,
                            Etiqueta = grupo.Key.ToString("ddd dd"),
                            TotalVentas = grupo.Sum(c => c.AcumuladoVentas),
                            TotalGanancia = grupo.Sum(c => c.AcumuladoGanancia),
                            NumeroTickets = grupo.Sum(c => c.NumeroVentas)
                        });
                    }
                }

                // The average divides by the number of days that have data, not by the days in the
                // window. Example: 900 over 3 days with data gives 300 even in the 8-day window.
                var totalPeriodo = datos.Sum(d => d.TotalVentas);

                return new TendenciaVentasResponse
                {
                    Periodo = periodo,
                    Datos = datos,
                    TotalPeriodo = totalPeriodo,
                    PromediosDiario = datos.Count > 0 ? totalPeriodo / datos.Count : 0
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener tendencia");
                throw;
            }
        }

        /// <summary>
        /// limite is passed straight to the repository. Positions are 1-based and follow the order
        /// the repository returns the rows in.
        /// </summary>
        public async Task<List<ProductoVendidoResponse>> GetTopProductosAsync(DateTime desde, DateTime hasta, int limite = 10)
        {
            try
            {
                var productos = await _ventasRepository.GetTopProductosVendidosAsync(desde, hasta, limite);

                return productos.Select((p, index) => new ProductoVendidoResponse
                {
                    Posicion = index + 1,
                    Codigo = p.Codigo,
                    Nombre = p.Nombre,
                    CantidadVendida = p.CantidadVendida,
                    TotalVentas = p.TotalVentas,
                    TotalGanancia = p.TotalGanancia,
                    Departamento = p.Departamento
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener top productos");
                throw;
            }
        }

        /// <summary>
        /// Only the hours the repository returns appear, so hours with no sales are not filled in
        /// with zeros.
        /// </summary>
        public async Task<List<VentaPorHoraResponse>> GetVentasPorHoraAsync(DateTime fecha)
        {
            try
            {
                var ventasPorHora = await _ventasRepository.GetVentasPorHoraAsync(fecha);

                return ventasPorHora.Select(v => new VentaPorHoraResponse
                {
                    Hora = v.Hora,
                    Etiqueta = FormatHora(v.Hora),
                    TotalVentas = v.TotalVentas,
                    NumeroTickets = v.NumeroTickets,
                    TicketPromedio = v.NumeroTickets > 0 ? v.TotalVentas / v.NumeroTickets : 0
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener ventas por hora");
                throw;
            }
        }

        public async Task<List<VentaPorTurnoResponse>> GetVentasPorTurnoAsync(DateTime desde, DateTime hasta)
        {
            try
            {
                var turnos = await _ventasRepository.GetTurnosByFechaAsync(desde, hasta);

                // Missing cashier and register names get placeholder text. The breakdown's Total
                // is the shift's accumulated sales, not the sum of the payment columns.
                return turnos.Select(turno => new VentaPorTurnoResponse
                {
                    TurnoId = turno.Id,
                    Cajero = turno.NombreCajero ?? "Desconocido",
                    Caja = turno.NombreCaja ?? "Desconocida",
                    Inicio = turno.InicioEn,
                    Fin = turno.TerminoEn,
                    TotalVentas = turno.AcumuladoVentas,
                    TotalGanancia = turno.AcumuladoGanancia,
                    NumeroVentas = turno.NumeroVentas,
                    TicketPromedio = turno.NumeroVentas > 0 ? turno.AcumuladoVentas / turno.NumeroVentas : 0,
                    DesglosePagos = new DesglosePagosResponse
                    {
                        Efectivo = turno.VentasEfectivo,
                        Tarjeta = turno.VentasTarjeta,
                        Transferencia = turno.VentasTransferencia,
                        Vales = turno.VentasVales,
                        Credito = turno.VentasCredito,
                        Cheque = turno.VentasCheque,
                        Total = turno.AcumuladoVentas
                    }
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener ventas por turno");
                throw;
            }
        }

        public async Task<List<VentaPorDepartamentoResponse>> GetVentasPorDepartamentoAsync(int? turnoId = null)
        {
            try
            {
                var ventas = await _ventasRepository.GetVentasPorDepartamentoAsync(turnoId);

                // Each department's share is measured against the sum of all returned rows.
                // Example: 250 out of 1,000 gives 25.
                var totalVentas = ventas.Sum(v => v.AcumuladoVentas);

                return ventas.Select(v => new VentaPorDepartamentoResponse
                {
                    DepartamentoId = v.DepartamentoId,
                    Nombre = v.NombreDepartamento ?? "Sin departamento",
                    TotalVentas = v.AcumuladoVentas,
                    TotalGanancia = v.AcumuladoGanancias,
                    PorcentajeDelTotal = totalVentas > 0 ? (double)(v.AcumuladoVentas / totalVentas * 100) : 0
                }).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener ventas por departamento");
                throw;
            }
        }

        /// <summary>
        /// Builds the whole dashboard for one range. It labels the period from the day count and
        /// uses GetResumenRangoAsync in place of the three separate total queries.
        /// </summary>
        public async Task<DashboardVentasResponse> GetDashboardAsync(DateTime desde, DateTime hasta)
        {
            try
            {
                // Only the dates count, and both ends are included. Example: the 10th at 18:00 to
                // the 12th at 08:00 gives 2 + 1 = 3 days, which maps to "semana"; 1 day or fewer
                // maps to "dia" and more than 7 maps to "mes".
                var rangoTotal = hasta.Date - desde.Date;
                var diasRango = rangoTotal.Days + 1;

                // Determinar período según los días seleccionados
                string periodo = diasRango <= 1 ? "dia" : diasRango <= 7 ? "semana" : "mes";

                // Obtener resumen del rango seleccionado
                var resumenRango = await _ventasRepository.GetResumenRangoAsync(desde, hasta);
                var totalVentas = resumenRango.TotalVentas;
                var totalGanancia = resumenRango.TotalGanancia;
                var numTickets = resumenRango.NumTickets;

                // Calcular período de comparación (mismo rango anterior)
                var rangoDias = hasta - desde;
                // The comparison window uses the full timestamps, as in GetResumenAsync, so it can
                // differ from the date-only day count above.
                var desdeAnterior = desde - rangoDias - TimeSpan.FromDays(1);
                var hastaAnterior = desde - TimeSpan.FromDays(1);
                var ventasAnterior = (await _ventasRepository.GetResumenRangoAsync(desdeAnterior, hastaAnterior)).TotalVentas;

                double porcentajeCambio = 0;
                if (ventasAnterior > 0)
                {
                    porcentajeCambio = (double)((totalVentas - ventasAnterior) / ventasAnterior * 100);
                }

                // Built with the same formulas as GetResumenAsync, but periodo comes from the day
                // count instead of the caller.
                var resumen = new ResumenVentasResponse
                {
                    Desde = desde,
                    Hasta = hasta,
                    Periodo = periodo,
                    TotalVentas = totalVentas,
                    TotalGanancia = totalGanancia,
                    NumeroTickets = numTickets,
                    TicketPromedio = numTickets > 0 ? totalVentas / numTickets : 0,
                    MargenPorcentaje = totalVentas > 0 ? (double)(totalGanancia / totalVentas * 100) : 0,
                    VentasPeriodoAnterior = ventasAnterior,
                    PorcentajeCambio = porcentajeCambio
                };

                // 2. Utilidad del rango seleccionado
                var utilidad = new UtilidadResponse
                {
                    Desde = desde,
                    Hasta = hasta,
                    VentaBruta = totalVentas,
                    Ganancia = totalGanancia,
                    MargenPorcentaje = totalVentas > 0 ? (double)(totalGanancia / totalVentas * 100) : 0,
                    NumeroTickets = numTickets,
                    GananciaPorTicket = numTickets > 0 ? totalGanancia / numTickets : 0
                };

                // 3. Top productos del rango seleccionado
                var topProductos = await GetTopProductosAsync(desde, hasta, 10);

                // 4. Tendencia del rango seleccionado
                var tendenciaDatos = await _ventasRepository.GetTendenciaDiariaAsync(desde, hasta);
                // This trend always uses the repository's daily series over the caller's range.
                // Unlike GetTendenciaAsync, it has no cuts-based path.
                var tendenciaItems = tendenciaDatos.Select(d => new TendenciaVentaItem
                {
                    Fecha = d.Fecha,
                    Etiqueta = d.Fecha.ToString("ddd dd"),
                    TotalVentas = d.TotalVentas,
                    TotalGanancia = d.TotalGanancia,
                    NumeroTickets = d.NumeroTickets
                }).ToList();

                var tendencia = new TendenciaVentasResponse
                {
                    Periodo = periodo,
                    Datos = tendenciaItems,
                    TotalPeriodo = tendenciaItems.Sum(d => d.TotalVentas),
                    PromediosDiario = tendenciaItems.Count > 0 ? tendenciaItems.Sum(d => d.TotalVentas) / tendenciaItems.Count : 0
                };

                // 5. Ventas por hora (rango completo para semana/mes)
                List<(int Hora, decimal TotalVentas, int NumeroTickets)> ventasPorHoraRaw;
                // A range of one day or less queries the hours of desde's date only, ignoring
                // hasta's time. Longer ranges get hourly totals over the whole range.
                if (diasRango <= 1)
                {
                    ventasPorHoraRaw = await _ventasRepository.GetVentasPorHoraAsync(desde.Date);
                }
                else
                {
                    ventasPorHoraRaw = await _ventasRepository.GetVentasPorHoraRangoAsync(desde, hasta);
                }

                var ventasPorHora = ventasPorHoraRaw.Select(v => new VentaPorHoraResponse
                {
                    Hora = v.Hora,
                    Etiqueta = FormatHora(v.Hora),
                    TotalVentas = v.TotalVentas,
                    NumeroTickets = v.NumeroTickets,
                    TicketPromedio = v.NumeroTickets > 0 ? v.TotalVentas / v.NumeroTickets : 0
                }).ToList();

                // 6. Desglose de pagos (sumado de los turnos del rango)
                var turnosHoy = await _ventasRepository.GetTurnosByFechaAsync(desde, hasta);
                // The breakdown sums every shift GetTurnosByFechaAsync returns for the full
                // requested range, not only today's shifts.
                var desglosePagos = new DesglosePagosResponse
                {
                    Efectivo = turnosHoy.Sum(t => t.VentasEfectivo),
                    Tarjeta = turnosHoy.Sum(t => t.VentasTarjeta),
                    Transferencia = turnosHoy.Sum(t => t.VentasTransferencia),
                    Vales = turnosHoy.Sum(t => t.VentasVales),
                    Credito = turnosHoy.Sum(t => t.VentasCredito),
                    Cheque = turnosHoy.Sum(t => t.VentasCheque),
                    Total = turnosHoy.Sum(t => t.AcumuladoVentas)
                };

                return new DashboardVentasResponse
                {
                    ResumenHoy = resumen,
                    Utilidad = utilidad,
                    TopProductos = topProductos,
                    Tendencia = tendencia,
                    VentasPorHora = ventasPorHora,
                    DesglosePagos = desglosePagos
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al generar dashboard");
                throw;
            }
        }

        /// <summary>
        /// Returns null when the ticket does not exist, and items are only fetched after it is
        /// found. A missing product name becomes an empty string.
        /// </summary>
        public async Task<VentaDetalleResponse?> GetVentaDetalleAsync(int id)
        {
            try
            {
                var venta = await _ventasRepository.GetVentaByIdAsync(id);
                if (venta == null) return null;

                var articulos = await _ventasRepository.GetArticulosByTicketIdAsync(id);

                return new VentaDetalleResponse
                {
                    Id = venta.Id,
                    Folio = venta.Folio,
                    Fecha = venta.VendidoEn,
                    Subtotal = venta.Subtotal,
                    Impuestos = venta.Impuestos,
                    Total = venta.Total,
                    Ganancia = venta.Ganancia,
                    FormaPago = venta.FormaPago,
                    Cajero = venta.NombreCajero,
                    NumeroArticulos = venta.NumeroArticulos,
                    Articulos = articulos.Select(a => new VentaArticuloResponse
                    {
                        Codigo = a.ProductoCodigo,
                        Nombre = a.ProductoNombre ?? "",
                        Cantidad = a.Cantidad,
                        PrecioUnitario = a.PrecioFinal,
                        Total = a.TotalArticulo,
                        Ganancia = a.Ganancia
                    }).ToList()
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener detalle de venta: {Id}", id);
                throw;
            }
        }

        /// <summary>
        /// Converts an hour from 0 to 23 to 12-hour text: 0 gives "12:00 AM", 12 gives "12:00 PM"
        /// and 15 gives "3:00 PM". Values outside that range are not checked.
        /// </summary>
        private static string FormatHora(int hora)
        {
            var periodo = hora >= 12 ? "PM" : "AM";
            var hora12 = hora > 12 ? hora - 12 : (hora == 0 ? 12 : hora);
            return $"{hora12}:00 {periodo}";
        }
    }
}

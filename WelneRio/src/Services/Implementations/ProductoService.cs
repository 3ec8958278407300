/*
 * Serves product lookups, product creation and price updates, plus two restock-suggestion reports,
 * turning repository rows into response objects. Reads go straight to IProductoRepository and pass
 * each Producto through MapToResponse. Writes first check the product code, persist through the
 * repositories, record an initial inventory entry when one applies, and only then enqueue an
 * "upsert" keyed by product code on SyncStateDb. The simple restock report tops up products from
 * the low-stock query, while the smart report derives daily consumption from the last 30 days of
 * sales, scales it by a seasonal index built from up to 24 months of monthly history, and keeps
 * products whose stock will not last the requested coverage. The create, update and report methods
 * catch every exception, log it and return an ApiResponse error instead of throwing.
 */
using WelneRio.CloudAgent;
using WelneRio.Data.Repositories;
using WelneRio.Models.Domain;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;

namespace WelneRio.Services.Implementations
{
    /// <summary>
    /// Holds no state of its own beyond the injected dependencies, so every call works only from
    /// what the repositories return at that moment.
    /// </summary>
    public class ProductoService : IProductoService
    {
        private readonly IProductoRepository _repository;
        private readonly IInventarioRepository _inventarioRepository;
        /// <summary>
        /// Used only by the smart restock report, for both the 30-day consumption window and the
        /// monthly history.
        /// </summary>
        private readonly IVentasRepository _ventasRepository;
        /// <summary>
        /// Receives an entity name, the product code and an operation after each successful create
        /// or update; nothing here reads from it.
        /// </summary>
        private readonly SyncStateDb _syncQueue;
        private readonly ILogger<ProductoService> _logger;

        public ProductoService(
            IProductoRepository repository,
            IInventarioRepository inventarioRepository,
            IVentasRepository ventasRepository,
            SyncStateDb syncQueue,
            ILogger<ProductoService> logger)
        {
            _repository = repository;
            _inventarioRepository = inventarioRepository;
            _ventasRepository = ventasRepository;
            _syncQueue = syncQueue;
            _logger = logger;
        }

        /// <summary>
        /// Busca un producto por código de barras
        /// </summary>
        public async Task<ProductoResponse?> GetByCodigoAsync(string codigo)
        {
            // A missing code is logged as a warning and returned as null, not as an error
            // response, so callers must check for null.
            var producto = await _repository.GetByCodigoAsync(codigo);

            if (producto == null)
            {
                _logger.LogWarning("Producto no encontrado: {Codigo}", codigo);
                return null;
            }

            return MapToResponse(producto);
        }

        /// <summary>
        /// Lista todos los productos activos
        /// </summary>
        public async Task<List<ProductoResponse>> GetAllAsync(int limite = 100, int offset = 0)
        {
            // Filtering and paging are left to the repository; this layer only maps each row.
            var productos = await _repository.GetAllAsync(limite, offset);
            return productos.Select(MapToResponse).ToList();
        }

        /// <summary>
        /// Busca productos por codigo, descripcion o todas las palabras en cualquier orden
        /// </summary>
        public async Task<List<ProductoResponse>> BuscarAsync(string termino, int limite = 50)
        {
            // Matching rules live entirely in the repository; the limit of 50 is passed through
            // unchanged.
            var productos = await _repository.BuscarAsync(termino, limite);
            return productos.Select(MapToResponse).ToList();
        }

        /// <summary>
        /// Obtiene productos bajo inventario mínimo sugeridos para reabastecimiento
        /// Incluye todos los criterios: Activo, UsaInventario y no en pausa
        /// </summary>
        public async Task<ApiResponse<ListaReabastoResponse>> GetReabastoAsync()
        {
            try
            {
                // Usar el repositorio que ya tiene los filtros correctos (Activo, UsaInventario)
                var productos = await _repository.GetProductosBajoStockAsync();

                // Fills to InventarioMaximo when one is set, otherwise to twice InventarioMinimo,
                // clamped at zero. For example, max 50 with 12 on hand suggests 38, and max 0 with
                // min 10 and 4 on hand suggests 20 minus 4, which is 16. Faltante is not clamped,
                // so it turns negative whenever stock is above the minimum.
                var productosReabasto = productos
                    .Select(p => {
                        // Sugerencia: si tiene inventario máximo, llenar hasta máximo
                        // Si no, sugerir el doble del mínimo
                        var cantidadSugerida = p.InventarioMaximo > 0
                            ? p.InventarioMaximo - p.Inventario
                            : (p.InventarioMinimo * 2) - p.Inventario;

                        // Asegurar que no sea negativo
                        if (cantidadSugerida < 0) cantidadSugerida = 0;

                        var faltante = p.InventarioMinimo - p.Inventario;

                        return new ProductoReabastoResponse
                        {
                            Id = p.Id,
                            Codigo = p.Codigo,
                            Descripcion = p.Descripcion,
                            ExistenciaActual = p.Inventario,
                            InventarioMinimo = p.InventarioMinimo,
                            InventarioMaximo = p.InventarioMaximo,
                            CantidadSugerida = cantidadSugerida,
                            CostoUnitario = p.Costo,
                            CostoTotal = p.Costo * (decimal)cantidadSugerida,
                            Faltante = faltante,
                            ProveedorId = p.ProveedorId,
                            ProveedorNombre = p.ProveedorNombre,
                            DepartamentoId = p.DepartamentoId
                        };
                    })
                    .ToList();

                // The totals are summed from the mapped list, so they always agree with the rows
                // that are returned.
                var resultado = new ListaReabastoResponse
                {
                    Productos = productosReabasto,
                    TotalProductos = productosReabasto.Count,
                    CostoTotalEstimado = productosReabasto.Sum(p => p.CostoTotal),
                    UnidadesTotales = productosReabasto.Sum(p => p.CantidadSugerida)
                };

                _logger.LogInformation(
                    "Reabasto: {Count} productos bajo stock, costo estimado: {Costo:C}",
                    resultado.TotalProductos,
                    resultado.CostoTotalEstimado);

                // Success carries an empty message, unlike the other methods, which return a
                // descriptive one.
                return ApiResponse<ListaReabastoResponse>.Ok(resultado, "");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al obtener productos para reabasto");
                // The exception message is appended to the error text that goes back to the
                // caller.
                return ApiResponse<ListaReabastoResponse>.Error(
                    "Error al obtener productos para reabasto: " + ex.Message);
            }
        }

        /// <summary>
        /// Crear un nuevo producto
        /// </summary>
        public async Task<ApiResponse<ProductoResponse>> CrearAsync(Models.DTOs.Request.CrearProductoRequest request)
        {
            // The duplicate-code check runs inside the try, so a repository failure there also
            // comes back as an error response.
            try
            {
                // Verificar que no exista el código
                if (await _repository.ExisteAsync(request.Codigo))
                    return ApiResponse<ProductoResponse>.Error(
                        $"Ya existe un producto con el código: {request.Codigo}");

                // Calcular precio final
                var precioFinal = request.PrecioVenta;

                // Calcular porcentaje de ganancia
                var porcentajeGanancia = 0m;
                // Margin is a percentage of cost. A cost of 80 with a price of 100 gives (100 −
                // 80) / 80 × 100 = 25. When cost is zero or negative, the margin stays 0, which
                // avoids a decimal division by zero.
                if (request.Costo > 0)
                {
                    porcentajeGanancia = ((request.PrecioVenta - request.Costo) / request.Costo) * 100;
                }

                // PrecioFinal is set equal to PrecioVenta, and EsKit is always false for products
                // created here.
                var producto = new Producto
                {
                    Codigo = request.Codigo,
                    Descripcion = request.Descripcion,
                    TipoVenta = request.TipoVenta,
                    Costo = request.Costo,
                    PrecioVenta = request.PrecioVenta,
                    PrecioFinal = precioFinal,
                    DepartamentoId = request.DepartamentoId,
                    Inventario = request.InventarioInicial,
                    InventarioMinimo = request.InventarioMinimo,
                    InventarioMaximo = request.InventarioMaximo,
                    PorcentajeGanancia = porcentajeGanancia,
                    UsaInventario = request.UsaInventario,
                    EsKit = false
                };

                // The product has to be created first, because the history row and the stock
                // update below both need the generated id.
                var newId = await _repository.CreateAsync(producto);
                // Copying the new id back means the mapped response carries the database key
                // instead of the default value.
                producto.Id = newId;

                // Registrar inventario inicial en historial y almacén 1
                if (request.InventarioInicial > 0 && request.UsaInventario)
                {
                    // Initial stock is recorded as a movement from 0 to InventarioInicial in
                    // warehouse 1, at the request's cost both before and after. This happens only
                    // when InventarioInicial is positive and the product tracks inventory;
                    // otherwise the value is just stored on the product with no history entry.
                    var historial = new InventarioHistorial
                    {
                        ProductoId = newId,
                        CuandoFue = DateTime.Now,
                        CantidadAnterior = 0,
                        Cantidad = request.InventarioInicial,
                        Descripcion = "Alta inicial de producto",
                        CostoUnitario = request.Costo,
                        CostoDespues = request.Costo,
                        AlmacenId = 1,
                        VentaPorKit = false
                    };
                    await _inventarioRepository.CrearHistorialAsync(historial);
                    // Sets the stock for warehouse 1 after the history row is written, so both
                    // reflect the same starting quantity.
                    await _inventarioRepository.ActualizarInventarioProductoAsync(newId, request.InventarioInicial, 1);
                }

                // The sync entry is queued only after every database write above has succeeded, so
                // a failed create enqueues nothing.
                _syncQueue.Enqueue("producto", request.Codigo, "upsert");

                _logger.LogInformation(
                    "Producto creado exitosamente: {Codigo} (ID: {Id})",
                    request.Codigo,
                    newId);

                return ApiResponse<ProductoResponse>.Ok(
                    MapToResponse(producto),
                    $"Producto creado exitosamente con código: {request.Codigo}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al crear producto: {Codigo}", request.Codigo);
                return ApiResponse<ProductoResponse>.Error("Error al crear producto: " + ex.Message);
            }
        }

        /// <summary>
        /// Actualizar un producto existente
        /// </summary>
        public async Task<ApiResponse<ProductoResponse>> ActualizarAsync(
            string codigo,
            Models.DTOs.Request.ActualizarProductoRequest request)
        {
            // The product is looked up by code to get its id, because UpdatePreciosAsync works by
            // id.
            try
            {
                // Buscar producto
                var producto = await _repository.GetByCodigoAsync(codigo);
                if (producto == null)
                    return ApiResponse<ProductoResponse>.Error($"Producto no encontrado: {codigo}");

                // Actualizar directamente en BD
                var actualizado = await _repository.UpdatePreciosAsync(
                    producto.Id,
                    request.Costo,
                    request.PrecioVenta,
                    request.Descripcion);

                // A false result from the repository becomes an error response, and no sync entry
                // is queued in that case.
                if (!actualizado)
                    return ApiResponse<ProductoResponse>.Error("No se pudo actualizar el producto");

                // The sync entry is queued before the reload, so it goes in even if the reload
                // below returns something unexpected.
                _syncQueue.Enqueue("producto", codigo, "upsert");

                // Recargar y retornar
                var productoActualizado = await _repository.GetByCodigoAsync(codigo);

                _logger.LogInformation(
                    "Producto actualizado: {Codigo}, Costo={Costo}, PrecioVenta={PrecioVenta}",
                    codigo, request.Costo, request.PrecioVenta);

                return ApiResponse<ProductoResponse>.Ok(
                    MapToResponse(productoActualizado),
                    "Producto actualizado exitosamente");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al actualizar producto: {Codigo}", codigo);
                return ApiResponse<ProductoResponse>.Error("Error al actualizar producto: " + ex.Message);
            }
        }

        /// <summary>
        /// Calcula reabasto inteligente basado en consumo histórico y estacionalidad.
        /// Prioriza productos que se acabarán pronto y se usan frecuentemente.
        /// </summary>
        /// <param name="diasCobertura">Días de inventario a mantener (default 15)</param>
        /// <param name="ordenarPor">Criterio de ordenamiento: "urgencia" (días restantes), "costo" (valor total), "consumo" (velocidad de venta)</param>
        public async Task<ApiResponse<ReabastoInteligenteResponse>> GetReabastoInteligenteAsync(int diasCobertura = 15, string ordenarPor = "urgencia")
        {
            try
            {
                // A single "now" anchors both query windows and the current month and year, so the
                // 30-day window and the seasonal lookup agree even if the call runs across
                // midnight.
                var hasta = DateTime.Now;
                const double diasPeriodo = 30.0;
                var desde = hasta.AddDays(-diasPeriodo); // Últimos 30 días para calcular velocidad base

                // Obtener consumo de los últimos 30 días
                var consumoData = await _ventasRepository.GetConsumoProductosAsync(desde, hasta, 500);

                // Obtener consumo histórico de últimos 24 meses para factor estacional
                var desdeHistorico = hasta.AddDays(-730); // ~24 meses
                // Goes back 730 days, which is enough to cover the same calendar month one and two
                // years ago for the seasonal index.
                var consumoHistorico = await _ventasRepository.GetConsumoMensualHistoricoAsync(desdeHistorico, hasta, 500);

                // The month and year are taken from the same instant as the windows; the seasonal
                // index looks for this month in the two previous years.
                int mesActual = hasta.Month;
                int anioActual = hasta.Year;

                // Agrupar consumo histórico por producto para acceso rápido
                var historicoPorProducto = consumoHistorico
                    .GroupBy(h => h.Codigo)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Calcular reabasto inteligente
                var productosInteligentes = new List<ProductoReabastoResponse>();

                // Only products in the 30-day consumption result are evaluated. A worked case: 60
                // units sold gives 2 per day, an index of 1.5 gives 3 per day, and 20 on hand
                // lasts about 6.67 days. That is below a 15-day coverage, so the order is ceil(3 ×
                // 15 − 20) = 25 units, and speed is "media" because 3 is above 1 but not above 5.
                // Products with no consumption get 9999 days remaining and are therefore left out.
                foreach (var item in consumoData)
                {
                    // Calcular consumo diario base (últimos 30 días)
                    var consumoDiarioBase = item.CantidadVendida / diasPeriodo;

                    // Calcular índice estacional para este producto
                    var datosHistoricosProducto = historicoPorProducto.GetValueOrDefault(item.Codigo);
                    // GetValueOrDefault returns null for products with no history, and the helper
                    // turns that into a neutral index of 1.0 with no reference month.
                    var (indiceEstacional, mesReferencia) = CalcularIndiceEstacional(
                        datosHistoricosProducto,
                        mesActual,
                        anioActual);

                    // Consumo diario ajustado por estacionalidad
                    var consumoDiario = consumoDiarioBase * indiceEstacional;

                    // Días de stock restante con consumo ajustado
                    var diasStockRestante = consumoDiario > 0
                        ? item.InventarioActual / consumoDiario
                        : 9999; // Sin consumo reciente = muchos días

                    // Solo incluir si no alcanza para la cobertura deseada
                    if (diasStockRestante < diasCobertura)
                    {
                        // Cantidad sugerida = (consumo diario ajustado × días de cobertura) - stock actual
                        var cantidadNecesaria = (consumoDiario * diasCobertura) - item.InventarioActual;

                        // Asegurar mínimo
                        if (cantidadNecesaria < 0) cantidadNecesaria = 0;

                        // Redondear hacia arriba
                        cantidadNecesaria = Math.Ceiling(cantidadNecesaria);

                        // Determinar velocidad basada en consumo diario ajustado
                        string velocidad = consumoDiario > 5 ? "alta" : consumoDiario > 1 ? "media" : "baja";

                        // Faltante is reported only when a minimum is set, and it may be negative.
                        // The unadjusted base rate is kept alongside the seasonal one so the
                        // effect of the index stays visible.
                        productosInteligentes.Add(new ProductoReabastoResponse
                        {
                            Codigo = item.Codigo,
                            Descripcion = item.Nombre,
                            ExistenciaActual = item.InventarioActual,
                            InventarioMinimo = item.InventarioMinimo,
                            InventarioMaximo = item.InventarioMaximo,
                            CantidadSugerida = cantidadNecesaria,
                            CostoUnitario = item.Costo,
                            CostoTotal = item.Costo * (decimal)cantidadNecesaria,
                            Faltante = item.InventarioMinimo > 0
                                ? item.InventarioMinimo - item.InventarioActual
                                : 0,
                            DepartamentoId = item.DepartamentoId,
                            ProveedorId = item.ProveedorId,
                            ProveedorNombre = item.ProveedorNombre,
                            // Campos de reabasto inteligente
                            ConsumoDiario = Math.Round(consumoDiario, 2),
                            ConsumoDiarioBase = Math.Round(consumoDiarioBase, 2), // Sin ajuste estacional
                            DiasStockRestante = Math.Round(diasStockRestante, 1),
                            DiasCoberturaSugerida = diasCobertura,
                            Velocidad = velocidad,
                            IndiceEstacional = Math.Round(indiceEstacional, 2),
                            MesReferencia = mesReferencia
                        });
                    }
                }

                // Ordenar según criterio solicitado
                productosInteligentes = ordenarPor.ToLower() switch
                {
                    "costo" => productosInteligentes.OrderByDescending(p => p.CostoTotal).ToList(),
                    "consumo" => productosInteligentes.OrderByDescending(p => p.ConsumoDiario ?? 0).ToList(),
                    _ => productosInteligentes.OrderBy(p => p.DiasStockRestante ?? 9999).ToList() // "urgencia" (default)
                };

                // By this point the list is sorted: "costo" sorts by total cost descending,
                // "consumo" by daily consumption descending, and any other value, compared
                // case-insensitively, sorts by days remaining ascending. Critical means fewer than
                // 3 days of stock, and urgent means at least 3 but fewer than 7, so the two counts
                // never overlap.
                var resultado = new ReabastoInteligenteResponse
                {
                    Productos = productosInteligentes,
                    TotalProductos = productosInteligentes.Count,
                    CostoTotalEstimado = productosInteligentes.Sum(p => p.CostoTotal),
                    UnidadesTotales = productosInteligentes.Sum(p => p.CantidadSugerida),
                    DiasCobertura = diasCobertura,
                    ProductosCriticos = productosInteligentes.Count(p =>
                        (p.DiasStockRestante ?? 9999) < 3),
                    ProductosUrgentes = productosInteligentes.Count(p =>
                        (p.DiasStockRestante ?? 9999) >= 3 &&
                        (p.DiasStockRestante ?? 9999) < 7)
                };

                // The log records the counts and the coverage used, which helps explain why a
                // product did or did not appear.
                _logger.LogInformation(
                    "Reabasto inteligente: {Count} productos, {Criticos} críticos, {Urgentes} urgentes, cobertura {Dias} días",
                    resultado.TotalProductos,
                    resultado.ProductosCriticos,
                    resultado.ProductosUrgentes,
                    diasCobertura);

                return ApiResponse<ReabastoInteligenteResponse>.Ok(
                    resultado,
                    $"Reabasto inteligente - {diasCobertura} días de cobertura");
            }
            catch (Exception ex)
            {
                // Failures in either sales query or in the calculation all come back as the same
                // error response.
                _logger.LogError(ex, "Error al obtener reabasto inteligente");
                return ApiResponse<ReabastoInteligenteResponse>.Error(
                    "Error al calcular reabasto inteligente: " + ex.Message);
            }
        }

        /// <summary>
        /// Calcula el índice estacional basado en datos históricos del mismo mes.
        /// Usa ponderación: año anterior (60%) + hace 2 años (40%)
        /// Retorna índice entre 0.25 y 4.0 (rango limitado para evitar extremos)
        /// </summary>
        private static (double indice, string? mesReferencia) CalcularIndiceEstacional(
            List<(string Codigo, int Mes, int Anio, double CantidadVendida)>? datos,
            int mesActual,
            int anioActual)
        {
            // Si no hay datos históricos, índice neutro
            if (datos == null || datos.Count == 0)
                return (1.0, null);

            // Calcular promedio mensual histórico (todos los meses)
            var mesesDistintos = datos.Select(d => new { d.Mes, d.Anio }).Distinct().Count();
            // Guards the division by the number of months on the next lines.
            if (mesesDistintos == 0)
                return (1.0, null);

            // The base is the average over the distinct month and year pairs present in the data.
            // For example, 2400 units across 24 listed months gives 100 per month, or about 3.33
            // per day at 30 days per month.
            var totalVendido = datos.Sum(d => d.CantidadVendida);
            var promedioMensualBase = totalVendido / mesesDistintos;

            // Promedio diario base (asumiendo ~30 días por mes)
            var promedioDiarioBase = promedioMensualBase / 30.0;
            // A zero or negative historical total yields the neutral index, so the ratio below
            // never divides by zero.
            if (promedioDiarioBase <= 0)
                return (1.0, null);

            // Buscar mismo mes en años anteriores
            var anio1 = anioActual - 1;
            // The index looks only at the current calendar month in the two preceding years.
            var anio2 = anioActual - 2;

            // When no row matches, FirstOrDefault returns a default tuple whose CantidadVendida is
            // 0, which the checks below treat as "no data". When several rows match, only the
            // first one counts.
            var datosAnio1 = datos.FirstOrDefault(d => d.Mes == mesActual && d.Anio == anio1);
            // Same lookup for two years back; its absence only drops the weighting and does not
            // cancel the index.
            var datosAnio2 = datos.FirstOrDefault(d => d.Mes == mesActual && d.Anio == anio2);

            // Calcular promedio estacional ponderado
            double promedioDiarioEstacional;
            // Stays null whenever a neutral index is returned, which tells the caller that no
            // seasonal data was applied.
            string? mesReferencia;

            // Both years need positive sales for the weighted form. If only the year two back has
            // sales, the method falls through to the neutral result.
            if (datosAnio1.CantidadVendida > 0 && datosAnio2.CantidadVendida > 0)
            {
                // Ponderación: año 1 = 60%, año 2 = 40%
                var diasAnio1 = DateTime.DaysInMonth(anio1, mesActual);
                // Uses each year's real month length, so a leap-year February is divided by 29
                // days.
                var diasAnio2 = DateTime.DaysInMonth(anio2, mesActual);

                // Converts each month's total into a per-day rate, so it can be compared with the
                // 30-day-per-month base.
                var promedioAnio1 = datosAnio1.CantidadVendida / diasAnio1;
                var promedioAnio2 = datosAnio2.CantidadVendida / diasAnio2;

                // For example, 155 units in a 31-day month gives 5 per day, and 124 gives 4 per
                // day. The blend is 5 × 0.6 + 4 × 0.4 = 4.6 per day, which against a base of 3.33
                // gives an index of about 1.38.
                promedioDiarioEstacional = (promedioAnio1 * 0.6) + (promedioAnio2 * 0.4);
                // The label is the Spanish month name followed by both years separated by a slash.
                mesReferencia = $"{NombreMes(mesActual)} {anio1}/{anio2}";
            }
            else if (datosAnio1.CantidadVendida > 0)
            {
                // With only last year's month, that month's daily rate is used as is. For example,
                // 155 units over 31 days is 5 per day, which against a base of 3.33 gives an index
                // of 1.5.
                var diasAnio1 = DateTime.DaysInMonth(anio1, mesActual);
                promedioDiarioEstacional = datosAnio1.CantidadVendida / diasAnio1;
                // The label carries just the one year that was used.
                mesReferencia = $"{NombreMes(mesActual)} {anio1}";
            }
            else
            {
                // Sin datos del mismo mes del año anterior
                return (1.0, null);
            }

            // Índice = promedio estacional / promedio base
            var indiceRaw = promedioDiarioEstacional / promedioDiarioBase;

            // Limitar entre 0.25 y 4.0 para evitar extremos
            var indiceLimitado = Math.Max(0.25, Math.Min(4.0, indiceRaw));

            // The raw ratio is clamped to the range 0.25 to 4.0, so a raw 5.0 becomes 4.0 and a
            // raw 0.1 becomes 0.25.
            return (indiceLimitado, mesReferencia);
        }

        /// <summary>
        /// Convierte número de mes a nombre en español
        /// </summary>
        private static string NombreMes(int mes) => mes switch
        {
            1 => "Enero",
            2 => "Febrero",
            3 => "Marzo",
            4 => "Abril",
            5 => "Mayo",
            6 => "Junio",
            7 => "Julio",
            8 => "Agosto",
            9 => "Septiembre",
            10 => "Octubre",
            11 => "Noviembre",
            12 => "Diciembre",
            _ => mes.ToString()
        };

        /// <summary>
        /// Mapea Producto a ProductoResponse
        /// </summary>
        private static ProductoResponse MapToResponse(Producto p)
        {
            // Copies only the listed fields, so PorcentajeGanancia, TipoVenta and EsKit are not
            // exposed in ProductoResponse.
            return new ProductoResponse
            {
                Id = p.Id,
                Codigo = p.Codigo,
                Descripcion = p.Descripcion,
                PrecioVenta = p.PrecioVenta,
                PrecioFinal = p.PrecioFinal,
                Costo = p.Costo,
                Inventario = p.Inventario,
                InventarioMinimo = p.InventarioMinimo,
                InventarioMaximo = p.InventarioMaximo,
                PrecioMayoreo = p.PrecioMayoreo,
                DepartamentoId = p.DepartamentoId,
                ProveedorId = p.ProveedorId,
                UsaInventario = p.UsaInventario,
                Activo = p.Activo
            };
        }
    }
}

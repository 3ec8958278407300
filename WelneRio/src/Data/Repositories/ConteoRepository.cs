/*
 * Keeps inventory count sessions and their items in memory and mirrors them to data/conteos.json
 * under the application's base directory. The constructor loads the file once, and each successful
 * change rewrites the whole file, including the id counters, so ids keep increasing across
 * restarts and deletions. All access goes through one lock, and SaveData takes that lock again
 * while it is already held, which works because C# locks are reentrant. Session and item ids come
 * from separate counters, so item ids are unique across all sessions, not per session.
 */
using System.Text.Json;
using WelneRio.Data;
using WelneRio.Models.Domain;

namespace WelneRio.Data.Repositories;

/// <summary>
/// Repositorio para conteos de inventario usando JSON
/// </summary>
public class ConteoRepository : IConteoRepository
{
    private readonly string _dataPath;
    private readonly object _lock = new();
    private List<SesionConteo> _sesiones = new();
    private int _nextSesionId = 1;
    private int _nextItemId = 1;

    /// <summary>
    /// Shape of the JSON file: the sessions plus both counters, so restored ids continue where they
    /// stopped.
    /// </summary>
    private class ConteoData
    {
        public List<SesionConteo> Sesiones { get; set; } = new();
        public int NextSesionId { get; set; } = 1;
        public int NextItemId { get; set; } = 1;
    }

    public ConteoRepository()
    {
        _dataPath = Path.Combine(AppContext.BaseDirectory, "data", "conteos.json");
        EnsureDataDirectory();
        LoadData();
    }

    private void EnsureDataDirectory()
    {
        var dir = Path.GetDirectoryName(_dataPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    private void LoadData()
    {
        lock (_lock)
        {
            if (File.Exists(_dataPath))
            {
                try
                {
                    var json = File.ReadAllText(_dataPath);
                    var data = JsonSerializer.Deserialize<ConteoData>(json);
                    // A file holding a literal null deserializes to null and leaves the empty
                    // in-memory state as it was.
                    if (data != null)
                    {
                        _sesiones = data.Sesiones;
                        _nextSesionId = data.NextSesionId;
                        _nextItemId = data.NextItemId;
                    }
                }
                catch
                {
                    // Archivo ilegible (p. ej. una escritura cortada): se aparta para que el próximo guardado no borre las sesiones
                    File.Copy(_dataPath, _dataPath + ".bak", true);
                    _sesiones = new List<SesionConteo>();
                }
            }
        }
    }

    private void SaveData()
    {
        lock (_lock)
        {
            var data = new ConteoData
            {
                Sesiones = _sesiones,
                NextSesionId = _nextSesionId,
                NextItemId = _nextItemId
            };
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // Writes the full snapshot on every save, so the cost grows with the number of
            // sessions and items.
            File.WriteAllText(_dataPath, json);
        }
    }

    public Task<List<SesionConteo>> GetAllSesionesAsync()
    {
        lock (_lock)
        {
            // Returns a new list sorted newest first, so callers can reorder it without changing
            // the stored order.
            return Task.FromResult(_sesiones.OrderByDescending(s => s.FechaCreacion).ToList());
        }
    }

    public Task<SesionConteo?> GetSesionByIdAsync(int id)
    {
        lock (_lock)
        {
            return Task.FromResult(_sesiones.FirstOrDefault(s => s.Id == id));
        }
    }

    public Task<SesionConteo> CreateSesionAsync(SesionConteo sesion)
    {
        lock (_lock)
        {
            // The caller's Id, creation date and state are overwritten; every new session starts
            // open.
            sesion.Id = _nextSesionId++;
            sesion.FechaCreacion = DateTime.Now;
            sesion.Estado = EstadoConteo.Abierta;
            _sesiones.Add(sesion);
            SaveData();
            return Task.FromResult(sesion);
        }
    }

    public Task<SesionConteo> UpdateSesionAsync(SesionConteo sesion)
    {
        lock (_lock)
        {
            var index = _sesiones.FindIndex(s => s.Id == sesion.Id);
            // An unknown id is ignored: nothing is saved and the input is returned unchanged.
            if (index >= 0)
            {
                _sesiones[index] = sesion;
                SaveData();
            }
            return Task.FromResult(sesion);
        }
    }

    public Task<ItemConteo> AddItemAsync(int sesionId, ItemConteo item)
    {
        lock (_lock)
        {
            var sesion = _sesiones.FirstOrDefault(s => s.Id == sesionId);
            // If the session does not exist, the item is returned without an assigned Id or
            // SesionId.
            if (sesion != null)
            {
                item.Id = _nextItemId++;
                item.SesionId = sesionId;
                item.FechaConteo = DateTime.Now;
                sesion.Items.Add(item);
                // Counts item entries, not summed quantities.
                sesion.TotalProductosContados = sesion.Items.Count;
                SaveData();
            }
            return Task.FromResult(item);
        }
    }

    public Task<ItemConteo?> GetItemByCodigoAsync(int sesionId, string codigoBarras)
    {
        lock (_lock)
        {
            var sesion = _sesiones.FirstOrDefault(s => s.Id == sesionId);
            var item = sesion?.Items.FirstOrDefault(i => 
                i.CodigoBarras.Equals(codigoBarras, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(item);
        }
    }

    public Task<ItemConteo> UpdateItemAsync(int sesionId, ItemConteo item)
    {
        lock (_lock)
        {
            var sesion = _sesiones.FirstOrDefault(s => s.Id == sesionId);
            if (sesion != null)
            {
                var index = sesion.Items.FindIndex(i => i.Id == item.Id);
                if (index >= 0)
                {
                    sesion.Items[index] = item;
                    SaveData();
                }
            }
            return Task.FromResult(item);
        }
    }

    public Task DeleteSesionAsync(int id)
    {
        lock (_lock)
        {
            // Saves even when no session matched the id.
            _sesiones.RemoveAll(s => s.Id == id);
            SaveData();
            return Task.CompletedTask;
        }
    }
}

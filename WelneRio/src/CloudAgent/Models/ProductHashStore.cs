using System.Security.Cryptography;
using System.Text;

namespace WelneRio.CloudAgent;

/// <summary>
/// Almacena hashes SHA256 de productos para detectar cambios locales.
/// Se persiste en product-hashes.json entre ejecuciones del agente.
/// </summary>
public class ProductHashStore
{
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "product-hashes.json");

    private Dictionary<string, string> _hashes; // codigo → hash
    private readonly object _lock = new();

    public ProductHashStore()
    {
        _hashes = Load();
    }

    /// <summary>
    /// Retorna true si el producto cambió (o es nuevo). Actualiza el hash almacenado.
    /// </summary>
    public bool HasChanged(string codigo, string hashInput)
    {
        var newHash = ComputeHash(hashInput);

        lock (_lock)
        {
            // This call also records the new hash, so a second call with the same input returns
            // false. The change lives only in memory until Save runs.
            if (_hashes.TryGetValue(codigo, out var oldHash) && oldHash == newHash)
                return false;

            _hashes[codigo] = newHash;
            return true;
        }
    }

    /// <summary>
    /// Construye la cadena de input para el hash a partir de los campos relevantes del producto.
    /// </summary>
    public static string BuildHashInput(ProductoBatchItem p)
    {
        // Field order and separator are part of the hash. Reordering them, or a change in current
        // culture (number formatting), marks every product as changed. Codigo is the key, not part
        // of the input.
        return $"{p.Descripcion}|{p.PrecioVenta}|{p.Costo}|{p.Existencia}|{p.InvMinimo}|{p.InvMaximo}|{p.UsaInventario}|{p.Departamento}|{p.Proveedor}";
    }

    /// <summary>
    /// Persiste los hashes en disco.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(_hashes, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = false
                });
                // A write failure is ignored, so hashes recorded since the last successful save
                // are lost when the agent restarts.
                File.WriteAllText(FilePath, json);
            }
            catch
            {
                // Best effort — no bloquear el ciclo por un error de I/O local
            }
        }
    }

    /// <summary>
    /// Elimina hashes de productos que ya no existen (limpieza).
    /// </summary>
    public void Prune(HashSet<string> activeCodes)
    {
        lock (_lock)
        {
            // The keys are copied first because removing entries while enumerating the dictionary
            // throws.
            var toRemove = _hashes.Keys.Where(k => !activeCodes.Contains(k)).ToList();
            foreach (var key in toRemove)
                _hashes.Remove(key);
        }
    }

    public int Count
    {
        get { lock (_lock) { return _hashes.Count; } }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // Missing, unreadable or "null" content gives an empty store, and then every
                // product counts as changed.
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                       ?? new Dictionary<string, string>();
            }
        }
        catch { /* Si falla, empezamos de cero */ }
        return new Dictionary<string, string>();
    }

    private static string ComputeHash(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // The hex string has 64 characters, and the first 32 keep 128 bits.
        return Convert.ToHexString(bytes)[..32]; // 128 bits — suficiente para detección de cambios
    }
}

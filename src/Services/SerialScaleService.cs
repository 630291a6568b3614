using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace BrileVik.Windows.Services;

/// <summary>
/// Servicio COM/RS232 responsable de leer lecturas de báscula y normalizarlas.
/// La UI no debe interpretar frames RS232 directamente.
/// </summary>
public sealed class SerialScaleService : IDisposable
{
    /// <summary>
    /// Silence window for the TPV0 zero fallback; the check timer uses the same period, so zero
    /// appears between 0.9 and 1.8 s after the last valid read.
    /// </summary>
    private static readonly TimeSpan ZeroFallbackInterval = TimeSpan.FromMilliseconds(900);
    private readonly object _syncRoot = new();
    private readonly List<byte> _buffer = [];
    private SerialPort? _serialPort;
    private ScaleSettings _settings = new();
    private string _lastWeight = string.Empty;
    /// <summary>
    /// True until a non-zero weight is shown; while true, empty frames are treated as start-up
    /// noise and do not produce a zero.
    /// </summary>
    private bool _firstZero = true;
    private DateTime _lastWeightEmissionUtc = DateTime.MinValue;
    private DateTime _lastSerialActivityUtc = DateTime.MinValue;
    private DateTime _lastNormalizedReadUtc = DateTime.MinValue;
    private string _lastNormalizedReadWeight = string.Empty;
    private Timer? _tpv0CommandTimer;
    private Timer? _zeroFallbackTimer;
    private bool _disposed;

    public event EventHandler<ScaleWeightEventArgs>? WeightReceived;

    public bool IsRunning { get; private set; }

    public void Start(ScaleSettings settings)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SerialScaleService));
        }

        // Reiniciar es idempotente: evita que queden dos listeners/puertos activos.
        Stop();

        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Si la báscula está desactivada, no abrimos puerto y no consumimos el COM.
        if (!_settings.Enabled)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_settings.PortName))
        {
            throw new InvalidOperationException("La báscula está activa, pero no hay puerto COM seleccionado.");
        }

        // Data bits outside 5 to 8 fall back to 8; baud, parity and stop bits are fixed.
        int normalizedDataBits = NormalizeDataBits(_settings.DataBits);

        SerialPort serialPort = new SerialPort(_settings.PortName.Trim())
        {
            BaudRate = 9600,
            DtrEnable = true,
            Parity = Parity.None,
            StopBits = StopBits.One,
            DataBits = normalizedDataBits,
            ReadTimeout = 500,
            WriteTimeout = 500,
            Encoding = Encoding.UTF8
        };

        serialPort.DataReceived += SerialPort_DataReceived;
        // Open happens outside the lock; if it throws, the port is disposed, nothing has been
        // published and IsRunning stays false.
        try
        {
            serialPort.Open();
        }
        catch
        {
            serialPort.Dispose();
            throw;
        }

        // Publicamos el puerto bajo lock para que Stop/Dispose puedan cerrarlo sin carreras.
        lock (_syncRoot)
        {
            _buffer.Clear();
            _lastWeight = string.Empty;
            _firstZero = true;
            _lastWeightEmissionUtc = DateTime.MinValue;
            _lastSerialActivityUtc = DateTime.UtcNow;
            _lastNormalizedReadUtc = DateTime.MinValue;
            _lastNormalizedReadWeight = string.Empty;
            _serialPort = serialPort;
            IsRunning = true;
        }

        // FIAMM TPV02/QV900 en modo serie: en Windows la lectura TL5000/$+TL5000
        // funciona cuando enviamos "$" al puerto y la báscula responde con ASCII F8.
        if (_settings.UseTpv0TypeAProtocol)
        {
            // Polls the scale with "$" every 300 ms, starting immediately.
            _tpv0CommandTimer = new Timer(_ =>
            {
                WriteTpv0ReadCommand();
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(300));

            _zeroFallbackTimer = new Timer(_ =>
            {
                EmitZeroIfTpv0BecomesSilent();
            }, null, ZeroFallbackInterval, ZeroFallbackInterval);
        }
    }

    public void Stop()
    {
        // Timers are disposed first so no poll or fallback runs against a port being closed; a
        // callback already in flight can still run, which is why both read the port under the
        // lock.
        _tpv0CommandTimer?.Dispose();
        _tpv0CommandTimer = null;

        _zeroFallbackTimer?.Dispose();
        _zeroFallbackTimer = null;

        SerialPort? serialPort;
        lock (_syncRoot)
        {
            serialPort = _serialPort;
            _serialPort = null;
            _buffer.Clear();
            IsRunning = false;
        }

        if (serialPort == null)
        {
            return;
        }

        try
        {
            // Unsubscribing before Close keeps a late DataReceived from reading a closing port.
            serialPort.DataReceived -= SerialPort_DataReceived;
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
        }
        finally
        {
            serialPort.Dispose();
        }
    }

    private void WriteTpv0ReadCommand()
    {
        try
        {
            SerialPort? serialPort;
            lock (_syncRoot)
            {
                serialPort = _serialPort;
            }

            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.Write("$");
            }
        }
        catch
        {
            // Evitamos romper el puerto por un fallo puntual; el listener periódico se detendrá al cerrar.
        }
    }

    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            SerialPort serialPort = (SerialPort)sender;
            int bytesToRead = serialPort.BytesToRead;
            if (bytesToRead <= 0)
            {
                return;
            }

            byte[] buffer = new byte[bytesToRead];
            // Reads only what was reported available; partial frames wait in _buffer for the next
            // event.
            int readCount = serialPort.Read(buffer, 0, buffer.Length);
            if (readCount <= 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                // El Normal Mode de TPV02 transmite en bloques de 12 bytes:
                // CR + FLAG + 8 datos + CR + STATUS.
                _lastSerialActivityUtc = DateTime.UtcNow;

                for (int i = 0; i < readCount; i++)
                {
                    _buffer.Add(buffer[i]);
                }

                if (_settings.UseTpv0TypeAProtocol)
                {
                    ProcessTpv0TypeAFrames();
                }
                else
                {
                    ProcessLineDelimitedFrames();
                }
            }
        }
        catch
        {
            // Evitamos romper el puerto serie y la aplicación por una lectura puntual incompleta.
        }
    }

    private void ProcessTpv0TypeAFrames()
    {
        while (_buffer.Count >= 12)
        {
            // Layout CR, status, 8 data bytes, CR, flag; bytes 2 to 9 are the weight text and byte
            // 1 must be 'A' or 'B'.
            byte[] frame = _buffer.Take(12).ToArray();
            string rawWeight = Encoding.UTF8.GetString(frame, 2, 8);

            if (frame[1] != (byte)'A' && frame[1] != (byte)'B')
            {
                // Si el byte de status informa error, la peana muestra 0.00.
                // A veces el frame viene con status no A/B, pero los datos son todo espacios.
                // Eso también debe tratarse como cero real para no congelar la pantalla cliente.
                string possibleEmptyWeight = NormalizeWeight(rawWeight);
                if (string.IsNullOrWhiteSpace(possibleEmptyWeight))
                {
                    _buffer.RemoveRange(0, 12);
                    EmitNormalizedWeight(rawWeight, "tpv0_empty_invalid_frame");
                }
                else
                {
                    // Si hay datos pero status no válido, avanzamos 1 byte para intentar resincronizar.
                    _buffer.RemoveAt(0);
                }

                continue;
            }

            _buffer.RemoveRange(0, 12);
            EmitNormalizedWeight(rawWeight, "tpv0_valid_frame");
        }

        // Only reachable when fewer than 12 bytes remain after the loop, so in practice the
        // trimming does not trigger.
        if (_buffer.Count > 64)
        {
            _buffer.RemoveRange(0, _buffer.Count - 12);
        }
    }

    private void ProcessLineDelimitedFrames()
    {
        while (true)
        {
            int index = _buffer.IndexOf((byte)'\n');
            if (index < 0)
            {
                break;
            }

            byte[] frame = _buffer.Take(index).ToArray();
            // The '\n' is dropped too; a trailing '\r' is removed later by NormalizeWeight.
            _buffer.RemoveRange(0, index + 1);

            string raw = Encoding.UTF8.GetString(frame);
            EmitNormalizedWeight(raw, "line_delimited_frame");
        }

        // Bytes without a newline beyond 256 are discarded so a scale that never sends '\n' cannot
        // grow the buffer.
        if (_buffer.Count > 256)
        {
            _buffer.Clear();
        }
    }

    private void EmitZeroIfTpv0BecomesSilent()
    {
        try
        {
            lock (_syncRoot)
            {
                if (!_settings.Enabled || !_settings.UseTpv0TypeAProtocol || _serialPort == null || !_serialPort.IsOpen)
                {
                    return;
                }

                // The fallback fires only after a non-zero weight is displayed, so it never
                // repeats zeros.
                if (string.IsNullOrWhiteSpace(_lastWeight) || _lastWeight == "0")
                {
                    return;
                }

                DateTime nowUtc = DateTime.UtcNow;

                // En la QV900/TPV02 no llegamos a ver siempre frames A+0000000 o B+0000000.
                // Cuando la báscula está en cero puede aparecer "_+   ", datos vacíos con
                // status no válido o simplemente dejar de emitir lecturas válidas. Para TPV0
                // usamos LastNormalizedReadUtc como latido real de lectura válida; así forzamos
                // 0.00 si vuelan 900 ms seguidos sin nuevo peso normalizable.
                if (_lastNormalizedReadUtc == DateTime.MinValue)
                {
                    return;
                }

                if (nowUtc - _lastNormalizedReadUtc < ZeroFallbackInterval)
                {
                    return;
                }

                DiagnosticLogService.Info(
                    "Scale",
                    "Fallback cero TPV0 por ausencia de lectura válida",
                    new
                    {
                        _lastWeight,
                        _lastNormalizedReadWeight,
                        _lastNormalizedReadUtc,
                        _lastSerialActivityUtc,
                        silentMs = (int)(nowUtc - _lastNormalizedReadUtc).TotalMilliseconds
                    });

                // Forcing zero from empty input bypasses the start-up noise filter in
                // EmitNormalizedWeight.
                EmitNormalizedWeight(string.Empty, "tpv0_no_valid_weight_zero_fallback", forceZeroFromEmpty: true);
            }
        }
        catch
        {
            // Fallback best-effort: nunca debe romper lectura RS232.
        }
    }

    /// <summary>
    /// Called under _syncRoot; WeightReceived handlers therefore run while the lock is held and on
    /// serial or timer threads.
    /// </summary>
    private void EmitNormalizedWeight(string rawWeight, string source, bool forceZeroFromEmpty = false)
    {
        string normalized = NormalizeWeight(rawWeight);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // Al arrancar una TPV0/QV900, la báscula puede enviar primero datos vacíos
            // o inválidos. Si todavía no hemos visto un peso válido, ignoramos ese ruido.
            // Pero si ya estamos mostrando peso y la báscula pasa a datos vacíos, es un cero real.
            if (!forceZeroFromEmpty && (!_firstZero || _lastWeight == "0"))
            {
                return;
            }

            normalized = "0";
        }

        // Medimos último evento válido antes de filtrar igualdad.
        // Así el fallback solo se activa cuando la báscula no vuelve a emitir
        // ningún frame válido durante el intervalo de seguridad.
        DateTime nowUtc = DateTime.UtcNow;
        // Updated even for repeated values, so a steady weight keeps the silence fallback from
        // firing.
        _lastNormalizedReadUtc = nowUtc;
        _lastNormalizedReadWeight = normalized;

        if (normalized == _lastWeight)
        {
            return;
        }

        if (normalized == "0" && !_firstZero && _lastWeight == "0")
        {
            return;
        }

        // After a zero, _firstZero is false, which blocks further empty-frame zeros until a new
        // non-zero weight appears.
        _firstZero = normalized != "0";
        _lastWeight = normalized;
        _lastWeightEmissionUtc = nowUtc;

        DiagnosticLogService.Info(
            "Scale",
            "Peso normalizado emitido",
            new { source, rawWeight, normalized, forceZeroFromEmpty });

        WeightReceived?.Invoke(this, new ScaleWeightEventArgs(normalized));
    }

    /// <summary>
    /// Keeps digits and a leading minus, drops spaces and the decimal point, then leading zeros. "
    /// 01.250" gives "1250", "-0.005" gives "-5", "0.000" gives "0", and no digits gives "".
    /// </summary>
    private static string NormalizeWeight(string input)
    {
        string normalized = Regex.Replace(input ?? string.Empty, @"[^\d |\.\-]", string.Empty);
        normalized = normalized.Replace(" ", string.Empty);
        normalized = normalized.Replace(".", string.Empty);

        if (!Regex.IsMatch(normalized, @"\d"))
        {
            return string.Empty;
        }

        bool negative = normalized.StartsWith("-", StringComparison.Ordinal);
        // Any minus sign past the first character is dropped along with every other non-digit.
        string intValue = Regex.Replace(normalized, @"\D", string.Empty).TrimStart('0');

        if (intValue.Length == 0)
        {
            return "0";
        }

        return negative ? $"-{intValue}" : intValue;
    }

    private static int NormalizeDataBits(int dataBits)
    {
        if (dataBits < 5 || dataBits > 8)
        {
            return 8;
        }

        return dataBits;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
    }
}

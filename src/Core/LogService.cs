using System.Text;

namespace IxteBex.Core;

/// <summary>Журнал лаунчера: буфер в памяти (для окна логов) и файл <see cref="Constants.LogFile"/>.</summary>
public static class LogService
{
    private static readonly object Lock = new();
    private static readonly StringBuilder Buffer = new();

    /// <summary>Новая строка добавлена в буфер (вызывается из потока, который писал).</summary>
    public static event Action? BufferChanged;

    public static void Log(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);
    public static void Error(string message) => Write("ERROR", message);

    public static string Snapshot()
    {
        lock (Lock) return Buffer.ToString();
    }

    private static void Write(string level, string message)
    {
        string line = $"{DateTime.Now:HH:mm:ss} [{level}] {message}";
        lock (Lock)
        {
            Buffer.AppendLine(line);
            try
            {
                Directory.CreateDirectory(Constants.LogDir);
                File.AppendAllText(Constants.LogFile, line + Environment.NewLine);
            }
            catch { /* журнал в памяти остаётся */ }
        }
        BufferChanged?.Invoke();
    }
}

// A stand-in for the loader's logging, which can't be had here: each line goes to the console and to
// BepInEx/LogOutput.log, which every run starts anew.
using System.Runtime.CompilerServices;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging
{
    /// <summary>A named source of log lines.</summary>
    public class ManualLogSource(string sourceName)
    {
        static readonly HashSet<string> started = new();

        /// <summary>
        /// Every level is written at once, to the console and the file. The real ManualLogSource
        /// only raises its LogEvent, and any filtering, console output or file writing is left to
        /// the listeners.
        /// </summary>
        public void LogInfo(string data) => Write("Info", data);

        public void LogInfo(BepInExLogInterpolatedStringHandler data) => Write("Info", data.ToString());

        public void LogWarning(string data) => Write("Warning", data);

        public void LogWarning(BepInExLogInterpolatedStringHandler data) => Write("Warning", data.ToString());

        public void LogError(string data) => Write("Error", data);

        public void LogError(BepInExLogInterpolatedStringHandler data) => Write("Error", data.ToString());

        void Write(string level, string data)
        {
            string line = $"[{level,-7}:{sourceName}] {data}";
            Console.WriteLine(line);
            string file = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            lock (started)
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                if (started.Add(file)) File.WriteAllText(file, "");
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>Builds an interpolated log message.</summary>
    [InterpolatedStringHandler]
    public ref struct BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount)
    {
        DefaultInterpolatedStringHandler text = new(literalLength, formattedCount);

        public void AppendLiteral(string literal) => text.AppendLiteral(literal);

        public void AppendFormatted<T>(T value) => text.AppendFormatted(value);

        public void AppendFormatted<T>(T value, string format) => text.AppendFormatted(value, format);

        public override string ToString() => text.ToStringAndClear();
    }
}

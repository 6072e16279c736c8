using System;
using System.IO;
using System.Text;
using System.Threading;
using LiveScoreDesktop;

namespace LiveScore.Tests
{
    /// <summary>
    /// A data folder with the engine's source.json, and the client the window makes over it.
    /// </summary>
    internal sealed class Engine : IDisposable
    {
        public readonly string Directory = Path.Combine(Path.GetTempPath(), "ttlive-" + Guid.NewGuid().ToString("N"));
        public readonly LiveDataClient Client;
        public static readonly CancellationToken None = CancellationToken.None;

        public Engine(string source)
        {
            System.IO.Directory.CreateDirectory(Path.Combine(Directory, "engine"));
            if (source != null) Write(source);
            Client = new LiveDataClient(Directory);
        }

        /// <summary>
        /// Single quotes stand for double quotes, so the JSON fits in C# strings.
        /// </summary>
        public static string Json(string text) { return text.Replace('\'', '"'); }

        public void Write(string source) { File.WriteAllText(Path.Combine(Directory, "engine", "source.json"), Json(source), new UTF8Encoding(false)); }

        public void Dispose()
        {
            Client.Dispose();
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }
}

/*
 * Contract for a disposable renderer session that starts asynchronously from settings while
 * reporting progress, adjusts a native process launch, and writes diagnostics to a text writer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace BrimeRia
{
    public interface IRendererSession : IDisposable
    {
        Task Start(Settings settings, IProgress<string> progress);
        void Configure(System.Diagnostics.ProcessStartInfo native);
        void WriteDiagnostics(System.IO.TextWriter writer);
    }
}

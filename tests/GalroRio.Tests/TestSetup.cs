using System.Runtime.CompilerServices;

// The language (L) and Paths.Data are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalroRio.Tests;

/// <summary>Every test keeps the designer's saved state in a temporary folder of its own run.</summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init() =>
        Paths.Data = Path.Combine(Path.GetTempPath(), "galrorio-tests-" + Environment.ProcessId);
}

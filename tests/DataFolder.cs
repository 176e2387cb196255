using System.IO;
using Xunit;

namespace Meldevio.Tests;

/// <summary>
/// A fresh folder set as the program's data folder ("--data-directory") for one test.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataFolder : IDisposable
{
    public const string Name = "data folder";

    public DataFolder()
    {
        Path = Directory.CreateTempSubdirectory("nilo-test-").FullName;
        AppContext.SetData("NILO.DataFolder", Path);
    }

    public string Path { get; }

    public void Dispose()
    {
        AppContext.SetData("NILO.DataFolder", null);
        Directory.Delete(Path, recursive: true);
    }
}

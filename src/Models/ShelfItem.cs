/*
 * One file or folder on the shelf. Id keys its card animations; IsRemoving is set while the card
 * leaves, and HasPresented once its entrance has played.
 */
using System.IO;

namespace Meldevio.Models;

public sealed class ShelfItem
{
    public ShelfItem(string path, bool isDirectory)
    {
        Path = path;
        IsDirectory = isDirectory;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string Path { get; }
    public bool IsDirectory { get; }
    public bool IsRemoving { get; set; }
    public bool HasPresented { get; set; }

    /// <summary>
    /// The last part of the path; a drive root such as C:\ shows the path itself.
    /// </summary>
    public string Name
    {
        get
        {
            var name = System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            return name.Length == 0 ? Path : name;
        }
    }
}

/*
 * One reading of the system power status; records compare by value, so MainViewModel can skip an
 * unchanged poll.
 */
namespace Meldevio.Models;

public sealed record PowerInfo
{
    public static readonly PowerInfo Unknown = new() { Percent = -1 };

    /// <summary>
    /// -1 when Windows does not know the charge.
    /// </summary>
    public int Percent { get; init; }
    public bool OnAc { get; init; }
    public bool Charging { get; init; }
    public bool Present { get; init; }

    public bool IsPlugged => OnAc;
    public string PercentText => Percent >= 0 ? $"{Percent}%" : "--";
}

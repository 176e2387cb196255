using System.Windows;

namespace Meldevio.Controls;

/// <summary>
/// Dimensions of the notch: width, height and corner radius.
/// </summary>
public readonly record struct NotchSpec(double Width, double Height, double Radius);

namespace App.Avalonia.ViewModels;

/// <summary>
/// Card fit: the exact byte capacity of a tag type and whether the content fits into it.
/// </summary>
public sealed record TagFit(string Name, int Capacity, bool Fits)
{
    /// <summary>
    /// Example: Capacity 144 with Fits false reads "144 B" and a trailing cross.
    /// </summary>
    public string Label => Name + (Fits ? " ✓" : " ✗");
    public string CapacityText => $"{Capacity} B";
}

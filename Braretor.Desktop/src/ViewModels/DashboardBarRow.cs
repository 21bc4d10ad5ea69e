namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Полоска доли: подпись, значение текстом, доля 0…1 (длина полоски) и ключ кисти палитры.
/// </summary>
public sealed record DashboardBarRow(string Label, string ValueText, double Fraction, string BrushKey);

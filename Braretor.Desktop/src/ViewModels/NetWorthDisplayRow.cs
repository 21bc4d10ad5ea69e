namespace Braretor.Desktop.ViewModels;

/// <summary>Точка динамики чистого капитала.</summary>
public sealed record NetWorthDisplayRow(string DateText, string TotalText);

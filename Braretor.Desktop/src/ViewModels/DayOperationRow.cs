namespace Braretor.Desktop.ViewModels;

/// <summary>Операция выбранного на графике дня; Tone — ключ кисти палитры.</summary>
public sealed record DayOperationRow(string KindText, string AccountText, string AmountText, string Tone);

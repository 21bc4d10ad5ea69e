namespace Braretor.Desktop.ViewModels;

/// <summary>Долг в отчёте «Долги»; суммы — в валюте долга.</summary>
public sealed record DebtDisplayRow(
    string PartyName,
    string DirectionText,
    string DirectionColor,
    string DateText,
    string DueText,
    string AmountText,
    string RepaidText,
    string RemainingText,
    string StatusText,
    string Comment);

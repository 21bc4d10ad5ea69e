using System;

namespace Braretor.Desktop.ViewModels;

/// <summary>Строка позиции портфеля: тексты уже отформатированы, ResultColor — ключ кисти палитры.</summary>
public sealed record PositionRowViewModel(
    Guid InstrumentId,
    string Name,
    string Details,
    string ValueText,
    string ResultText,
    string ResultColor,
    string? XirrText);

using System;

namespace Braretor.Desktop.ViewModels;

/// <summary>Запись протокола переоценок; Date — ключ для удаления.</summary>
public sealed record ValuationRowViewModel(DateOnly Date, string DateText, string ValueText, string? Comment);

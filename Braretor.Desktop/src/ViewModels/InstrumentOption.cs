using System;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Инструмент в списке выбора. Равенство по значению: пересобранный список находит ту же запись по Id и подписи.
/// </summary>
public sealed record InstrumentOption(Guid Id, string Label)
{
    public override string ToString() => Label;
}

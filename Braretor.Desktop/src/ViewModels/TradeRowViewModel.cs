using System;

namespace Braretor.Desktop.ViewModels;

/// <summary>Недавняя сделка по инструменту одной строкой.</summary>
public sealed record TradeRowViewModel(Guid Id, string Text);

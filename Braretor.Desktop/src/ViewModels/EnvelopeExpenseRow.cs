namespace Braretor.Desktop.ViewModels;

/// <summary>Расход в карточке конверта; по операции и её дате открывается журнал месяца.</summary>
public sealed record EnvelopeExpenseRow(Guid OperationId, DateOnly Date, string DateText, string Title, string AmountText);

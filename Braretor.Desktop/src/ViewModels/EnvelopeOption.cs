namespace Braretor.Desktop.ViewModels;

/// <summary>Конверт для выбора в ComboBox (id + подпись).</summary>
public sealed record EnvelopeOption(Guid Id, string Label)
{
    public override string ToString() => Label;
}

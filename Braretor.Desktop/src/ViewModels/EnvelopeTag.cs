namespace Braretor.Desktop.ViewModels;

/// <summary>Метка на карточке конверта: текст и ключ кисти палитры.</summary>
public sealed record EnvelopeTag(string Text, string BrushKey);

using System;

namespace Braretor.Desktop.ViewModels;

/// <summary>Объект имущества в списке выбора для переоценки.</summary>
public sealed record AssetOption(Guid Id, string Name)
{
    public override string ToString() => Name;
}

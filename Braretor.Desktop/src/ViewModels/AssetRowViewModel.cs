using System;

namespace Braretor.Desktop.ViewModels;

/// <summary>Строка реестра имущества.</summary>
public sealed record AssetRowViewModel(Guid Id, string Name, string Details, string ValueText, bool IsArchived);

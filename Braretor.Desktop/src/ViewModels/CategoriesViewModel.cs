/*
 * Edits the category reference as two trees, expense and income, each two levels deep. Reload
 * reads the selected kind, with archived entries only when ShowArchived is set, and lists each
 * top-level category followed by its children. Categories not placed under a listed root are
 * appended afterwards, and the parent choices are rebuilt last. The form shares _editingId with
 * every command: Save adds a category while it is null and updates that category otherwise. Edit
 * sets the id, while CancelEdit, a change of kind and a successful save clear it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>
///     Option for the kind selector.
/// </summary>
public sealed record KindOption(CategoryKind Value, string Label)
{
    /// <summary>
    /// Selectors that render items through ToString show only the caption.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }
}

/// <summary>
///     Option for the parent selector.
/// </summary>
public sealed record ParentOption(Guid? Id, string Label)
{
    public override string ToString()
    {
        return Label;
    }
}

/// <summary>
///     A row of the categories list. Child categories are indented.
/// </summary>
public sealed record CategoryRowViewModel(Guid Id, string Name, bool IsChild, bool IsArchived, bool HasChildren)
{
    /// <summary>
    /// The button text is the opposite of the current state: archived rows offer to restore, active
    /// rows offer to archive.
    /// </summary>
    public string ArchiveActionLabel => IsArchived ? "Вернуть" : "В архив";

    /// <summary>
    /// Children are shifted 20 units to the left margin; top-level rows get a zero thickness.
    /// </summary>
    public Avalonia.Thickness Indent => IsChild ? new Avalonia.Thickness(20, 0, 0, 0) : default;
}

/// <summary>
///     Справочник «Статьи»: два дерева (расходы и доходы) по два уровня.
///     Форма добавляет статью или переименовывает выбранную и переносит её под другую статью первого уровня.
/// </summary>
public partial class CategoriesViewModel : ViewModelBase
{
    private readonly BookSession _session;

    // null — форма добавляет новую статью; иначе — id правимой статьи
    private Guid? _editingId;

    public CategoriesViewModel(BookSession session)
    {
        _session = session;
        // Assigning the backing field does not raise OnSelectedKindChanged, so the constructor
        // calls Reload once itself; the field must be set before that call, because Reload reads
        // SelectedKind.Value.
        _selectedKind = KindOptions[0];
        Reload();
    }

    public override string PageTitle => "Статьи";

    public override string PageSubtitle => "статьи доходов и расходов";

    public override string PageCrumb => "Справочники";

    /// <summary>Дерево: расходы или доходы.</summary>
    public IReadOnlyList<KindOption> KindOptions { get; } =
    [
        new(CategoryKind.Expense, "Расходы"),
        new(CategoryKind.Income, "Доходы"),
    ];

    /// <summary>Строки выбранного дерева: статья первого уровня, под ней — вложенные.</summary>
    public ObservableCollection<CategoryRowViewModel> Rows { get; } = [];

    /// <summary>Куда поместить статью: верхний уровень или под статью первого уровня того же дерева.</summary>
    public ObservableCollection<ParentOption> ParentOptions { get; } = [];

    [ObservableProperty] private KindOption _selectedKind;

    [ObservableProperty] private bool _showArchived;

    [ObservableProperty] private string _newName = "";

    [ObservableProperty] private ParentOption? _selectedParent;

    [ObservableProperty] private string? _error;

    public bool IsEditing => _editingId is not null;

    public string FormHeader => IsEditing ? "Правка статьи" : "Новая статья";

    /// <summary>
    /// The caption depends on IsEditing, so NotifyEditChanged must raise it whenever _editingId
    /// changes.
    /// </summary>
    public string SaveLabel => Shortcuts.WithCommit(IsEditing ? "Сохранить" : "Добавить");

    partial void OnSelectedKindChanged(KindOption value)
    {
        // Другое дерево — правка статьи из прежнего не продолжается.
        CancelEdit();
        Reload();
    }

    partial void OnShowArchivedChanged(bool value) => Reload();

    [RelayCommand]
    private void Save()
    {
        Error = null;
        // The name is trimmed before the check, so a name of only spaces is rejected like an empty
        // one.
        var name = NewName.Trim();
        if (name.Length == 0)
        {
            Error = "Укажите название статьи.";
            return;
        }

        var parentId = SelectedParent?.Id;
        try
        {
            if (_editingId is { } id)
            {
                // The edited category is found in a read that passes a null kind and includes
                // archived entries, so archived categories are found as well.
                var all = _session.Categories.GetAll(null, true);
                if (all.FirstOrDefault(c => c.Id == id) is not { } category)
                {
                    // If the category no longer exists, the form resets to add mode and the list
                    // is reread instead of an error being shown.
                    CancelEdit();
                    Reload();
                    return;
                }

                // Два уровня: статья с вложенными остаётся на первом уровне.
                if (parentId is not null && all.Any(c => c.ParentId == id))
                {
                    Error = "У статьи есть вложенные — она может быть только первого уровня.";
                    return;
                }

                // The loaded object is changed in place and then handed to Update; the kind is
                // left as it was.
                category.Name = name;
                category.ParentId = parentId;
                _session.Categories.Update(category);
            }
            else
            {
                // A new category takes the kind of the tree on screen; a null parentId puts it at
                // the first level.
                _session.Categories.Add(new Category { Name = name, Kind = SelectedKind.Value, ParentId = parentId });
            }
        }
        catch (Exception ex)
        {
            // The form stays in its current mode with the typed values, so the user can correct
            // them and save again.
            Error = ex.Message;
            return;
        }

        CancelEdit();
        Reload();
    }

    /// <summary>Поднимает статью в форму: имя и родителя.</summary>
    [RelayCommand]
    private void Edit(CategoryRowViewModel? row)
    {
        if (row is null || _session.Categories.GetAll(null, true).FirstOrDefault(c => c.Id == row.Id) is not { } category)
        {
            return;
        }

        _editingId = category.Id;
        NewName = category.Name;
        Error = null;
        NotifyEditChanged();
        // Список родителей без самой статьи строится после смены режима.
        ReloadParentOptions();
        // Parent choices hold only non-archived roots, so a category under an archived parent
        // falls back to the first-level option here.
        SelectedParent = ParentOptions.FirstOrDefault(p => p.Id == category.ParentId) ?? ParentOptions[0];
    }

    [RelayCommand]
    private void CancelEdit()
    {
        _editingId = null;
        NewName = "";
        Error = null;
        // Clearing the selection first makes ReloadParentOptions settle on the first-level option.
        SelectedParent = null;
        NotifyEditChanged();
        ReloadParentOptions();
    }

    [RelayCommand]
    private void ToggleArchive(CategoryRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // The new flag is the inverse of the row's flag as of the last Reload.
        _session.Categories.SetArchived(row.Id, !row.IsArchived);
        Reload();
    }

    /// <summary>Перечитывает дерево выбранного вида и список родителей.</summary>
    public void Reload()
    {
        var categories = _session.Categories.GetAll(SelectedKind.Value, ShowArchived);
        // A lookup returns an empty sequence for a missing key, so a root without children gets
        // HasChildren false instead of an exception.
        var children = categories.Where(c => c.ParentId.HasValue).ToLookup(c => c.ParentId!.Value);
        // This set records every id already placed under a root, so the loop below can find the
        // rest.
        var shown = new HashSet<Guid>();
        Rows.Clear();
        foreach (var root in categories.Where(c => c.ParentId is null))
        {
            Rows.Add(new CategoryRowViewModel(root.Id, root.Name, false, root.IsArchived, children[root.Id].Any()));
            shown.Add(root.Id);
            foreach (var child in children[root.Id])
            {
                Rows.Add(new CategoryRowViewModel(child.Id, child.Name, true, child.IsArchived, false));
                shown.Add(child.Id);
            }
        }

        // Вложенные статьи архивного (скрытого) родителя идут в конце.
        foreach (var orphan in categories.Where(c => !shown.Contains(c.Id)))
        {
            Rows.Add(new CategoryRowViewModel(orphan.Id, orphan.Name, true, orphan.IsArchived, false));
        }

        ReloadParentOptions();
    }

    private void ReloadParentOptions()
    {
        // The selected parent id is saved before the list is cleared, so the same choice can be
        // restored after the rebuild.
        var keep = SelectedParent?.Id;
        ParentOptions.Clear();
        ParentOptions.Add(new ParentOption(null, "— первый уровень —"));
        // Only non-archived roots of the current kind are offered, and the category being edited
        // is left out, so it cannot become its own parent.
        foreach (var root in _session.Categories.GetAll(SelectedKind.Value, false)
                     .Where(c => c.ParentId is null && c.Id != _editingId))
        {
            ParentOptions.Add(new ParentOption(root.Id, root.Name));
        }

        // If the saved parent is gone, for example archived or now the edited category, the
        // selection falls back to the first level.
        SelectedParent = ParentOptions.FirstOrDefault(p => p.Id == keep) ?? ParentOptions[0];
    }

    private void NotifyEditChanged()
    {
        // These properties are computed from a plain field, so their change notifications have to
        // be raised by hand.
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormHeader));
        OnPropertyChanged(nameof(SaveLabel));
    }
}

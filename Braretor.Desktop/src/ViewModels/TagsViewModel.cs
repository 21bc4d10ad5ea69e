using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Desktop.ViewModels;

/// <summary>Строка таблицы тегов: имя и в скольких операциях тег стоит.</summary>
public sealed record TagRowViewModel(Guid Id, string Name, int UsageCount)
{
    public string UsageText =>
        UsageCount > 0 ? $"в {UsageCount} оп." : "не используется";
}

/// <summary>
/// Справочник тегов: сетка всех тегов — имя и число операций с ним —
/// плюс форма «имя + Добавить/Сохранить + Error».
/// Правка строки поднимает её имя в форму, Добавить/Сохранить — одна кнопка.
/// Удаление из таблицы — через карточку-подтверждение «Да/Нет» (PendingDelete),
/// затем обновление сетки.
/// </summary>
public partial class TagsViewModel : ViewModelBase
{
    public override string PageTitle {
      get => "Теги";
    }
    public override string PageSubtitle {
      get => "метки расходных операций";
    }
    public override string PageCrumb {
      get => "Справочники";
    }
    private readonly BookSession session;

    /// <summary>
    /// One collection instance is cleared and refilled, so the Rows reference bound by the view
    /// never changes.
    /// </summary>
    private readonly ObservableCollection<TagRowViewModel> rows = new();

    // null — форма добавляет новый тег; иначе — id переименовываемого тега
    private Guid? editingId;

    // тег, ждущий подтверждения удаления; null — карточка «Да/Нет» скрыта
    [ObservableProperty] private string newName = "";
    [ObservableProperty] private string? error;
    [ObservableProperty] private TagRowViewModel? pendingDelete;

    public TagsViewModel(BookSession session)
    {
        this.session = session;
        Reload();
    }

    /// <summary>Теги со счётчиком ссылок.</summary>
    public ObservableCollection<TagRowViewModel> Rows { get => rows; }

    /// <summary>Форма переименовывает тег, а не добавляет новый.</summary>
    public bool IsEditing { get => editingId != null; }

    /// <summary>Надпись над полем имени — по режиму формы (добавление / переименование).</summary>
    public string FormHeader { get => IsEditing ? "Переименование тега" : "Новый тег"; }

    /// <summary>Подпись кнопки сохранения по режиму формы.</summary>
    public string SaveLabel {
      get => Controls.Shortcuts.WithCommit(IsEditing ? "Сохранить" : "Добавить");
    }
    [RelayCommand]
    private void Save()
    {
        Error = null;
        string text = NewName.Trim();
        if (text.Length == 0)
        {
            Error = "Укажите имя тега.";
            return;
        }

        // правка не сравнивает тег сам с собой
        Tag? byName = session.Tags.GetByName(text);
        // In add mode editingId is null, so any match counts as a duplicate. In rename mode the
        // tag's own current name passes.
        if (byName != null && byName.Id != editingId)
        {
            Error = "Тег с таким именем уже есть.";
            return;
        }

        try
        {
            if (editingId is Guid id)
            {
                Tag? tag = session.Tags.GetById(id);
                // If the tag is no longer found, nothing is saved and the form keeps its text and
                // edit mode.
                if (tag == null)
                {
                    return;
                }

                tag.Name = text;
                session.Tags.Update(tag);
            }
            else
            {
                session.Tags.Add(new Tag { Name = text });
            }

            // The form is reset only after a successful write. If Add or Update throws, the typed
            // name stays with the error shown.
            CancelEdit();
            Reload();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    /// <summary>Поднимает имя строки в форму, следующий Сохранить — переименование.</summary>
    [RelayCommand]
    private void Edit(TagRowViewModel row)
    {
        editingId = row.Id;
        NewName = row.Name;
        Error = null;
        // editingId is a plain field, so the properties that depend on the form mode have to be
        // raised by hand.
        NotifyEditChanged();
    }

    /// <summary>Возвращает форму в режим «Добавить» без сохранения.</summary>
    [RelayCommand]
    private void CancelEdit()
    {
        editingId = null;
        NewName = "";
        Error = null;
        NotifyEditChanged();
    }

    /// <summary>
    /// Derived from pendingDelete and raised from OnPendingDeleteChanged, not by the generator.
    /// </summary>
    public bool HasPendingDelete { get => pendingDelete != null; }

    /// <summary>Вопрос на карточке «Да/Нет»: для используемого тега предупреждает, что ссылки на него удалятся.</summary>
    public string PendingDeleteText {
      get => pendingDelete == null
        ? ""
        : pendingDelete.UsageCount > 0
            ? "Удалить тег «" + pendingDelete.Name + "»? Он используется в " +
              pendingDelete.UsageCount + " операциях — ссылки на него удалятся."
            : "Удалить тег «" + pendingDelete.Name + "»?";
    }
    [RelayCommand]
    private void RequestDelete(TagRowViewModel row)
    {
        Error = null;
        PendingDelete = row;
    }

    /// <summary>«Нет» в карточке — выйти без удаления.</summary>
    [RelayCommand]
    private void CancelDelete()
    {
        PendingDelete = null;
    }

    /// <summary>
    /// «Да» в карточке — удаляет тег; если он же правится на форме — сбрасывает правку.
    /// Затем прячет карточку и обновляет сетку.
    /// </summary>
    [RelayCommand]
    private void ConfirmDelete()
    {
        TagRowViewModel? row = pendingDelete;
        if (row == null)
        {
            return;
        }

        try
        {
            session.Tags.Delete(row.Id);
            // Resetting matters here: otherwise the next Save would look up the deleted id, find
            // nothing and save nothing.
            if (editingId == row.Id)
            {
                // правят этот же тег на форме
                CancelEdit();
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            // The card is hidden and the grid reloaded even after a failed delete. Reload does not
            // touch Error, so the message from the catch stays visible.
            PendingDelete = null;
            Reload();
        }
    }

    public void Reload()
    {
        var usage = session.Tags.GetUsageCounts();
        rows.Clear();
        foreach (Tag tag in session.Tags.GetAll())
        {
            // Tags with no entry in the usage map get 0 and show as unused.
            rows.Add(new TagRowViewModel(tag.Id, tag.Name, usage.GetValueOrDefault(tag.Id)));
        }
    }

    private void NotifyEditChanged()
    {
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormHeader));
        OnPropertyChanged(nameof(SaveLabel));
    }

    partial void OnPendingDeleteChanged(TagRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasPendingDelete));
        OnPropertyChanged(nameof(PendingDeleteText));
    }
}

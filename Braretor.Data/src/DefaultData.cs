/*
 * Seeds a new book with ten default expense and four default income categories through
 * CategoryRepository, adding nothing when the categories table already has any row.
 */
using Microsoft.Data.Sqlite;
using Braretor.Converters;
using Braretor.Core.Model;

namespace Braretor.Data;

// Набор категорий по умолчанию для новой книги.
public static class DefaultData
{
    public static void SeedDefaultCategories(SqliteConnection connection)
    {
        using (var check = connection.CreateTextCommand("SELECT COUNT(*) FROM categories;"))
        {
            // ExecuteScalar returns an object, so the count is converted to a long before the
            // check.
            var exists = Convert.ToInt64(check.ExecuteScalar()) > 0;
            if (exists) return; // категории уже есть — заново не добавляем
        }

        var repo = new CategoryRepository(connection);
        string[] expenseNames = ["Продукты", "Кафе и рестораны", "Транспорт", "Жильё и коммунальные", "Связь и интернет", "Здоровье", "Одежда и обувь", "Развлечения", "Подарки", "Прочие расходы"];
        string[] incomeNames = ["Зарплата", "Подработка", "Проценты и кэшбэк", "Прочие доходы"];

        // SortOrder restarts at 0 for each kind, so expenses get 0–9 and incomes 0–3, in array
        // order.
        for (int i = 0; i < expenseNames.Length; i++)
            repo.Add(new Category { Name = expenseNames[i], Kind = CategoryKind.Expense, SortOrder = i });
        for (int i = 0; i < incomeNames.Length; i++)
            repo.Add(new Category { Name = incomeNames[i], Kind = CategoryKind.Income, SortOrder = i });
    }
}

using System.IO;

namespace Braretor.Desktop.Services;

/// <summary>
/// Согласие на телеметрию. Программа никуда ничего не отправляет: здесь только хранится ответ
/// пользователя — в файле рядом с настройками программы.
/// </summary>
public sealed class TelemetryService(string consentPath)
{
    private const string Allowed = "allowed";
    private const string Declined = "declined";

    /// <summary>Вопрос ещё не задан: ответа нет.</summary>
    public bool IsPending => Answer is null;

    public bool IsAllowed => Answer == Allowed;

    public void Allow() => Save(Allowed);

    public void Decline() => Save(Declined);

    private string? Answer => File.Exists(consentPath) ? File.ReadAllText(consentPath).Trim() : null;

    private void Save(string answer)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(consentPath))!);
        File.WriteAllText(consentPath, answer);
    }
}

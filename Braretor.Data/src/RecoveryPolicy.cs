namespace Braretor.Data;

/// <summary>
/// Как восстановить доступ к книге при забытом пароле.
/// </summary>
public enum RecoveryPolicy
{
    /// <summary>Никак: без пароля книгу не открыть.</summary>
    None = 0,

    /// <summary>Ключ восстановления, показанный один раз при создании.</summary>
    RecoveryKey = 1,

    /// <summary>Подсказка к паролю.</summary>
    PasswordHint = 2,
}

using System.Linq;
using System.Reflection;

namespace MelsaLix.App.ViewModels;

/// <summary>
/// Группа серверов: заголовок и описание.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]   // имена членов — контракт с WPF-биндингами
public sealed class ServerGroup
{
    public ServerGroup(string title, string? description = null)
    {
        Title = title;
        // Null becomes an empty string so bindings never get null.
        Description = description ?? "";
    }

    /// <summary>Название группы; пустое — группа без заголовка.</summary>
    public string Title { get; }
    public bool HasTitle => Title.Length > 0;

    /// <summary>Описание группы; пустое, если его нет.</summary>
    public string Description { get; }

    /// <summary>Группа для Wi-Fi: «Wi-Fi», «wifi» или «Вай-Фай» в названии.</summary>
    public bool IsWifi
    {
        get
        {
            // Буквы-цифры в строчные — «WiFi», «wifi» и «Вай-Фай» дают одну подпись.
            var key = new string(Title.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            return key.Contains("wifi") || key.Contains("вайфай");
        }
    }

    public override string ToString() => Title;
}

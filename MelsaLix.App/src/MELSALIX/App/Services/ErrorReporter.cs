using System.Windows;
using MelsaLix.Core;

namespace MelsaLix.App.Services;

/// <summary>Reports an error nothing else handled: into MELSALIX.log and to the user, and the program goes on.</summary>
public static class ErrorReporter
{
    /// <summary>Set while a report is on screen: errors raised meanwhile are only logged, not stacked up.</summary>
    private static bool _showing;

    public static void Show(Exception error)
    {
        ErrorLog.Write("Необработанная ошибка", error);
        if (_showing) return;
        _showing = true;
        try
        {
            MessageBox.Show(
                $"Что-то пошло не так: {error.Message}\n\nПодробности — в MELSALIX.log рядом с программой. Программа продолжит работу.",
                "MELSALIX", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _showing = false;
        }
    }
}

using System.Windows.Media;
using SecManager.Core.Security;

namespace SecManager.App.Views
{
    public static class HealthStyle
    {
        public static Brush Color(Health h)
        {
            // Any state other than Good, Warning or Critical falls back to grey. A new brush is built
            // on every call.
            return h switch
            {
                Health.Good => new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)),
                Health.Warning => new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6)),
                Health.Critical => new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
                _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128))
            };
        }

        public static string Label(Health h)
        {
            // Unlisted states get the same "Unbekannt" fallback as in Color.
            return h switch
            {
                Health.Good => "In Ordnung",
                Health.Warning => "Hinweis",
                Health.Critical => "Problem",
                _ => "Unbekannt"
            };
        }
    }
}

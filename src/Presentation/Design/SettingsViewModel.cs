/*
 * Gives the designer a settings view model whose Localization property returns a new localized
 * Settings resource set.
 */
using VELNORA.Desktop.Properties;
using VELNORA.Desktop.Resources.Localization;
using Topics.Radical.Design;

namespace VELNORA.Desktop.Presentation.Design
{
    internal class SettingsViewModel : DesignTimeHost<Presentation.SettingsViewModel>
    {
        public SettingsViewModel()
        {
            Expose(v => v.Localization)
                .AsLocalizableResource()
                .WithStaticValue(new Resources.Localization.Settings());
        }
    }
}

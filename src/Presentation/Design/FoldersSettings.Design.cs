/*
 * Supplies design-time data for the folders settings view model by exposing its Localization
 * property as a localizable resource backed by a fixed FoldersSettings localization instance.
 */
using VELNORA.Desktop.Resources.Localization;
using Topics.Radical.Design;
using MC = VELNORA.Desktop.Presentation.Settings;

namespace VELNORA.Desktop.Presentation.Design
{
    class FoldersSettings : DesignTimeHost<MC.FoldersSettings>
    {
        public FoldersSettings()
        {
            Expose(v => v.Localization)
                .AsLocalizableResource()
                .WithStaticValue(new VELNORA.Desktop.Resources.Localization.FoldersSettings()); 
        }        
    }
}

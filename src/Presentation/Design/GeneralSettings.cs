/*
 * Supplies design-time values for the general settings view: localized strings, an auto-start
 * label with the application name filled in, and sample account models. Account and
 * AccountButtonText are computed from ShowEditAccount each time they are read. The cascade
 * notifications registered on that property make both of them refresh whenever it changes, so
 * toggling it in the designer switches between the editable and the read-only account layouts.
 */
using System;
using VELNORA.Desktop.Presentation.Model;
using VELNORA.Desktop.Presentation.Settings;
using VELNORA.Desktop.Properties;
using VELNORA.Desktop.Resources.Localization;
using Topics.Radical.Design;

namespace VELNORA.Desktop.Presentation.Design
{
    internal class GeneralSettings : DesignTimeHost<Settings.GeneralSettings>
    {
        public GeneralSettings()
        {
            Expose(v => v.Localization)
                .AsLocalizableResource()
                .WithStaticValue(new Resources.Localization.GeneralSettings());

            // The "{applicationName}" token in the localized text is replaced with the application
            // name from the settings, so the label shows the real product name.
            Expose(v => v.AutoStartOnWindowsLogonLabel)
                .WithStaticValue(Resources.Localization.GeneralSettings.AutoStartOnWindowsLogon.Replace("{applicationName}", Properties.Settings.Default.ApplicationName));

            this.Expose(v => v.Account)
                .WithDynamicValue((c) =>
                                      {
                                          if (this.ShowEditAccount)
                                          {
                                              return new EditAccountModel("sample username", "password", "foo");
                                          }
                                          else
                                          {
                                              return new ReadonlyAccountModel("sample displayname value", "sample displayname:", null, null, null, null);
                                          }
                                      });

            this.Expose(v => v.AccountButtonText)
                .WithDynamicValue((c) =>
                                      {
                                          // When editing is shown the button offers the login
                                          // text, otherwise the edit-account text.
                                          return this.ShowEditAccount ? Resources.Localization.GeneralSettings.LoginButtonText : Resources.Localization.GeneralSettings.EditAccountButtonText;
                                      });

            // Both dependent values come from lambdas that raise no change events of their own, so
            // without these cascades a change to ShowEditAccount would leave them stale.
            this.GetPropertyMetadata(() => this.ShowEditAccount)
                .AddCascadeChangeNotifications("Account")
                .AddCascadeChangeNotifications("AccountButtonText");
        }

        /// <summary>
        /// The value is kept in the host's property store, so the setter is where the change
        /// notifications, cascades included, start.
        /// </summary>
        public bool ShowEditAccount
        {
            get
            {
                return this.GetPropertyValue(() => this.ShowEditAccount); 
            }
            set
            {
                this.SetPropertyValue(() => this.ShowEditAccount, value); 
            }
        }
    }
}

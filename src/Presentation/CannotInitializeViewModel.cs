/*
 * Backs an error dialog telling the user that the client could not initialize its configuration
 * and will stop. The title and message are built from localized templates by replacing
 * placeholders with the application name and media hub folder name from settings. Accept closes
 * the dialog by broadcasting a close request that carries a true dialog result.
 */
using System;
using VELNORA.ComponentModel;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.Resources.Localization;
using System.Windows;

namespace VELNORA.Desktop.Presentation
{
	public class CannotInitializeViewModel : AbstractViewModel
	{
        private static readonly VELNORA.Desktop.Resources.Localization.Settings _localization = new VELNORA.Desktop.Resources.Localization.Settings();

        private readonly IMessageBroker broker;
        private readonly IApplicationConfiguration configuration;

        public CannotInitializeViewModel(IMessageBroker broker, IApplicationConfiguration configuration)
        {
            this.broker = broker;
            this.configuration = configuration;                   
        }

        public string WindowTitle
        {
            get
            {
                // Reuses the shutdown confirmation title template; only the literal token
                // {applicationName} is replaced, and a template without it is returned unchanged.
                return ShutdownConfirmation.WindowTitle.Replace("{applicationName}", VELNORA.Desktop.Properties.Settings.Default.ApplicationName);
            }
        }

        public VELNORA.Desktop.Resources.Localization.Settings LocalizationSettings
        {
            get
            {
                return CannotInitializeViewModel._localization;
            }
        }

        public string CannotInizializeError
        {
            get 
            { 
                // Rebuilt on every read; each {mediaHubFolderName} occurrence in the localized
                // text becomes the configured folder name.
                return VELNORA.Desktop.Resources.Localization.Settings.ErrorInitializingConfigSoAbortClient
                    .Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName);
             } 
        }



        public void Accept()
        {
            // DialogResult set to true marks the dialog as accepted for the view handling the
            // close request.
            broker.Broadcast(this, new CloseViewRequest(this)
            {
                DialogResult = true
            });            
        }

	}
}

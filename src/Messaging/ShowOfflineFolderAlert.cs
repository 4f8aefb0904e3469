/*
 * Describes the texts and buttons of the offline folder alert and receives the dialog result.
 */
using System;
using VELNORA.Desktop.Presentation;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Diagnostics;
using VELNORA.Desktop.Properties;

namespace VELNORA.Desktop.Messaging
{
    public class ShowOfflineFolderAlert
    {
        /// <summary>
        /// Defaults: a callback that ignores the result, a shown cancel button and the application
        /// name as title, so callers may set only the texts.
        /// </summary>
        public ShowOfflineFolderAlert()
        {
            ResultCallback = (r) => { };
            HasCancelButton = true;
            WindowTitle = Settings.Default.ApplicationName;
        }

        public string Description { get; set; }

        public string Note { get; set; }

        public string OkButtonText { get; set; }
        public string CancelButtonText { get; set; }
        public bool HasCancelButton { get; set; }


        public string WindowTitle { get; set; }
        public Action<bool?> ResultCallback { get; set; }
    }
}

/*
 * Wraps a file-system source configuration for editing with change tracking. It exposes the
 * configuration's OfflineFolderEnabled string flag as a boolean, together with the source key and
 * a localized display name.
 */
using System.Text;
using Topics.Radical.Windows.Presentation;
using VELNORA.ComponentModel;

namespace VELNORA.Desktop.Presentation.Model
{
    class FileSystemSourceConfigurationModel : AbstractMementoViewModel
    {
        private readonly IFileSystemSourceConfiguration configuration;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public FileSystemSourceConfigurationModel(IFileSystemSourceConfiguration configuration)
            : base(Topics.Radical.ComponentModel.ChangeTracking.ChangeTrackingRegistration.Auto)
        {
            this.configuration = configuration;

            // Only the string "1" maps to true, and any other value maps to false. Setting it as
            // the initial value makes it the baseline for change tracking.
            SetInitialPropertyValue(() => OfflineFolderEnabled, this.configuration.OfflineFolderEnabled == "1");
        }

        public bool OfflineFolderEnabled
        {
            get
            {
                return GetPropertyValue(() => OfflineFolderEnabled);
            }
            set
            {
                SetPropertyValue(() => OfflineFolderEnabled, value);
            }
        }

        public string SourceKey { get { return this.configuration.Key; } }

        /// <summary>
        /// The display name is looked up by key in the localized resources;
        /// ResourceManager.GetString returns null when the key has no entry.
        /// </summary>
        public string SourceName { get { return VELNORA.Desktop.Resources.Localization.SourcesKeyMapping.ResourceManager.GetString(SourceKey); } }
    }
}

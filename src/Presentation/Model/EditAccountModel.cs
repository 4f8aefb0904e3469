/*
 * Holds the user name, password and server typed on the General page while signed out.
 * GeneralSettings fills it with the stored user name and server and an empty password, and its
 * sign-in stops with an error if any of the three is blank.
 */
using Topics.Radical.Windows.Presentation;

namespace VELNORA.Desktop.Presentation.Model
{
    /// <summary>
    /// The account the user types in while signed out.
    /// </summary>
    class EditAccountModel : AbstractViewModel
    {
        public EditAccountModel(string username, string password, string server)
        {
            this.SetInitialPropertyValue(() => Username, username);
            this.SetInitialPropertyValue(() => Password, password);
            this.SetInitialPropertyValue(() => Server, server);
        }

        public string Username
        {
            get { return this.GetPropertyValue(() => Username); }
            set { this.SetPropertyValue(() => Username, value); }
        }

        /// <summary>
        /// On a successful sign-in this is handed to the configuration together with the user name
        /// and server.
        /// </summary>
        public string Password
        {
            get { return this.GetPropertyValue(() => Password); }
            set { this.SetPropertyValue(() => Password, value); }
        }

        public string Server
        {
            get { return this.GetPropertyValue(() => Server); }
            set { this.SetPropertyValue(() => Server, value); }
        }
    }
}

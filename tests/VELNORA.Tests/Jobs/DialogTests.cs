/*
 * Exercises the dialog view models resolved from the program's container. CloseViewRequest
 * messages are recorded to see which view closed and with what result. A helper lists the message
 * types of the registered handlers by reading the generic argument of each handler's base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Presentation;
using Xunit;
using Texts = VELNORA.Desktop.Resources.Localization.Settings;

namespace VELNORA.Tests.Jobs
{
    public class DialogTests
    {
        // Each dialog message has its handler; the dialogs show their texts and close with the answer the handler reports.
        [Fact]
        public void Dialogs_show_their_texts_and_close_with_the_answer()
        {
            using (var program = new ProgramContext())
            {
                // The listed types only have to be a subset of the handled ones, so extra handlers
                // do not fail the test.
                Assert.Subset(new HashSet<Type>(HandledMessages(program)), new HashSet<Type>
                {
                    typeof(ShowErrorMessage), typeof(ShowOfflineFolderAlert), typeof(ShowTermsAndConditionsAlert),
                    typeof(ShowUpdateAvailableAlert), typeof(ShowUpdateCompletedAlert), typeof(OpenMagicFolderInExplorer),
                });
                var closed = program.Record<CloseViewRequest>();
                var offline = program.Container.Resolve<OfflineMessageViewModel>();
                var terms = program.Container.Resolve<TermsAndConditionsViewModel>();
                var available = program.Container.Resolve<UpdateAvailableViewModel>();
                var completed = program.Container.Resolve<UpdateCompletedViewModel>();

                // Setting null makes these properties fall back: the cancel text to the localized
                // default, the note to an empty string.
                offline.CancelButtonText = null;
                completed.Note = null;
                Assert.Equal(Texts.CancelButtonText, offline.CancelButtonText);
                Assert.Equal("", completed.Note);
                Assert.Equal(Texts.TermsAndConditionsMessage, terms.TermsAndCondition);
                // The link InlinesBuilder makes of "{url command=Method}" runs that method of the view model.
                Assert.NotNull(terms.GetType().GetMethod(Regex.Match(terms.TermsAndCondition, @"\{url command=(\w+)\}").Groups[1].Value));
                Assert.Equal(Texts.UpdateAvailableMessage, available.UpdateAvailable);
                Assert.Equal(VELNORA.Desktop.Properties.Settings.Default.ApplicationName, terms.WindowTitle);

                offline.Enable();
                offline.Cancel();
                terms.Accept();
                terms.Cancel();
                available.Cancel();
                completed.Enable();
                completed.Cancel();
                // Enable and Accept close with true and Cancel with false; the update-available
                // dialog is only cancelled, so it closes once.
                Assert.Equal(new object[] { offline, offline, terms, terms, available, completed, completed }, closed.Select(c => c.ViewOwner));
                Assert.Equal(new bool?[] { true, false, true, false, false, true, false }, closed.Select(c => c.DialogResult));
            }
        }

        /// <summary>
        /// The message types of the handlers the program registers (the bootstrapper subscribes them at boot).
        /// </summary>
        internal static IEnumerable<Type> HandledMessages(ProgramContext program)
        {
            // Expects each handler class to derive directly from a base with a single generic
            // argument; Single throws otherwise.
            return program.Container.Kernel.GetAssignableHandlers(typeof(IHandleMessage))
                .Select(h => h.ComponentModel.Implementation.BaseType.GetGenericArguments().Single());
        }
    }
}

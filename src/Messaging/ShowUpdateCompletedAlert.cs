/*
 * Carries the texts of the update-completed dialog and its two callbacks; answerSetCallback must
 * be set before sending.
 */
using System;
using Topics.Radical.Windows.Presentation.ComponentModel;

namespace VELNORA.Desktop.Messaging
{
    public class ShowUpdateCompletedAlert
    {
        public ShowUpdateCompletedAlert()
        {

        }

        public string Description { get; set; }

        public string Note { get; set; }

        public string OkButtonText { get; set; }


        public Action answerSetCallback { get; set; }
        public Action answerSetCancelledCallback { get; set; }
    }
}

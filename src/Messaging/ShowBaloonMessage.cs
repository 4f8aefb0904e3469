/*
 * Carries the title, text and icon for a tray balloon and logs each message at Information level
 * when created; Callback is optional and set after construction.
 */
using System;
using System.Diagnostics;
using Hardcodet.Wpf.TaskbarNotification;
using Topics.Radical;
using Topics.Radical.Diagnostics;

namespace VELNORA.Desktop.Messaging
{
    public class ShowBaloonMessage
    {
        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        public ShowBaloonMessage(string messageTitle, string messageText, BalloonIcon icon)
        {
            MessageTitle = messageTitle;
            MessageText = messageText;
            Icon = icon;

            // The log line puts the icon first, then title and text in brackets.
            logger.Information("Show baloon {2}: [{0} - {1}]", messageTitle, MessageText, icon.ToString());
        }

        public string MessageTitle { get; private set; }

        public string MessageText { get; private set; }

        public BalloonIcon Icon { get; private set; }

        public Action Callback { get; set; }
    }
}

/*
 * Requests the terms and conditions alert; the answer callback is given at construction, the
 * optional cancel callback by property.
 */
using System;
using System.Windows;

namespace VELNORA.Desktop.Messaging
{
    public class ShowTermsAndConditionsAlert
    {
        public ShowTermsAndConditionsAlert(Action<TACAnswer> answerSetCallback)
        {
            this.answerSetCallback = answerSetCallback;
        }

        public string AlertText { get; private set; }

        public Action<TACAnswer> answerSetCallback { get; private set; }
        public Action answerSetCancelledCallback { get; set; }
    }

    /// <summary>
    /// Answer sent when the user accepts the terms.
    /// </summary>
    public class TACAnswer
    {
        public TACAnswer(bool val)
        {
            Accepted = val;
        }
        public bool Accepted { get; private set; }
    }
}

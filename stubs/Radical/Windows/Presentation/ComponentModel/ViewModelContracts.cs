// Stand-in for the Radical framework's view-model contracts (Topics.Radical.Windows.Presentation.ComponentModel).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Topics.Radical.Windows.Presentation.ComponentModel
{
    /// <summary>
    /// A view model that knows the view showing it.
    /// </summary>
    public interface IViewModel
    {
        DependencyObject View { get; set; }
    }

    public interface IExpectViewLoadedCallback
    {
        void OnViewLoaded();
    }

    public interface IExpectViewShownCallback
    {
        void OnViewShown();
    }

    public interface IExpectViewClosingCallback
    {
        void OnViewClosing(CancelEventArgs e);
    }

    public interface IExpectViewClosedCallback
    {
        void OnViewClosed();
    }

    public enum ValidationBehavior
    {
        Default
    }

    public interface ICanBeValidated
    {
        bool Validate();

        bool Validate(ValidationBehavior behavior);

        event EventHandler Validated;
    }

    /// <summary>
    /// Validates one entity and keeps the errors of the last validation by property name.
    /// </summary>
    public interface IValidationService
    {
        bool Validate();

        IEnumerable<string> InvalidProperties { get; }

        IEnumerable<string> GetPropertyErrors(string propertyName);

        /// <summary>
        /// Forgets the errors of the last validation.
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// The view model of a view is broadcast in a ViewModelShown message once the view is shown.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class NotifyShownAttribute : Attribute
    {
    }

    /// <summary>
    /// The view's view model is not released when the view closes; the caller releases it with
    /// ViewReleaseBehavior.Force.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ViewManualReleaseAttribute : Attribute
    {
    }

    public enum ViewDataContextSearchBehavior
    {
        Normal
    }

    public enum ViewReleaseBehavior
    {
        /// <summary>
        /// Releases unless the view class is marked ViewManualRelease.
        /// </summary>
        Default,
        Force
    }
}

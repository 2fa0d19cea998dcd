using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.Views;

public partial class AutomationTimerEditor : UserControl
{
    /// <summary>
    /// Records each error's rule when it is added, so removal clears the same rule even if the
    /// source's DataContext has changed since.
    /// </summary>
    private readonly Dictionary<ValidationError, AutomationRuleViewModel> _errorOwners =
        new Dictionary<ValidationError, AutomationRuleViewModel>();

    public AutomationTimerEditor()
    {
        InitializeComponent();
        // Receives errors bubbled from descendant bindings that raise validation notifications.
        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(OnInputError));
    }

    private void OnInputError(object sender, ValidationErrorEventArgs e)
    {
        if (e.Action == ValidationErrorEventAction.Added)
        {
            var source = e.OriginalSource as FrameworkElement;
            var owner = source == null ? null : source.DataContext as AutomationRuleViewModel;
            if (owner == null) return;
            _errorOwners[e.Error] = owner;
            owner.SetInputError(e.Error, true);
            return;
        }

        AutomationRuleViewModel rule;
        // Ignores removals for errors that were never recorded.
        if (!_errorOwners.TryGetValue(e.Error, out rule)) return;
        rule.SetInputError(e.Error, false);
        _errorOwners.Remove(e.Error);
    }
}

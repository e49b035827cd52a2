/*
 * Code-behind for the credential window. It takes the view model as DataContext, limits its height
 * to the screen, follows the keyboard input language, and decides whether a close may go ahead. A
 * close is refused when the view model is not closable or ViewClosing returns true, unless
 * ForceClose was called. Password fields block paste and drag-and-drop, and they push their
 * content to the field view model. An emptied Password in the view model empties the box. A true
 * HasConfigChanged makes the next layout pass move focus.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torderel.CalvaNor.CredentialUi.ViewModels;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.CredentialUi.Views;

/// <summary>
/// Interaction logic for CredentialUiWindow.xaml
/// </summary>
public partial class CredentialUiWindow
{
    private readonly ILogger _logger;

    public CredentialUiWindow(
        ILogger logger,
        CredentialUiViewModel dataContext)
    {
        _logger = logger;
        DataContext = dataContext;
        InitializeComponent();
        // For example, a virtual screen 1080 high gives a maximum height of 864.
        MaxHeight = SystemParameters.VirtualScreenHeight * 4 / 5;
        Closed += (_, _) =>
        {
           dataContext.ViewClosed?.Execute(null);
           // The handler added in the constructor is removed here, so the manager no longer refers
           // to the closed window.
           InputLanguageManager.Current.InputLanguageChanged -= Current_InputLanguageChanged;
        };
        this.InputLanguage = InputLanguageManager.Current.CurrentInputLanguage;

        InputLanguageManager.Current.InputLanguageChanged += Current_InputLanguageChanged;
    }

    public CultureInfo InputLanguage { get; private set; }

    private void Current_InputLanguageChanged(object? sender, InputLanguageEventArgs e)
    {
        this.InputLanguage = e.NewLanguage;
    }

    private bool ForcedClose { get; set; }

    public void ForceClose()
    {
        // The flag is set before Close so that OnClosing skips every veto.
        ForcedClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (ForcedClose)
        {
            e.Cancel = false;
            // Returning before base.OnClosing means Closing event subscribers are not notified for
            // a forced close.
            return;
        }

        var viewModel = (CredentialUiViewModel)DataContext;
        // Closable is checked first, so ViewClosing is not called at all for a window that is not
        // closable.
        if (!viewModel.Closable || (viewModel.ViewClosing != null && viewModel.ViewClosing.Invoke()))
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    public void ClearInputFocus()
    {
        // Both logical focus in the scope and keyboard focus are cleared, and then the window
        // itself takes focus.
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
        Keyboard.ClearFocus();
        Focus();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var dragStart = new Point(Left, Top);
        // DragMove returns only after the mouse is released, so the two positions bracket the
        // whole drag.
        DragMove();
        var dragEnd = new Point(Left, Top);

        // Movement within the system drag distance on both axes counts as a plain click.
        if (Math.Abs(dragStart.X - dragEnd.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(dragStart.Y - dragEnd.Y) <= SystemParameters.MinimumVerticalDragDistance)
        {
            // It was just a click! There is no input focus foreseen so if an InputField had focus we need to remove it.
            ClearInputFocus();
        }
    }

    private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CredentialUiWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // This only works under the assumption that the top of the window is in the center
        // and so we have to take that offset into account: We can't exceed both top AND bottom.
        var newHeight = e.NewSize.Height;

        // With VirtualScreenTop 0, height 1080, Top 500 and a new height of 700, the bottom would
        // be 1200, so Top becomes 380.
        if (Top + newHeight > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        {
            Top = SystemParameters.VirtualScreenHeight + SystemParameters.VirtualScreenTop - newHeight;
        }
    }

    public bool HasConfigChanged { get; set; }

    private void CredentialUiWindow_OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (!HasConfigChanged) return;
        // LayoutUpdated fires often, so the flag is reset at once and focus moves once per config
        // change.
        HasConfigChanged = false;

        var vm = (CredentialUiViewModel)DataContext;
        if (vm.InputFields.Count > 0)
        {
            // Focus goes to the first focusable element in tab order.
            MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
        else
        {
            Keyboard.Focus(this);
        }
    }

    private void CredentialUiWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        ScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    private bool isPasswordBox(object sender)
    {
        if (sender is UserControl userControl)
        {
            // A password field is recognized by the named part in its template, so this is false
            // until the template is applied.
            return userControl.Template?.FindName("LabeledPasswordBox", userControl) != null;
        }
        return false;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (isPasswordBox(sender)) {
            // disable pasting in password fields
            CommandManager.AddPreviewCanExecuteHandler(sender as UserControl, OnPreviewCanExecute);
            CommandManager.AddPreviewExecutedHandler(sender as UserControl, OnPreviewExecuted);
            // The box cannot be bound; its content goes to the field's view model on every change.
            var passwordBox = (PasswordBox)((UserControl)sender).Template.FindName("LabeledPasswordBox", (UserControl)sender);
            // SecurePassword is read on every change, so the view model gets a fresh instance each
            // time and PropertyChanged is raised.
            passwordBox.PasswordChanged += (_, _) => ((InputFieldConfigViewModel)passwordBox.DataContext).Password = passwordBox.SecurePassword;
            // Retry empties the field's Password, from any thread; the box is emptied with it.
            var field = (InputFieldConfigViewModel)passwordBox.DataContext;
            field.PropertyChanged += (_, args) =>
            {
                // When the user deletes the last character, this also runs. The box is already
                // empty, so Clear is skipped.
                if (args.PropertyName == nameof(field.Password) && field.Password?.Length == 0)
                {
                    // The view model may be changed off the UI thread, so the box is touched only
                    // through its dispatcher.
                    passwordBox.Dispatcher.Invoke(() =>
                    {
                        if (passwordBox.SecurePassword.Length > 0) passwordBox.Clear();
                    });
                }
            };
        }
    }

    private void OnPreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {  
        if (e.Command == ApplicationCommands.Paste)
        {
            // Reporting paste as not executable disables it in the box's menu and keyboard.
            e.CanExecute = false;
            e.Handled = true;
        }
    }

    private void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Command == ApplicationCommands.Paste)
        {
            // If a paste still reaches execution, marking it handled stops the box from acting on
            // it.
            e.Handled = true;
        }
    }

    private void UserControl_PreviewDragOver(object sender, DragEventArgs e)
    {
        // disable drag&drop to password fields
        if (isPasswordBox(sender))
        {
            // Handling the preview event stops the drag from reaching the password box.
            e.Handled = true;
        }
    }

    private void UserControl_PreviewDrop(object sender, DragEventArgs e)
    {
        // disable drag&drop to password fields
        if (isPasswordBox(sender))
        {
            // Handling the preview drop keeps dropped data out of the password box.
            e.Handled = true;
        }
    }
}

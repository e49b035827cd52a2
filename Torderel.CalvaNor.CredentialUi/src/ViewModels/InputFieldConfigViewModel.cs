/*
 * Holds the bindable state of one input field, which is a password or a plain text field as fixed
 * at construction. Changes are reported through INotifyPropertyChanged. The field's single error
 * is exposed through INotifyDataErrorInfo and attached to Password or Text, so bindings on the
 * matching property display it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;
using Torderel.CalvaNor.Ui.Styles.Common;

namespace Torderel.CalvaNor.CredentialUi.ViewModels
{
    public class InputFieldConfigViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        public InputFieldConfigViewModel(string id, bool isPassword)
        {
            Id = id;
            IsPassword = isPassword;
            // A one-slot array holds the error, and GetErrors returns it for any property name;
            // HasErrors, not the element count, tells whether an error is set.
            _error = new ErrorObject[1];
        }

        public string Id { get; }

        private string _caption = null;

        public string Caption
        {
            get => _caption;
            set => SetField(ref _caption, value);
        }

        private string _label = null;
        public string Label
        {
            get => _label;
            set => SetField(ref _label, value);
        }

        private string _hint = null;

        public string Hint
        {
            get => _hint;
            set => SetField(ref _hint, value);
        }

        private string _text = null;

        public string Text
        {
            get => _text;
            set => SetField(ref _text, value);
        }

        private SecureString? _password = null;
        /// <summary>
        /// For password fields the window assigns this from the box on every change.
        /// </summary>
        public SecureString? Password
        {
            get => _password;
            set => SetField(ref _password, value);
        }

        public bool IsPassword { get; }
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;

        public virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion

        #region INotifyDataErrorInfo
        public IEnumerable GetErrors(string propertyName)
        {
            return _error;
        }

        private readonly ErrorObject?[] _error;

        public ErrorObject? Error
        {
            get => _error[0];
            // There is no equality check, so each assignment raises ErrorsChanged and
            // PropertyChanged, even for the same value or for null again.
            set
            {
                _error[0] = value;
                // The error is reported on Password or on Text, matching the kind of field, and as
                // Error for the text under the password box.
                OnErrorsChanged(IsPassword ? nameof(Password) : nameof(Text));
                OnPropertyChanged();
            }
        }

        public bool HasErrors => _error[0] != null;

        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        protected virtual void OnErrorsChanged(string? propertyName = null)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
        #endregion
    }
}

/*
 * Base for view models that raises PropertyChanged only when a setter's value really changes, with
 * the property name filled in by the compiler. The SecureString overload compares contents through
 * IsEqualTo instead of references, and it takes ownership of what it stores.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.CalvaNor.Foundation.Extensions;

namespace Torderel.Security.SmartVerify.App.ViewModels.Common
{
    public abstract class BindableBase : IBindableBase
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);

            return true;
        }

        /// <summary>
        /// Chosen by overload resolution over the generic version whenever the field is a
        /// SecureString.
        /// </summary>
        protected bool SetProperty(ref SecureString storage, SecureString value, [CallerMemberName] string propertyName = null)
        {
            if (storage.IsEqualTo(value))
            {
                return false;
            }

            // The replaced instance is disposed, so no caller may keep using a SecureString after
            // replacing it through this overload.
            storage?.Dispose();
            storage = value;
            OnPropertyChanged(propertyName);

            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

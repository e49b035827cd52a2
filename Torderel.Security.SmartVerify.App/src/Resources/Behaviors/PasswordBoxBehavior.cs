using System.Security;
using System.Windows;
using System.Windows.Controls;
using Torderel.CalvaNor.Foundation.Extensions;

namespace Torderel.Security.SmartVerify.App.Resources.Behaviors
{
    /// <summary>
    /// PasswordBox.SecurePassword cannot be bound. This attached property hands it over both ways:
    /// typing sends a copy of the box's SecurePassword to the source, and a value the view model sets
    /// (a placeholder, or a new empty string that clears the box) is written into the box.
    /// </summary>
    public static class PasswordBoxBehavior
    {
        public static readonly DependencyProperty SecurePasswordProperty = DependencyProperty.RegisterAttached(
            "SecurePassword", typeof(SecureString), typeof(PasswordBoxBehavior),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSecurePasswordChanged));

        public static SecureString GetSecurePassword(PasswordBox passwordBox)
        {
            return (SecureString)passwordBox.GetValue(SecurePasswordProperty);
        }

        public static void SetSecurePassword(PasswordBox passwordBox, SecureString value)
        {
            passwordBox.SetValue(SecurePasswordProperty, value);
        }

        private static void OnSecurePasswordChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is PasswordBox passwordBox)
            {
                // Unhooked while the box is written, so a value from the view model is not sent
                // back to it as if the user had typed it.
                passwordBox.PasswordChanged -= OnPasswordChanged;
                if (args.NewValue is SecureString password && !password.IsEqualTo(passwordBox.SecurePassword))
                {
                    using var characters = password.ToUnprotectedCharacters();
                    passwordBox.Password = new string(characters.Values);
                }
                passwordBox.PasswordChanged += OnPasswordChanged;
            }
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            SetSecurePassword(passwordBox, passwordBox.SecurePassword);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Torderel.CalvaNor.Foundation;
using Torderel.CalvaNor.NotificationUi.Contract;
using MessageBoxResult = Torderel.CalvaNor.NotificationUi.Contract.MessageBoxResult;
using Microsoft.Extensions.Logging;

namespace Torderel.CalvaNor.NotificationUi;

/// <summary>
/// Fenster einer MessageBox: Symbol, Unterbeschriftung, Text, Hyperlinks und eine Reihe Buttons.
/// </summary>
public partial class MessageBoxWindow : Window
{
	private readonly ILogger _logger;
	private readonly UriLauncher _uriLauncher = new UriLauncher().Add(new DefaultHttpsLaunchDelegate());

	/// <summary>
	/// Konstruktor.
	/// </summary>
	/// <param name="buttons">Die Buttons von links nach rechts; der erste ist der Standard-Button.</param>
	public MessageBoxWindow(ILogger logger, string? text, string? caption, string? subCaption,
		IReadOnlyList<(string Text, MessageBoxResult Result)> buttons, MessageBoxIcon? icon, LinkConfig[]? links)
	{
		_logger = logger;
		InitializeComponent();
		Title = caption ?? string.Empty;
		SubCaptionText.Text = subCaption;
		SubCaptionText.Visibility = string.IsNullOrEmpty(subCaption) ? Visibility.Collapsed : Visibility.Visible;
		MessageText.Text = text;
		IconImage.Source = ToImageSource(icon);
		IconImage.Visibility = IconImage.Source is null ? Visibility.Collapsed : Visibility.Visible;
		LinkList.ItemsSource = links;

		// Wie bei der Windows-MessageBox gilt Schließen ohne Button als Abbrechen, als OK bei nur
		// einem OK-Button und als keine Antwort bei Ja/Nein.
		var cancel = buttons.Count == 1 ? buttons[0].Result : MessageBoxResult.Cancel;
		Result = buttons.Any(b => b.Result == cancel) ? cancel : MessageBoxResult.None;
		foreach (var (buttonText, result) in buttons)
		{
			var button = new Button
			{
				Content = buttonText,
				MinWidth = 75,
				Margin = new Thickness(8, 0, 0, 0),
				IsDefault = ButtonPanel.Children.Count == 0,
				IsCancel = result == cancel,
			};
			button.Click += (_, _) =>
			{
				Result = result;
				Close();
			};
			ButtonPanel.Children.Add(button);
		}
	}

	/// <summary>
	/// Der gewählte Button.
	/// </summary>
	public MessageBoxResult Result { get; private set; }

	private static BitmapSource? ToImageSource(MessageBoxIcon? icon)
	{
		var systemIcon = icon switch
		{
			MessageBoxIcon.Error => SystemIcons.Error,
			MessageBoxIcon.Question => SystemIcons.Question,
			MessageBoxIcon.Warning => SystemIcons.Warning,
			MessageBoxIcon.Information => SystemIcons.Information,
			_ => null,
		};
		return systemIcon is null
			? null
			: Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
	}

	private void Link_Click(object sender, RoutedEventArgs e)
	{
		var link = (LinkConfig)((Hyperlink)sender).DataContext;
		try
		{
			// Nur https-Adressen werden geöffnet.
			_uriLauncher.Launch(link.ActionUri);
		}
		catch (Exception ex)
		{
			_logger.LogWarning("Link {uri} not opened: {message}", link.ActionUri, ex.Message);
		}
	}
}

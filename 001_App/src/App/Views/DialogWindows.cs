using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using ReactiveUI;

namespace App.Views
{
	public sealed partial class FocusDismissWindow : MetroWindow, IViewFor<ActivationViewModel>
	{
		private bool isClosing;

		object IViewFor.ViewModel
		{
			get
			{
				return ViewModel;
			}
			set
			{
				ViewModel = (ActivationViewModel)value;
			}
		}

		public ActivationViewModel ViewModel { get; set; }

		public FocusDismissWindow()
		{
			InitializeComponent();
		}

		private void OnWindowClosing(object sender, CancelEventArgs e)
		{
			isClosing = true;
		}

		/// <summary>
		/// Calling Close while the window is already closing throws in WPF, so the flag set in
		/// OnWindowClosing blocks a second close.
		/// </summary>
		private void OnWindowLostFocus(object sender, RoutedEventArgs e)
		{
			if (!isClosing)
			{
				Close();
			}
		}

		/// <summary>
		/// Focus moving to an element inside this window does not close it; only focus leaving the
		/// window's visual tree does.
		/// </summary>
		private void OnWindowLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (!IsDescendantOf(e.NewFocus as DependencyObject, this) && !isClosing)
			{
				Close();
			}
		}

		/// <summary>
		/// Walks visual parents up to the root; a null element gives false.
		/// </summary>
		private bool IsDescendantOf(DependencyObject element, DependencyObject ancestor)
		{
			if (element == null || ancestor == null)
			{
				return false;
			}
			if (element == ancestor)
			{
				return true;
			}
			return IsDescendantOf(VisualTreeHelper.GetParent(element), ancestor);
		}
	}

	public sealed partial class PasswordPromptWindow : MetroWindow
	{
		private string password;

		public string Password()
		{
			return password;
		}

		private void SetPassword(string value)
		{
			password = value;
		}

		public PasswordPromptWindow()
		{
			InitializeComponent();
			base.WindowStyle = WindowStyle.ToolWindow;
			base.ResizeMode = ResizeMode.NoResize;
			base.ShowInTaskbar = false;
			base.Topmost = true;
			Activate();
			Focus();
		}

		private void OnPasswordKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				SetPassword(passwordBox.Password);
				base.DialogResult = true;
				Close();
			}
		}

		private void OnOkClick(object sender, RoutedEventArgs e)
		{
			SetPassword(passwordBox.Password);
			base.DialogResult = true;
			Close();
		}

		private void OnDeactivated(object sender, EventArgs e)
		{
			if (IsLoaded)
			{
				IsVisible.ToString();
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			Focus();
			passwordBox.Focus();
		}
	}
}

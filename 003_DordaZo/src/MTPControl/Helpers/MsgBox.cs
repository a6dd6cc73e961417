/*
 * Shows modal message boxes owned by the application's main window: a Yes/No question that returns
 * true only for Yes, and an OK-only error.
 */
using System.Windows;
using MessageBox = System.Windows.MessageBox;


namespace MTPControl.Helpers
{
	public static class MsgBox
	{
		public static bool ShowQuestion(string text)
		{
			if (MessageBox.Show(System.Windows.Application.Current.MainWindow, text , "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				return true;
			else
				return false;
		}

		public static void ShowError(string text)
		{
			MessageBox.Show(System.Windows.Application.Current.MainWindow, text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}
}

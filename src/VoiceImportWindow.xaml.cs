using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;

namespace Solrivik.Ust
{
	/// <summary>
	/// <para>[JA]</para>
	/// <para>歌声合成の楽譜（UST）インポートウィンドウ</para>
	/// <para>[EN]</para>
	/// <para>Import window for singing-voice scores (UST)</para>
	/// </summary>
	public partial class VoiceImportWindow : Window
	{
		/// <summary>
		/// <para>[JA]</para>
		/// <para>コンストラクタ</para>
		/// <para>[EN]</para>
		/// <para>Constructor</para>
		/// </summary>
		public VoiceImportWindow()
		{
			InitializeComponent();

			buttonBrowse.Click += BrowseClicked;
			buttonOK.Click += OKClicked;
			buttonCancel.Click += CancelClicked;
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>参照ボタン</para>
		/// <para>[EN]</para>
		/// <para>Browse button</para>
		/// </summary>
		private void BrowseClicked(object sender, RoutedEventArgs e)
		{
			var dialog = new OpenFileDialog() { Title = Resources.Get("ChoseFile"), Filter = Resources.Get("UstFilter") };
			if (dialog.ShowDialog(this) == true)
			{
				textFile.Text = dialog.FileName;
			}
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>OKボタン</para>
		/// <para>[EN]</para>
		/// <para>OK button</para>
		/// </summary>
		private void OKClicked(object sender, RoutedEventArgs e)
		{
			if (textFile.Text.Length == 0)
			{
				textMessage.Text = Resources.Get("ChoseFile");
				return;
			}

			UstFile ust;
			try
			{
				ust = UstFile.Load(textFile.Text);
			}
			catch (Exception ex)
			{
				// A file that cannot be read, or a note out of range, is reported here and the
				// score is left unchanged.
				textMessage.Text = ex.Message;
				return;
			}

			var part = new Part()
			{
				Name = Path.GetFileNameWithoutExtension(textFile.Text),
				Instrument = MainWindow.GetDefaultInstrument(),
				Color = PartColor.Generate(),
				Mute = false,
				Invisible = false,
				Panpot = 64,
			};
			part.SetID();
			ust.AddTo(MainWindow.Model.Editor.Score, part, MainWindow.Model.Editor.DefaultVolume);

			Close();
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>キャンセルボタン</para>
		/// <para>[EN]</para>
		/// <para>Cancel button</para>
		/// </summary>
		private void CancelClicked(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}

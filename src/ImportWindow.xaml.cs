/*
 * Imports MML from the clipboard and can first rewrite a line-based "name:data" layout into one
 * "MML@...;" string. The result is parsed into parts and tempos, and each part is given default
 * settings. The parts then either replace the open score or are appended to it. Clipboard or parse
 * errors appear in textMessage and leave the window open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Solrivik
{
	/// <summary>
	/// <para>[JA]</para>
	/// <para>MMLインポートウィンドウ</para>
	/// <para>[EN]</para>
	/// <para>MML import window</para>
	/// </summary>
	public partial class ImportWindow : Window
	{
		/// <summary>
		/// <para>[JA]</para>
		/// <para>コンストラクタ</para>
		/// <para>[EN]</para>
		/// <para>Constructor</para>
		/// </summary>
		public ImportWindow()
		{
			InitializeComponent();

			// Both combo boxes list the enum values as ints, and 4 is preselected in each.
			foreach (int item in Enum.GetValues(typeof(Numerator)))
			{
				comboNumerator.Items.Add(item);
			}

			comboNumerator.SelectedItem = 4;

			foreach (int item in Enum.GetValues(typeof(Denominator)))
			{
				comboDenominator.Items.Add(item);
			}

			comboDenominator.SelectedItem = 4;
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>OKボタン</para>
		/// <para>[EN]</para>
		/// <para>OK button</para>
		/// </summary>
		/// <param name="sender"><para>[JA]</para><para>イベントの発行者</para><para>[EN]</para><para>Sender of the event</para></param>
		/// <param name="e"><para>[JA]</para><para>引数</para><para>[EN]</para><para>Arguments</para></param>
		private void OKClicked(object sender, RoutedEventArgs e)
		{
			// <GetClipboardText-error>
			string mml;

			try
			{
				mml = Clipboard.GetText();

				if (mml == null)
				{
					textMessage.Text = Solrivik.Resources.Get("MmlNotExist");
					return;
				}
			}
			catch (Exception ex)
			{
				// エラーメッセージを、小画面で表示
				textMessage.Text = ex.Message;

				return;
			}

			// </GetClipboardText-error>

			// <ConvertSMLFormat>
			var lines = mml.Split('\n');

			// The text is treated as the line format when it has at least three lines and the
			// first has exactly one colon. From the third line on, each line with exactly one
			// colon adds its trimmed right side plus a comma, so "T:x", "-", "A:cde", "B:efg"
			// becomes "MML@cde,efg;".
			if (lines.Length >= 3 && lines[0].Split(':').Length == 2)
			{
				mml = "MML@";

				for (int i = 2; i < lines.Length; i++)
				{
					var line = lines[i];

					if (line.Split(':').Length == 2)
					{
						mml += line.Split(':')[1].Trim() + ",";
					}
				}

				// Drops the last comma; if no line qualified, the result is "MML@;".
				if (mml.EndsWith(","))
				{
					mml = mml.Remove(mml.Length - 1);
				}

				mml += ";";
			}
			// </ConvertSMLFormat>

			// <MML-parse-error>
			List<Part> parts;
			System.Collections.Generic.SortedDictionary<int, int> tempos;
			try
			{
				parts = Mml.Parse(mml, out tempos);
			}
			catch (Exception ex)
			{
				// エラーメッセージを、小画面で表示
				textMessage.Text = ex.Message;

				return;
			}
			// </MML-parse-error>

			foreach (var part in parts)
			{
				// Parsed parts carry only notes, so each gets the default instrument, a fresh
				// colour, a default name, Chord type and visible, unmuted state.
				part.Instrument = MainWindow.GetDefaultInstrument();
				part.Mute = false;
				part.Color = PartColor.Generate();
				part.Invisible = false;
				part.Name = Solrivik.Resources.Get("NewPart");
				part.Type = PartType.Chord;
			}

			// Overwrite replaces parts, clears comments, and resets tempos to the parsed ones or
			// to 120 at tick 0. Beats become a single beat at tick 0 from the combo selections,
			// and the cursor and active part return to 0.
			if (radioOverwrite.IsChecked.GetValueOrDefault())
			{
				// 不要なデータを消す
				MainWindow.Model.Editor.Score.Parts = parts;

				MainWindow.Model.Editor.Score.Comments.Clear();

				MainWindow.Model.Editor.Score.Tempos.Clear();

				if (tempos != null)
				{
					MainWindow.Model.Editor.Score.Tempos = tempos;
				}
				else
				{
					MainWindow.Model.Editor.Score.Tempos.Add(0, 120);
				}

				MainWindow.Model.Editor.Score.Beats.Clear();

				MainWindow.Model.Editor.Score.Beats.Add(0, new Beat()
				{
					Numerator = (Numerator)comboNumerator.SelectedItem,
					Denominator = (Denominator)comboDenominator.SelectedItem
				});

				// Both branches round part lengths up to whole bars and then append one bar.
				BucketModel.CeilingPartsLengthToBarSize(MainWindow.Model.Editor.Score);

				BucketModel.AppendBars(1, MainWindow.Model.Editor.Score);

				MainWindow.Model.Editor.Cursor = 0;

				MainWindow.Model.Editor.ActivePart = 0;
			}
			else
			{
				// Append mode keeps the existing tempos, beats, comments, cursor and active part.
				foreach (var part in parts)
				{
					MainWindow.Model.Editor.Score.Parts.Add(part);
				}

				BucketModel.CeilingPartsLengthToBarSize(MainWindow.Model.Editor.Score);

				BucketModel.AppendBars(1, MainWindow.Model.Editor.Score);
			}

			// Reached only on success; every failure returns earlier with the window still open.
			Close();
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>キャンセルボタン</para>
		/// <para>[EN]</para>
		/// <para>Cancel button</para>
		/// </summary>
		/// <param name="sender"><para>[JA]</para><para>イベントの発行者</para><para>[EN]</para><para>Sender of the event</para></param>
		/// <param name="e"><para>[JA]</para><para>引数</para><para>[EN]</para><para>Arguments</para></param>
		private void CancelClicked(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}

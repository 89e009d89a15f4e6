/*
 * Rescales the open score by a factor chosen in a combo box when OK is pressed. Note lengths, the
 * tick positions of beats, tempos and comments, and the tempo values themselves each pass through
 * Convert. The beat, tempo and comment maps are rebuilt and replaced whole, then the cursor is
 * reset and BucketModel adjusts the part lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;

namespace Solrivik;

/// <summary>
/// LengthConvertWindow.xaml の相互作用ロジック
/// </summary>
public partial class LengthConvertWindow : Window
{
	public LengthConvertWindow()
	{
		InitializeComponent();
		buttonOK.Click += (s, e) =>
		{
			foreach (var part in MainWindow.Model.Editor.Score.Parts)
			{
				foreach (var note in part.Notes)
				{
					note.Length = Convert(note.Length);
				}
			}
			// The beat at tick 0 is copied so the score always keeps a starting beat.
			var beats = new SortedDictionary<int, Beat>
			{
				{ 0, MainWindow.Model.Editor.Score.Beats[0] }
			};
			// Skip(1) leaves out the first entry, which the starting beat above already covers.
			// When two beats land on the same tick after scaling, TryAdd keeps the one added
			// first.
			foreach (var beat in MainWindow.Model.Editor.Score.Beats.Skip(1))
			{
				int tick = Convert(beat.Key);
				beats.TryAdd(tick, beat.Value);
			}
			MainWindow.Model.Editor.Score.Beats = beats;
			// Tick 0 stays at 0, so the starting tempo is kept, scaled as the others.
			var tempos = new SortedDictionary<int, int>();
			foreach (var tempo in MainWindow.Model.Editor.Score.Tempos)
			{
				int tick = Convert(tempo.Key);
				// Tempo values use the same factor and are clamped to 32..255. With divide by 3, a
				// tempo of 90 becomes 30 and is raised to 32.
				int value = Convert(tempo.Value);
				if (value < 32) value = 32;
				if (value > 255) value = 255;
				tempos.TryAdd(tick, value);
			}
			MainWindow.Model.Editor.Score.Tempos = tempos;
			var comments = new SortedDictionary<int, string>();
			foreach (var comment in MainWindow.Model.Editor.Score.Comments)
			{
				int tick = Convert(comment.Key);
				comments.TryAdd(tick, comment.Value);
			}
			MainWindow.Model.Editor.Score.Comments = comments;
			// Tick 0 means the same position after any factor, unlike the old cursor.
			MainWindow.Model.Editor.Cursor = 0;
			BucketModel.CeilingPartsLengthToBarSize(MainWindow.Model.Editor.Score);
			Close();
		};
		buttonCancel.Click += (s, e) =>
		{
			Close();
		};
	}

	private int Convert(int length)
	{
		// Tick 0, the score's start, stays at 0.
		if (length == 0)
		{
			return 0;
		}
		// Index 0 to 3 selects divide by 3, divide by 2, multiply by 2 and multiply by 3. Division
		// truncates, so 5 with index 0 becomes 1.
		if (combo.SelectedIndex == 0)
		{
			length /= 3;
		}
		else if (combo.SelectedIndex == 1)
		{
			length /= 2;
		}
		else if (combo.SelectedIndex == 2)
		{
			length *= 2;
		}
		else if (combo.SelectedIndex == 3)
		{
			length *= 3;
		}
		else
		{
			throw new InvalidOperationException();
		}
		// A nonzero input that truncates to 0 becomes 1, so 1 halved gives 1 and no note collapses
		// to length 0.
		if (length == 0)
		{
			length = 1;
		}
		return length;
	}
}

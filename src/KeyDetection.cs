/*
 * Picks a key name and a transpose amount for a score, either straight from a fixed mode or by
 * analysing notes near the cursor. ExecuteAsync returns null whenever the token is found cancelled
 * at one of its checkpoints. In Auto, Major and Minor modes it marks the pitch classes of up to 12
 * sounding notes per part from the cursor on. It then scores every shift of that set by how many
 * shifted keys are not sharps. Auto also checks one reference note to choose between the best
 * major and minor shift.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik;

/// <summary>
/// キーシグネチャを計算します。
/// </summary>
public class KeyDetection
{
	/// <summary>
	/// スコアを解析し、キーシグネチャを計算します。
	/// </summary>
	/// <param name="target">計算対象のスコアを指定します。</param>
	/// <param name="mode">キーシグネチャの計算方法を指定します。</param>
	/// <param name="cursor">解析を開始する位置を指定します。</param>
	public static async Task<KeyInfo?> ExecuteAsync(Score target, KeyDetectionMode mode, int cursor, CancellationTokenSource t)
	{
		// All work runs inside Task.Run. A null result means cancellation was seen, not that no
		// key was found; exceptions thrown inside reach the caller through the await.
		return await Task.Run(() =>
		{
			// Fixed modes skip all analysis. Each returns its resource name with a delta that
			// steps down by one per mode in the listed order, from CMajor (0) to BMajor (-11), so
			// DMajor gives -2.
			if (mode == KeyDetectionMode.CMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("CMajor"),
					TransposeDelta = 0,
				};
			}
			if (mode == KeyDetectionMode.DFlatMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("DFlatMajor"),
					TransposeDelta = -1
				};
			}
			if (mode == KeyDetectionMode.DMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("DMajor"),
					TransposeDelta = -2
				};
			}
			if (mode == KeyDetectionMode.EFlatMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("EFlatMajor"),
					TransposeDelta = -3
				};
			}
			if (mode == KeyDetectionMode.EMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("EMajor"),
					TransposeDelta = -4
				};
			}
			if (mode == KeyDetectionMode.FMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("FMajor"),
					TransposeDelta = -5
				};
			}
			if (mode == KeyDetectionMode.FSharpMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("FSharpMajor"),
					TransposeDelta = -6
				};
			}
			if (mode == KeyDetectionMode.GMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("GMajor"),
					TransposeDelta = -7
				};
			}
			if (mode == KeyDetectionMode.AFlatMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("AFlatMajor"),
					TransposeDelta = -8
				};
			}
			if (mode == KeyDetectionMode.AMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("AMajor"),
					TransposeDelta = -9
				};
			}
			if (mode == KeyDetectionMode.BFlatMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("BFlatMajor"),
					TransposeDelta = -10
				};
			}
			if (mode == KeyDetectionMode.BMajor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("BMajor"),
					TransposeDelta = -11
				};
			}
			// Minor fixed modes repeat the same 0 to -11 run starting at AMinor, so AMinor shares
			// delta 0 with CMajor and BMinor shares -2 with DMajor.
			if (mode == KeyDetectionMode.AMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("AMinor"),
					TransposeDelta = 0
				};
			}
			if (mode == KeyDetectionMode.BFlatMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("BFlatMinor"),
					TransposeDelta = -1
				};
			}
			if (mode == KeyDetectionMode.BMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("BMinor"),
					TransposeDelta = -2
				};
			}
			if (mode == KeyDetectionMode.CMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("CMinor"),
					TransposeDelta = -3
				};
			}
			if (mode == KeyDetectionMode.CSharpMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("CSharpMinor"),
					TransposeDelta = -4
				};
			}
			if (mode == KeyDetectionMode.DMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("DMinor"),
					TransposeDelta = -5
				};
			}
			if (mode == KeyDetectionMode.DSharpMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("DSharpMinor"),
					TransposeDelta = -6
				};
			}
			if (mode == KeyDetectionMode.EMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("EMinor"),
					TransposeDelta = -7
				};
			}
			if (mode == KeyDetectionMode.FMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("FMinor"),
					TransposeDelta = -8
				};
			}
			if (mode == KeyDetectionMode.FSharpMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("FSharpMinor"),
					TransposeDelta = -9
				};
			}
			if (mode == KeyDetectionMode.GMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("GMinor"),
					TransposeDelta = -10
				};
			}
			if (mode == KeyDetectionMode.GSharpMinor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				return new KeyInfo()
				{
					Name = Resources.Get("GSharpMinor"),
					TransposeDelta = -11
				};
			}
			// Any mode not matched above and not one of the three analysing modes throws, unless
			// cancellation is already requested, in which case null is returned instead.
			if (mode != KeyDetectionMode.Auto && mode != KeyDetectionMode.Major && mode != KeyDetectionMode.Minor)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				throw new System.InvalidOperationException();
			}
			if (t.IsCancellationRequested)
			{
				return null;
			}
			// One flag per pitch class in an octave, written by every part loop. Flags are only
			// ever set to true, so the order in which parts mark them does not change the result.
			bool[] keyBuckets = new bool[Pitch.NumKeysInOctave];

			// Parts are scanned in parallel, and NoScale parts add nothing.
			Parallel.ForEach(target.Parts, (part) =>
			{
				if (part.Type == PartType.NoScale)
					return;
				// length is the running end tick of note i within this part.
				int length = 0;
				for (int i = 0; i < part.Notes.Count; i++)
				{
					if (t.IsCancellationRequested)
					{
						return;
					}
					length += part.Notes[i].Length;
					// The first note whose end reaches the cursor starts the window. With lengths
					// 480, 480, 480 and cursor 700, it is note 1 (ending at 960). With cursor 960
					// it is still note 1, since a note ending exactly at the cursor counts. If the
					// part ends before the cursor, nothing is marked.
					if (length >= cursor)
					{
						int j = i;
						// Collects up to 12 non-rest notes from that note on. Rests are passed
						// over without being counted, so the window can span more than 12 entries.
						for (int k = 0; j < part.Notes.Count && k < 12; j++)
						{
							if (!part.Notes[j].IsRest)
							{
								// Pitch.ToRelativeKey folds each note to its class, so repeated
								// notes and octaves set the same flag.
								keyBuckets[Pitch.ToRelativeKey(part.Notes[j].Key)] = true;
								k++;
							}
						}
						break;
					}
				}
			});
			if (t.IsCancellationRequested)
			{
				return null;
			}
			// Starting at int.MinValue makes transform 0 the first best. With no flags set, both
			// deltas therefore stay 0.
			int majorCount = int.MinValue;
			int majorTransposeDeltaForMajor = 0;
			int minorCount = int.MinValue;
			int minorTransposeDeltaForMinor = 0;
			// Tries every shift of the marked set: for major each class is moved up by transform,
			// for minor down. A class counts when the shifted key is not a sharp according to
			// Pitch.IsSharp.
			for (int transform = 0; transform < Pitch.NumKeysInOctave; transform++)
			{
				if (t.IsCancellationRequested)
				{
					return null;
				}
				int majorCountOfThisTransform = 0;
				int minorCountOfThisTransform = 0;
				for (int key = 0; key < keyBuckets.Length; key++)
				{
					if (keyBuckets[key])
					{
						if (!Pitch.IsSharp(Pitch.ToKeyInOctave4(key + transform)))
						{
							majorCountOfThisTransform++;
						}
						if (!Pitch.IsSharp(Pitch.ToKeyInOctave4(key - transform)))
						{
							minorCountOfThisTransform++;
						}
					}
				}
				// Strict greater-than keeps the smallest transform among ties: if shifts 0 and 5
				// both score 7, 0 is kept.
				if (majorCountOfThisTransform > majorCount)
				{
					majorCount = majorCountOfThisTransform;
					majorTransposeDeltaForMajor = transform;
				}
				if (minorCountOfThisTransform > minorCount)
				{
					minorCount = minorCountOfThisTransform;
					minorTransposeDeltaForMinor = transform;
				}
			}
			if (t.IsCancellationRequested)
			{
				return null;
			}
			// Auto needs one more clue: a reference note taken from the ends of the parts and
			// checked against both best shifts.
			if (mode == KeyDetectionMode.Auto)
			{
				// If no part has a sounding note, this starting value is used as the reference key
				// unchanged.
				int firstNoteKey = 107;
				int latestNoteEnd = 0;
				foreach (var part in target.Parts)
				{
					if (part.Type == PartType.NoScale)
					{
						continue;
					}
					// After the inner loop these hold the part's last non-rest note and its end
					// tick. Trailing rests advance tick but not currentNoteEnd.
					int currentNoteKey = 107;
					int currentNoteEnd = 0;
					int tick = 0;
					foreach (var note in part.Notes)
					{
						if (t.IsCancellationRequested)
						{
							return null;
						}
						tick += note.Length;
						if (!note.IsRest)
						{
							currentNoteKey = note.Key;
							currentNoteEnd = tick;
						}
					}
					// Only a part whose last note ends strictly later than all earlier parts can
					// update the reference, and then only to a lower key. With part A ending at
					// 1920 on key 60 and part B ending at 1920 on key 48, B does not end later, so
					// 60 is kept.
					if (currentNoteEnd > latestNoteEnd)
					{
						latestNoteEnd = currentNoteEnd;
						if (currentNoteKey < firstNoteKey)
						{
							firstNoteKey = currentNoteKey;
						}
					}
				}
				// The reference note is shifted by each best transform, up for major and down for
				// minor as in the scoring loop, then reduced to a relative key.
				var relativeMajorTonicKey = Pitch.ToRelativeKey(Pitch.ToKeyInOctave4(firstNoteKey + majorTransposeDeltaForMajor));
				var relativeMinorTonicKey = Pitch.ToRelativeKey(Pitch.ToKeyInOctave4(firstNoteKey - minorTransposeDeltaForMinor));
				// Major is chosen if either shifted reference lands on relative key 0, 4 or 7.
				// Minor is chosen only when neither does.
				bool useMajor =
					(relativeMajorTonicKey is 0 or 4 or 7) ||
					(relativeMinorTonicKey is 0 or 4 or 7);
				if (useMajor)
				{
					// The major key is rebuilt around 4 from the negated shift, and TransposeDelta
					// is the negated relative key of that result. The Major branch below computes
					// the same pair.
					var majorKey = Pitch.ToAbsoluteKey(4, -majorTransposeDeltaForMajor);
					return new KeyInfo()
					{
						Name = Pitch.ToMajorKeyName(majorKey),
						TransposeDelta = -Pitch.ToRelativeKey(majorKey)
					};
				}
				else
				{
					// The minor key uses the shift without negation, matching the Minor branch
					// below.
					var minorKey = Pitch.ToAbsoluteKey(4, minorTransposeDeltaForMinor);
					return new KeyInfo()
					{
						Name = Pitch.ToMinorKeyName(minorKey),
						TransposeDelta = -Pitch.ToRelativeKey(minorKey)
					};
				}
			}
			else if (mode == KeyDetectionMode.Major)
			{
				var key = Pitch.ToAbsoluteKey(4, -majorTransposeDeltaForMajor);
				return new KeyInfo()
				{
					Name = Pitch.ToMajorKeyName(key),
					TransposeDelta = -Pitch.ToRelativeKey(key),
				};
			}
			else if (mode == KeyDetectionMode.Minor)
			{
				var key = Pitch.ToAbsoluteKey(4, minorTransposeDeltaForMinor);
				return new KeyInfo()
				{
					Name = Pitch.ToMinorKeyName(key),
					TransposeDelta = -Pitch.ToRelativeKey(key),
				};
			}
			else
			{
				// The mode check above admits only Auto, Major and Minor at this point, so this
				// throw is not reached.
				throw new System.InvalidOperationException();
			}
		});
	}
}

/// <summary>
/// Result of ExecuteAsync. Fixed modes set TransposeDelta from 0 to -11; analysing modes set it to
/// the negated relative key of the chosen key, with Name from Pitch.
/// </summary>
public class KeyInfo
{
	public string? Name;
	public int TransposeDelta;
}

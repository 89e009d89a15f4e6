/*
 * Computes chord-completion suggestions for the notes under the editor cursor on a thread-pool
 * task. ExecuteAsync collects the cursor notes and hands them to one of two searches chosen by the
 * menu's suggestion mode. The intersect search looks for the one missing key that would complete a
 * registered chord, one of its inversions or one of its omission forms. The stacked search only
 * tries one-interval entries above the highest sounding note. Both run each candidate through
 * Matches, apply the favorite and diatonic options, and set the time span the suggestion covers; a
 * cancelled token makes every stage return null.
 */
namespace Solrivik;

public class ChordSuggestioner
{
    /// <summary>
    /// Returns null if the token was cancelled, while a disabled mode or an empty cursor yields the
    /// initialized, empty result, so callers can tell cancellation from nothing to suggest. Modes
    /// other than Intersect and Stacked fall through and return that result unchanged.
    /// </summary>
    public static async Task<ChordSuggestion> ExecuteAsync(EditorModel target, ChordSettingModel setting, MenubarModel mode, int transposeToC, CancellationTokenSource token)
        => await Task.Run(() =>
        {
            ChordSuggestion result = new ChordSuggestion();
            result.SetInitialValue();

            // サジェスチョン無効
            if (mode.SuggestionMode == ChordSuggestionMode.Disable)
            {
                return result;
            }

            // カーソル位置の音符一覧を取得する
            List<Location> notes = BucketModel.GetNotesOnCursor(target).Select(n => n.Location).
                Where(n => target.Score.Parts[n.Part].Type != PartType.NoScale && !target.Score.Parts[n.Part].Notes[n.Index].Editing).ToList();
            if (token.IsCancellationRequested)
            {
                return null;
            }
            else if (notes.Count == 0)
            {
                return result;
            }

            if (mode.SuggestionMode == ChordSuggestionMode.Intersect)
            {
                result = GetIntersectChords(target, setting, notes, mode, transposeToC, result, token);
            }
            else if (mode.SuggestionMode == ChordSuggestionMode.Stacked)
            {
                result = GetStackedChords(target, setting, notes, mode, transposeToC, result, token);
            }

            return result;
        });

    /// <summary>
    /// Suggests the single key that, added to the cursor notes, completes a registered chord. An
    /// entry is tried only when its distance count equals the number of distinct pitch classes
    /// sounding, because Matches walks one distance per chord tone after the root and the test key
    /// supplies the one tone that is missing.
    /// </summary>
    private static ChordSuggestion GetIntersectChords(EditorModel target, ChordSettingModel setting, List<Location> notes, MenubarModel mode, int transposeToC, ChordSuggestion result, CancellationTokenSource token)
    {
        Location root = FindRoot(target, notes);
        if (token.IsCancellationRequested)
        {
            return null;
        }

        // 鍵盤の打鍵状態を記録し、何個の鍵盤が押されているかカウントする。
        bool[] isKeyDown = new bool[Pitch.NumKeysInOctave];
        foreach (Location note in notes)
        {
            // Keys are folded to pitch classes here, so the same note in two octaves counts once:
            // a C, an octave-higher C and an E give pressedKeyCount 2.
            isKeyDown[Pitch.ToRelativeKey(target.Score.Parts[note.Part].Notes[note.Index].Key)] = true;
        }
        int pressedKeyCount = isKeyDown.Where(k => k).Count();

        // Exact keys already sounding; a suggestion at one of these keys is dropped below.
        HashSet<int> knownKeys = new HashSet<int>();
        foreach (Location l in notes)
        {
            if (!knownKeys.Contains(target.Score.Parts[l.Part].Notes[l.Index].Key))
            {
                knownKeys.Add(target.Score.Parts[l.Part].Notes[l.Index].Key);
            }
        }

        // 登録されているコードで処理する
        foreach (ExplodedChord config in setting.Chords)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            // 個数が合わなければスキップ
            if (config.Base.Distances.Count == pressedKeyCount)
            {
                // 基本形で試す
                // ベースとなるコード表記がチェックを通っているかしらべる
                if (config.Base.IsFavorite || !mode.SuggestFavoriteChordOnly)
                {
                    if (Matches(config.Base, notes, root, target, out int key))
                    {
                        // For the diatonic option the test key is shifted by transposeToC and
                        // folded into octave 4 before the IsSharp check, so the filter judges it
                        // after transposing to C.
                        if (!mode.SuggestDiatonicChordOnly || !Pitch.IsSharp(Pitch.ToKeyInOctave4(key + transposeToC)))
                        {
                            // 8度離れた位置にあるキー一覧を取得する
                            IEnumerable<int> keys = Pitch.GetPerfect8thKeys(key).Where(k => !knownKeys.Contains(k));

                            foreach (int suggestionKey in keys)
                            {
                                result.Nodes.Add(new SuggestionNode() { Name = config.Base.Name, Key = suggestionKey, IsFavorite = config.Base.IsFavorite });
                            }
                        }
                    }
                }
            }

            // 転回型で試す
            foreach (Chord inversion in config.Inversions)
            {
                // 個数が合わなければスキップ
                if (inversion.Distances.Count == pressedKeyCount)
                {
                    if (inversion.IsFavorite || !mode.SuggestFavoriteChordOnly)
                    {
                        // このコードは成立しているか
                        if (Matches(inversion, notes, root, target, out int key))
                        {
                            if (!mode.SuggestDiatonicChordOnly || !Pitch.IsSharp(Pitch.ToKeyInOctave4(key + transposeToC)))
                            {
                                // 8度離れた位置にあるキー一覧を取得する
                                IEnumerable<int> keys = Pitch.GetPerfect8thKeys(key).Where(k => !knownKeys.Contains(k));

                                foreach (int suggestionKey in keys)
                                {
                                    result.Nodes.Add(new SuggestionNode() { Name = inversion.Name, Key = suggestionKey, IsFavorite = inversion.IsFavorite });
                                }
                            }
                        }
                    }
                }
            }

            // 省略型で試す
            foreach (Chord omission in config.Omissions)
            {
                // 個数が合わなければスキップ
                if (omission.Distances.Count == pressedKeyCount)
                {
                    if (omission.IsFavorite || !mode.SuggestFavoriteChordOnly)
                    {
                        // このコードは成立しているか
                        if (Matches(omission, notes, root, target, out int key))
                        {
                            if (!mode.SuggestDiatonicChordOnly || !Pitch.IsSharp(Pitch.ToKeyInOctave4(key + transposeToC)))
                            {
                                // 8度離れた位置にあるキー一覧を取得する
                                IEnumerable<int> keys = Pitch.GetPerfect8thKeys(key).Where(k => !knownKeys.Contains(k));

                                // すでに同じ鍵盤に対する表記がなければ
                                foreach (int suggestionKey in keys)
                                {
                                    // An omission form is added only where no entry processed so
                                    // far, from any chord, already suggested that key; base and
                                    // inversion forms skip this check and can share a key with
                                    // each other.
                                    if (result.Nodes.Where(n => n.Key == suggestionKey).Count() == 0)
                                    {
                                        result.Nodes.Add(new SuggestionNode() { Name = omission.Name, Key = suggestionKey, IsFavorite = omission.IsFavorite });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        if (token.IsCancellationRequested)
        {
            return null;
        }

        if (result.Nodes.Count > 0)
        {
            // The suggestion covers the overlap of all cursor notes, from the latest start to the
            // earliest end, inclusive: notes spanning 4 to 11 and 8 to 15 give Start 8 and Length
            // 4.
            int start = -1;
            int end = int.MaxValue;
            foreach (Location loc in notes)
            {
                // 該当の音符が何秒から始まっているかを取得する。
                List<Note> notesBucket = BucketModel.PartToBucket(target.Score.Parts[loc.Part].Notes);
                int noteStart = BucketModel.GetNoteStartPosition(notesBucket, target.Cursor);
                int noteEnd = BucketModel.GetNoteEndPosition(notesBucket, noteStart);
                start = Math.Max(start, noteStart);
                end = Math.Min(end, noteEnd);
            }
            result.Start = start;
            result.Length = end - start + 1;
        }

        if (token.IsCancellationRequested)
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// Picks the lowest note on a Root part; if no such note exists, the lowest of all notes.
    /// Returns null only for an empty list.
    /// </summary>
    private static Location FindRoot(EditorModel target, List<Location> notes)
    {
        // ルートトラック上の音符を見つける
        int lowest = int.MaxValue;
        Location lowestLocation = null;
        foreach (Location loc in notes)
        {
            if (target.Score.Parts[loc.Part].Type == PartType.Root)
            {
                if (target.Score.Parts[loc.Part].Notes[loc.Index].Key < lowest)
                {
                    lowest = target.Score.Parts[loc.Part].Notes[loc.Index].Key;
                    lowestLocation = loc;
                }
            }
        }

        // lowest still at int.MaxValue means the first pass found no note on a Root part.
        if (lowest == int.MaxValue)
        {
            // ルートの音符がなかったので、単純に一番低い音符にする。
            foreach (Location loc in notes)
            {
                if (target.Score.Parts[loc.Part].Notes[loc.Index].Key < lowest)
                {
                    lowest = target.Score.Parts[loc.Part].Notes[loc.Index].Key;
                    lowestLocation = loc;
                }
            }
        }

        return lowestLocation;
    }


    /// <summary>
    /// Tries each test key from 0 up to NumKeysInOctave - 1 and returns the first one that, added
    /// to the sounding keys, lets every chord distance be found when walking up from the root
    /// note's key. Each found key is marked so it can't serve as two chord tones, and the root's
    /// key is marked from the start. On failure suggestedKey is -1.
    /// </summary>
    private static bool Matches(Chord chord, List<Location> notes, Location root, EditorModel target, out int suggestedKey)
    {
        // 音符のキー一覧
        List<int> noteKeys = new List<int>();
        foreach (Location note in notes)
        {
            noteKeys.Add(target.Score.Parts[note.Part].Notes[note.Index].Key);
        }

        // 12通りのキーを調べる
        for (int testKey = 0; testKey < Pitch.NumKeysInOctave; testKey++)
        {
            // ルートの音符は確認済みとする
            HashSet<int> checkedKeys = new HashSet<int>();
            // checkedKeys is rebuilt for every test key so marks left by a failed attempt don't
            // carry over.
            checkedKeys.Add(target.Score.Parts[root.Part].Notes[root.Index].Key);
            List<int> tested = new List<int>(noteKeys);
            tested.Add(testKey);

            // 各度数を足して調べてゆく。
            bool success = true;

            // 今調べている音符
            int beforeKey = target.Score.Parts[root.Part].Notes[root.Index].Key;
            foreach (int distance in chord.Distances)
            {
                // Distances are steps from the previous chord tone, not from the root: with
                // distances 4 and 3 from a root at key r, the walk looks for r+4 and then r+7.
                int testedKey = beforeKey + distance;

                // 8度含めて候補を列挙しはじめる
                bool found = false;
                // Any octave position of the expected tone is accepted, so chord tones may be
                // spread across octaves; the first unmarked key in tested that equals one of them
                // is taken.
                foreach (int allowedKey in Pitch.GetPerfect8thKeys(testedKey))
                {
                    // 登録されているのかを調べる
                    foreach (int registeredKey in tested)
                    {
                        // すでに登録は完了している
                        if (registeredKey == allowedKey && !checkedKeys.Contains(registeredKey))
                        {
                            found = true;
                            checkedKeys.Add(registeredKey);
                            break;
                        }
                    }

                    if (found)
                    {
                        break;
                    }
                }

                // One missing tone fails this test key, and the loop moves on to the next one.
                if (!found)
                {
                    success = false;
                    break;
                }

                beforeKey = testedKey;
            }

            if (success)
            {
                // Only the lowest passing test key is reported, so one chord entry yields at most
                // one pitch class per call.
                suggestedKey = testKey;
                return true;
            }
        }

        suggestedKey = -1;
        return false;
    }

    /// <summary>
    /// Suggests a key to stack above the highest cursor note. Only entries with exactly one
    /// distance are tried, with the highest note alone as root, so Matches succeeds on the test key
    /// that lies that interval above it. Only keys above highestKey that are not already sounding
    /// are kept.
    /// </summary>
    private static ChordSuggestion GetStackedChords(EditorModel target, ChordSettingModel setting, List<Location> notes, MenubarModel mode, int transposeToC, ChordSuggestion result, CancellationTokenSource token)
    {
        // 最高音を見つける。
        Location root = null;
        int highestKey = -1;
        // Strict greater-than keeps the first of several equal highest keys as the root.
        foreach (Location loc in notes)
        {
            if (target.Score.Parts[loc.Part].Notes[loc.Index].Key > highestKey)
            {
                highestKey = target.Score.Parts[loc.Part].Notes[loc.Index].Key;
                root = loc;
            }
        }

        HashSet<int> knownKeys = new HashSet<int>();
        foreach (Location l in notes)
        {
            if (!knownKeys.Contains(target.Score.Parts[l.Part].Notes[l.Index].Key))
            {
                knownKeys.Add(target.Score.Parts[l.Part].Notes[l.Index].Key);
            }
        }

        List<Location> rootNotes = new List<Location>() { root };

        // 登録されているコードで処理する
        foreach (ExplodedChord config in setting.Chords)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            // 個数が合わなければスキップ
            if (config.Base.Distances.Count == 1)
            {
                // 基本形で試す
                // ベースとなるコード表記がチェックを通っているかしらべる
                if (config.Base.IsFavorite || !mode.SuggestFavoriteChordOnly)
                {
                    if (Matches(config.Base, rootNotes, root, target, out int key))
                    {
                        if (!mode.SuggestDiatonicChordOnly || !Pitch.IsSharp(Pitch.ToKeyInOctave4(key + transposeToC)))
                        {
                            // 8度離れた位置にあるキー一覧を取得する
                            IEnumerable<int> keys = Pitch.GetPerfect8thKeys(key).Where(k => !knownKeys.Contains(k) && k > highestKey);

                            foreach (int suggestionKey in keys)
                            {
                                result.Nodes.Add(new SuggestionNode() { Name = config.Base.Name, Key = suggestionKey, IsFavorite = config.Base.IsFavorite });
                            }
                        }
                    }
                }
            }

            // 転回型で試す
            foreach (Chord inversion in config.Inversions)
            {
                // 個数が合わなければスキップ
                if (inversion.Distances.Count == 1)
                {
                    if (inversion.IsFavorite || !mode.SuggestFavoriteChordOnly)
                    {
                        // このコードは成立しているか
                        if (Matches(inversion, rootNotes, root, target, out int key))
                        {
                            if (!mode.SuggestDiatonicChordOnly || !Pitch.IsSharp(Pitch.ToKeyInOctave4(key + transposeToC)))
                            {
                                // 8度離れた位置にあるキー一覧を取得する
                                IEnumerable<int> keys = Pitch.GetPerfect8thKeys(key).Where(k => !knownKeys.Contains(k) && k > highestKey);

                                foreach (int suggestionKey in keys)
                                {
                                    result.Nodes.Add(new SuggestionNode() { Name = inversion.Name, Key = suggestionKey, IsFavorite = inversion.IsFavorite });
                                }
                            }
                        }
                    }
                }
            }

            // 省略型で試す
            foreach (Chord omission in config.Omissions)
            {
                // 個数が合わなければスキップ
                if (omission.Distances.Count == 1)
                {
                    if (omission.IsFavorite || !mode.SuggestFavoriteChordOnly)
                    {
                        // このコードは成立しているか
                        if (Matches(omission, rootNotes, root, target, out int key))
                        {
                            if (!mode.SuggestDiatonicChordOnly || !Pitch.IsSharp(Pitch.ToKeyInOctave4(key + transposeToC)))
                            {
                                // 8度離れた位置にあるキー一覧を取得する
                                IEnumerable<int> keys = Pitch.GetPerfect8thKeys(key).Where(k => !knownKeys.Contains(k) && k > highestKey);

                                foreach (int suggestionKey in keys)
                                {
                                    // Unlike the intersect search, omission forms here are added
                                    // even when another entry already suggested the same key.
                                    result.Nodes.Add(new SuggestionNode() { Name = omission.Name, Key = suggestionKey, IsFavorite = omission.IsFavorite });
                                }
                            }
                        }
                    }
                }
            }
        }

        if (token.IsCancellationRequested)
        {
            return null;
        }

        // The span comes from the root note's part only, not from an overlap of all cursor notes,
        // and Length counts both ends.
        if (result.Nodes.Count > 0)
        {
            // 該当の音符が何秒から始まっているかを取得する。
            List<Note> notesBucket = BucketModel.PartToBucket(target.Score.Parts[root.Part].Notes);
            int noteStart = BucketModel.GetNoteStartPosition(notesBucket, target.Cursor);
            int noteEnd = BucketModel.GetNoteEndPosition(notesBucket, noteStart);
            result.Start = noteStart;
            result.Length = noteEnd - noteStart + 1;
        }

        if (token.IsCancellationRequested)
        {
            return null;
        }

        return result;
    }
}

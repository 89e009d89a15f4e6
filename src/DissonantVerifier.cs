/*
 * Finds clashing note pairs between the parts of a score on a thread-pool task and returns where
 * they occur. Each non-NoScale part becomes a position-indexed bucket. Each note in one bucket is
 * compared with whatever the other buckets hold across that note's span. Clashing pairs are
 * gathered into a set shared by parallel workers. Cancellation returns null, while a disabled
 * check returns an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik
{
    /// <summary>不協和音検証クラス</summary>
    public class DissonantVerifier
    {

        /// <summary>不協和音検証</summary>
        public static async Task<DissonantChords> ExecuteAsync(Score target, MenubarModel condition, CancellationTokenSource token)
        {
            //チェック状態を取得
            //チェックしていない場合は処理を作成
            return await Task.Run(() =>
            {
                // Disabled checking yields an empty object rather than null, so callers can tell
                // it apart from cancellation.
                if (!condition.CheckDissonance) return new DissonantChords();


                //スコアをバケットに格納(バケットに格納できないノートは最終的に削除)
                List<List<Note>> buckets = new();
                foreach (Part part in target.Parts)
                {
                    // Parts skipped here leave no bucket, so bucket indexes no longer line up with
                    // part indexes.
                    if (part.Type != PartType.NoScale) buckets.Add(BucketModel.PartToBucket(part.Notes));
                }

                //キャンセルしている場合はそのままNULLを返す
                if (token.IsCancellationRequested) return null;


                //不協和音の保持用
                HashSet<DissonantLocation> dissonants = new();

                //パート単位で計算
                for (int i = 0; i < buckets.Count; i++)
                {
                    //キャンセルしている場合はそのままNULLを返す
                    if (token.IsCancellationRequested) return null;

                    //基準音の長さを保持しておく
                    int notelength = 0;


                    //基準とするパートの先頭から順序検証
                    for (int j = 0; j < buckets[i].Count; j++)
                    {
                        //キャンセルしている場合はそのままNULLを返す
                        if (token.IsCancellationRequested) return null;

                        //基準音を取り出す
                        //次のノート開始位置まで長さを計算  
                        Note leftnote = buckets[i][j];
                        // The span counts positions from j through the end position inclusive. For
                        // example, j=4 and an end of 7 give 4.
                        notelength = BucketModel.GetNoteEndPosition(buckets[i], j) - j + 1;


                        // Empty slots still advance j by their computed span before the next pass.
                        if (leftnote != null)
                        {
                            //基準音より先のパートを並列で検証
                            Parallel.ForEach(buckets.Where(b => b != buckets[i]), bucket =>
                            {
                                //キャンセルしている場合はそのままNULLを返す
                                if (token.IsCancellationRequested) return;

                                //基準音の長さと基準音と比較音の前後開始位置を加味したうえで比較
                                int noterightlength = 0;
                                // k is limited to the positions covered by the reference note, so
                                // only overlapping notes in the other bucket are compared.
                                for (int k = j; k < (j + notelength); k++)
                                {
                                    //比較音を取り出す
                                    //比較音の開始位置から次のノート開始位置まで長さを計算
                                    Note rightnote = bucket[k];
                                    noterightlength = BucketModel.GetNoteEndPosition(bucket, k) - k + 1;


                                    if (rightnote != null)
                                    {
                                        // Every bucket serves as the reference in turn, so each
                                        // clash is found once from each side.
                                        if (IsDissonantChord(leftnote, rightnote))
                                        {
                                            int beginpos = k;
                                            // The clash runs from the later start to the earlier
                                            // of the two ends, both exclusive. With j=4 and length
                                            // 4, and k=6 and length 5, this gives Min(8, 11) - 6 = 2.
                                            int length = Math.Min(j + notelength, k + noterightlength) - beginpos;

                                            // Storing the higher key first gives the same field
                                            // values whichever part held the reference note.
                                            int key1 = Math.Max(leftnote.Key, rightnote.Key);
                                            int key2 = Math.Min(leftnote.Key, rightnote.Key);

                                            DissonantLocation dissonant = new() { Key1 = key1, Key2 = key2, Start = beginpos, Length = length };

                                            // Workers from Parallel.ForEach add to this one set
                                            // concurrently, so access is serialized.
                                            lock (dissonants)
                                            {
                                                if (!dissonants.Contains(dissonant))
                                                {
                                                    dissonants.Add(dissonant);
                                                }
                                            }
                                        }
                                    }

                                    // Together with the loop's k++, this moves k to the position
                                    // just past the compared note's end, skipping positions that
                                    // note still covers.
                                    k += noterightlength - 1;

                                }

                            }
                          );

                            //キャンセルしている場合はそのままNULLを返す
                            if (token.IsCancellationRequested) return null;
                        }

                        // With the loop's j++, j lands on the position after the reference note
                        // ends.
                        j += notelength - 1;
                    }
                }

                //キャンセルしている場合はそのままNULLを返す
                if (token.IsCancellationRequested) return null;


                // The list order follows the set's enumeration, not score position.
                return new DissonantChords()
                {
                    Locations = dissonants.ToList()
                };

            });


        }

        /// <summary>半音で不協和音を判定</summary>
        private static bool IsDissonantChord(Note left, Note right)
        {
            // Semitone differences outside this set are treated as clashing. For example, relative
            // keys 2 and 3 give 1 and count as dissonant, while 0 and 7 give 7 and do not.
            int[] consonants = { 0, 3, 4, 5, 7, 8, 9 };

            int leftPitch = Pitch.ToRelativeKey(left.Key);
            int rightPitch = Pitch.ToRelativeKey(right.Key);

            // The distance is the absolute difference of the relative keys, so the order of the
            // arguments does not matter.
            int distance = Math.Max(leftPitch, rightPitch) - Math.Min(leftPitch, rightPitch);

            //協和音の場合は不協和音ではないのでfalse
            if (consonants.Contains(distance)) return false;
            else return true;
        }

    }
}

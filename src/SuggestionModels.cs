/*
 * Defines the data behind the candidate lists. SuggestionNode holds one candidate's name, key and
 * favourite flag. Five collection types each hold a list of locations of one kind: dissonant chord
 * tones, chromatic notes, avoid notes, consecutive hidden notes and arpeggio-like patterns. Each
 * location type stores keys, starts and lengths as ints, while ChromaticNotes reuses Location with
 * its part and note index. Every type repeats the SetInitialValue, Clone and Equals pattern, with
 * each collection comparing its list in order. Most hashes XOR their parts, which ignores order
 * and lets duplicates cancel; RulerResult and ArpeggioSuggestionLocation return a constant
 * instead, and both kinds stay consistent with Equals.
 */
using System;
using System.Collections.Generic;

namespace Solrivik
{
    /// <summary>
    /// OutputWindow上の候補ノード一つ分の情報。
    /// </summary>
    public class SuggestionNode
    {
        /// <summary>
        /// 候補文字列の名前。
        /// </summary>
        public volatile string Name;
        /// <summary>
        /// 候補文字列の弾くべきキー。
        /// </summary>
        public volatile int Key;
        /// <summary>
        /// 候補文字列がお気に入りかどうか。
        /// </summary>
        public volatile bool IsFavorite;

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            // After a reset Name is empty rather than null and Key is -1, so GetHashCode can run
            // on a reset node.
            this.Name = string.Empty;
            this.Key = -1;
            this.IsFavorite = false;
        }

        /// <summary>
        /// ディープコピーを行う
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public SuggestionNode Clone()
        {
            // All three fields are strings or plain values, so the copy shares nothing that can
            // change.
            return new SuggestionNode
            {
                Name = this.Name,
                Key = this.Key,
                IsFavorite = this.IsFavorite
            };
        }

        /// <summary>
        /// 相等比較を行う
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>オブジェクトの型が同じで、すべてのインスタンス変数の値が等しければtrue</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if(object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            SuggestionNode node = obj as SuggestionNode;
            if(node == null)
            {
                return false;
            }
            // インスタンス変数の値をすべて比較する
            return (
                node.Name == this.Name &&
                node.Key == this.Key &&
                node.IsFavorite == this.IsFavorite
            );
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Name must be non-null here, as SetInitialValue leaves it. A bool hashes as 1 for
            // true and 0 for false, so toggling IsFavorite flips only the lowest bit of the
            // result.
            return (
                this.Name.GetHashCode() ^
                this.Key.GetHashCode() ^
                this.IsFavorite.GetHashCode()
            );
        }
    }

    /// <summary>
    /// コード構成音による不協の候補ツリーの情報。
    /// </summary>
    public class DissonantChords
    {
        /// <summary>
        /// 不協和音が生じる場所を表うデータを保持する。
        /// </summary>
        public volatile List<DissonantLocation> Locations = new List<DissonantLocation>();

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // Clear keeps the same list instance, so other holders of Locations see it emptied.
            this.Locations.Clear();
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public DissonantChords Clone()
        {
            DissonantChords target = new DissonantChords();
            foreach(var location in this.Locations)
            {
                // Each location is cloned, so the copy's list holds new objects with the same four
                // values.
                target.Locations.Add(location.Clone());
            }
            return target;
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>自身とオブジェクトが同じインスタンスであるならばreturn true</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            DissonantChords target = obj as DissonantChords;
            if (target == null)
            {
                return false;
            }
            // 要素数が違うならreturn false
            if(target.Locations.Count != this.Locations.Count)
            {
                return false;
            }
            // 各要素の値が等しいかどうか
            for(int i = 0; i < target.Locations.Count; i++)
            {
                // Locations are compared by index, so the same locations in another order make the
                // trees unequal.
                if(target.Locations[i].Equals(this.Locations[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// ハッシュ値を取得する。
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Starts at 17 and XORs in each location's hash, so order does not matter and two
            // equal locations cancel: [A, A] hashes to 17, as an empty list does, and Equals
            // separates them by count.
            int result = 17;
            foreach(var location in this.Locations)
            {
                result ^= location.GetHashCode();
            }
            return result;
        }
    }

    /// <summary>
    /// コード構成音による不協の候補ツリー上の候補ノード1つ分の場所情報
    /// </summary>
    public class DissonantLocation
    {
        /// <summary>
        /// 対象となる音のキー
        /// </summary>
        public volatile int Key1;
        /// <summary>
        /// 不協和音のもう一つ対象音のキー
        /// </summary>
        public volatile int Key2;
        /// <summary>
        /// 対象となる音の開始位置
        /// </summary>
        public volatile int Start;
        /// <summary>
        /// 対象となる音の長さ
        /// </summary>
        public volatile int Length;

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            // Keys and Start reset to -1 and Length to 0, so by the XOR hash below a reset
            // location hashes to -1 ^ -1 ^ -1 ^ 0 = -1.
            this.Key1 = -1;
            this.Key2 = -1;
            this.Start = -1;
            this.Length = 0;
        }

        /// <summary>
        /// クローンを作成する
        /// </summary>
        /// <returns>クローン</returns>
        public DissonantLocation Clone()
        {
            // All four fields are ints, so the copy is fully separate from its source.
            return new DissonantLocation
            {
                Key1 = this.Key1,
                Key2 = this.Key2,
                Start = this.Start,
                Length = this.Length,
            };
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>すべてのインスタンス変数の値が等しければtrue</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            DissonantLocation node = obj as DissonantLocation;
            if (node == null)
            {
                return false;
            }
            // インスタンス変数の値をすべて比較する
            return (
                node.Key1 == this.Key1 &&
                node.Key2 == this.Key2 &&
                node.Start == this.Start &&
                node.Length == this.Length
            );
        }

        /// <summary>
        /// ハッシュ値を取得する。
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Because XOR is symmetric, swapping Key1 and Key2 gives the same hash, while Equals
            // treats the swapped pair as a different location.
            return (
                this.Key1.GetHashCode() ^
                this.Key2.GetHashCode() ^
                this.Start.GetHashCode() ^
                this.Length.GetHashCode()
            );
        }
    }

    /// <summary>
    /// 半音階で進行する音符の候補ツリーの情報
    /// </summary>
    public class ChromaticNotes
    {
        /// <summary>
        /// 音列が生じる場所を表うデータを保持する。
        /// </summary>
        public volatile List<Location> Locations = new List<Location>();

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // Clear empties the list in place rather than replacing it.
            this.Locations.Clear();
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public ChromaticNotes Clone()
        {
            ChromaticNotes target = new ChromaticNotes();
            foreach (var location in this.Locations)
            {
                // Location.Clone copies Part and Index into a new object, so moving a copied
                // location does not touch this tree.
                target.Locations.Add(location.Clone());
            }
            return target;
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>自身とオブジェクトが同じインスタンスであるならばreturn true</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            ChromaticNotes target = obj as ChromaticNotes;
            if (target == null)
            {
                return false;
            }
            // 要素数が違うならreturn false
            if (target.Locations.Count != this.Locations.Count)
            {
                return false;
            }
            // 各要素の値が等しいかどうか
            for (int i = 0; i < target.Locations.Count; i++)
            {
                // Location.Equals compares Part and Index, so separately built locations naming
                // the same note match.
                if (target.Locations[i].Equals(this.Locations[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// ハッシュ値を取得する。
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Location hashes as Part ^ Index, so a list holding only Part 0, Index 3 hashes to 17
            // ^ 3 = 18.
            int result = 17;
            foreach (var location in this.Locations)
            {
                result ^= location.GetHashCode();
            }
            return result;
        }
    }

    /// <summary>
    /// 避けるべき音信の候補ツリーの情報
    /// </summary>
    public class AvoidNotes
    {
        /// <summary>
        /// 音列が生じる場所を表うデータを保持する。
        /// </summary>
        public volatile List<AvoidNoteLocation> Locations = new List<AvoidNoteLocation>();

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // Clear keeps the list instance, so every holder of it sees it emptied.
            this.Locations.Clear();
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public AvoidNotes Clone()
        {
            AvoidNotes target = new AvoidNotes();
            foreach (var location in this.Locations)
            {
                // Each AvoidNoteLocation is cloned, so the copy holds new objects.
                target.Locations.Add(location.Clone());
            }
            return target;
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>自身とオブジェクトが同じインスタンスであるならばreturn true</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            AvoidNotes target = obj as AvoidNotes;
            if (target == null)
            {
                return false;
            }
            // 要素数が違うならreturn false
            if (target.Locations.Count != this.Locations.Count)
            {
                return false;
            }
            // 各要素の値が等しいかどうか
            for (int i = 0; i < target.Locations.Count; i++)
            {
                // Items are compared pairwise by index; the count check above guarantees both
                // lists have the same length here.
                if (target.Locations[i].Equals(this.Locations[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// ハッシュ値を取得する。
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Starts at 17 and XORs in each location's hash. A list holding one reset location,
            // whose hash is 0, still hashes to 17 like an empty list, and Equals tells them apart
            // by count.
            int result = 17;
            foreach (var location in this.Locations)
            {
                result ^= location.GetHashCode();
            }
            return result;
        }
    }

    /// <summary>
    /// 避けるべき音信の候補ツリー上の候補ノードの場所情報
    /// </summary>
    public class AvoidNoteLocation
    {
        /// <summary>
        /// 対象となる音のキー
        /// </summary>
        public volatile int Key;
        /// <summary>
        /// 対象となる音の開始位置
        /// </summary>
        public volatile int Start;
        /// <summary>
        /// 対象となる音の長さ
        /// </summary>
        public volatile int Length;

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            // Key and Start reset to -1 and Length to 0, which gives a hash of -1 ^ -1 ^ 0 = 0.
            this.Key = -1;
            this.Start = -1;
            this.Length = 0;
        }

        /// <summary>
        /// クローンを作成する。
        /// </summary>
        /// <returns>クローン</returns>
        public AvoidNoteLocation Clone()
        {
            // All three fields are ints, so the copy shares nothing with its source.
            return new AvoidNoteLocation
            {
                Key = this.Key,
                Start = this.Start,
                Length = this.Length,
            };
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>すべてのインスタンス変数の値が等しければtrue</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            AvoidNoteLocation node = obj as AvoidNoteLocation;
            if (node == null)
            {
                return false;
            }
            // インスタンス変数の値をすべて比較する
            return (
                node.Key == this.Key &&
                node.Start == this.Start &&
                node.Length == this.Length
            );
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Example: Key 60, Start 0 and Length 4 hash to 60 ^ 0 ^ 4 = 56.
            return (
                this.Key.GetHashCode() ^
                this.Start.GetHashCode() ^
                this.Length.GetHashCode()
            );
        }
    }

    /// <summary>
    /// 連続隠伏音の候補ツリーの情報。
    /// </summary>
    public class ConsecutiveHiddenNotes
    {
        /// <summary>
        /// 連続隠伏音が生じる場所を表うデータを保持する。
        /// </summary>
        public volatile List<ConsecutiveHiddenLocation> Locations = new List<ConsecutiveHiddenLocation>();

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // Clear empties the list in place, so the list instance stays the same.
            this.Locations.Clear();
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public ConsecutiveHiddenNotes Clone()
        {
            ConsecutiveHiddenNotes target = new ConsecutiveHiddenNotes();
            foreach (var location in this.Locations)
            {
                // Each location, with both of its notes, is cloned into the new list.
                target.Locations.Add(location.Clone());
            }
            return target;
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>自身とオブジェクトが同じインスタンスであるならばreturn true</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            ConsecutiveHiddenNotes target = obj as ConsecutiveHiddenNotes;
            if (target == null)
            {
                return false;
            }
            // 要素数が違うならreturn false
            if (target.Locations.Count != this.Locations.Count)
            {
                return false;
            }
            // 各要素の値が等しいかどうか
            for (int i = 0; i < target.Locations.Count; i++)
            {
                // Locations are compared by index, so reordering the list makes the trees unequal.
                if (target.Locations[i].Equals(this.Locations[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// ハッシュ値を取得する。
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Starts at 17 and XORs in each location's hash, so the result does not depend on
            // order, and duplicate pairs cancel.
            int result = 17;
            foreach (var location in this.Locations)
            {
                result ^= location.GetHashCode();
            }
            return result;
        }
    }

    /// <summary>
    /// 連続隠伏音の候補ツリー上の候補ノード1つ分の場所情報
    /// </summary>
    public class ConsecutiveHiddenLocation
    {
        /// <summary>
        /// 前の旋律に含まれる対象となる音のキー
        /// </summary>
        public volatile int Key1;
        /// <summary>
        /// 前の旋律に含まれる対象となる音の開始位置
        /// </summary>
        public volatile int Start1;
        /// <summary>
        /// 前の旋律に含まれる対象となる音の長さ
        /// </summary>
        public volatile int Length1;
        /// <summary>
        /// 後の旋律に含まれる対象となる音のキー
        /// </summary>
        public volatile int Key2;
        /// <summary>
        /// 後の旋律に含まれる対象となる音の開始位置
        /// </summary>
        public volatile int Start2;
        /// <summary>
        /// 後の旋律に含まれる対象となる音の長さ
        /// </summary>
        public volatile int Length2;

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // The first note's key, start and length are reset first, then the second note's. Both
            // halves become key -1, start -1 and length 0, so the two identical halves cancel in
            // the hash and a reset location hashes to 0.
            this.Key1 = -1;
            this.Start1 = -1;
            this.Length1 = 0;
            this.Key2 = -1;
            this.Start2 = -1;
            this.Length2 = 0;
        }

        /// <summary>
        /// クローンを作成する
        /// </summary>
        /// <returns>クローン</returns>
        public ConsecutiveHiddenLocation Clone()
        {
            // All six fields are ints, so the copy is fully separate from its source.
            return new ConsecutiveHiddenLocation
            {
                Key1 = this.Key1,
                Start1 = this.Start1,
                Length1 = this.Length1,

                Key2 = this.Key2,
                Start2 = this.Start2,
                Length2 = this.Length2,
            };
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>すべてのインスタンス変数の値が等しければtrue</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            ConsecutiveHiddenLocation node = obj as ConsecutiveHiddenLocation;
            if (node == null)
            {
                return false;
            }
            // インスタンス変数の値をすべて比較する
            return (
                node.Key1 == this.Key1 &&
                node.Start1 == this.Start1 &&
                node.Length1 == this.Length1 &&
                node.Key2 == this.Key2 &&
                node.Start2 == this.Start2 &&
                node.Length2 == this.Length2
            );
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Swapping the first and second note's fields yields the same hash, but Equals keeps
            // their order and reports the two locations unequal.
            return (
                this.Key1.GetHashCode() ^
                this.Start1.GetHashCode() ^
                this.Length1.GetHashCode() ^
                this.Key2.GetHashCode() ^
                this.Start2.GetHashCode() ^
                this.Length2.GetHashCode()
            );
        }
    }

    /// <summary>
    /// 旋律アルペジオ相当系の候補ツリーの情報
    /// </summary>
    public class RulerResult
    {
        /// <summary>
        /// 旋律アルペジオ相当系の候補が生じる場所を表うデータを保持する。
        /// </summary>
        public volatile List<ArpeggioSuggestionLocation> Locations = new List<ArpeggioSuggestionLocation>();

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // Clear keeps the same list instance, so every holder of Locations sees it emptied.
            this.Locations.Clear();
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public RulerResult Clone()
        {
            RulerResult target = new RulerResult();
            foreach (var location in this.Locations)
            {
                // Each ArpeggioSuggestionLocation is cloned, so the copy holds new objects.
                target.Locations.Add(location.Clone());
            }
            return target;
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>自身とオブジェクトが同じインスタンスであるならばreturn true</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            RulerResult target = obj as RulerResult;
            if (target == null)
            {
                return false;
            }
            // 要素数が違うならreturn false
            if (target.Locations.Count != this.Locations.Count)
            {
                return false;
            }
            // 各要素の値が等しいかどうか
            for (int i = 0; i < this.Locations.Count; i++)
            {
                // Here the loop calls Equals on this instance's items; the counts already match
                // and the item Equals compares the same three fields either way, so the direction
                // does not change the result.
                if (this.Locations[i].Equals(target.Locations[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // Unlike the other collections, which XOR their items, this one returns a constant; it
            // is still consistent with Equals.
            return 0;
        }
    }

    /// <summary>
    /// 旋律アルペジオ相当系の候補ツリー上の候補ノードの場所情報
    /// </summary>
    public class ArpeggioSuggestionLocation
    {
        /// <summary>
        /// 対象となる音のキー
        /// </summary>
        public volatile int Key;
        /// <summary>
        /// 対象となる音の開始位置
        /// </summary>
        public volatile int Start;
        /// <summary>
        /// 対象となる音の長さ
        /// </summary>
        public volatile int Length;

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // Unlike the other location types, Start resets to 0 rather than -1; only Key takes -1
            // here.
            this.Key = -1;
            this.Start = 0;
            this.Length = 0;
        }

        /// <summary>
        /// クローンを作成する。
        /// </summary>
        /// <returns>クローン</returns>
        public ArpeggioSuggestionLocation Clone()
        {
            return new ArpeggioSuggestionLocation
            {
                Key = this.Key,
                Start = this.Start,
                Length = this.Length,
            };
        }

        /// <summary>
        /// 相等比較を行う。
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>自身とオブジェクトが同じインスタンスであるならばreturn true</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            ArpeggioSuggestionLocation target = obj as ArpeggioSuggestionLocation;
            if (target == null)
            {
                return false;
            }
            // Fields are checked one at a time, Key then Start then Length, and the first mismatch
            // returns false.
            if (this.Key != target.Key)
            {
                return false;
            }
            if (this.Start != target.Start)
            {
                return false;
            }
            if (this.Length != target.Length)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // A constant hash is consistent with Equals for any Key, Start and Length.
            return 0;
        }
    }
}

/*
 * Holds chord data in three nested layers: ChordPropertyModel owns a list of ChordContent, and
 * each ChordContent owns a Location that gives a part index and a note index. Each of these types
 * follows one pattern: SetInitialValue resets in place, Clone builds a copy, and Equals compares
 * field by field. A clone therefore compares equal to its source until one of them changes. Clone
 * copies the nested ChordContent and Location objects but shares the two bitmap references.
 * NoteAndLocation only pairs a Note with a Location and has no Clone or Equals of its own, so it
 * compares by reference. Most fields are volatile, which orders reads and writes of the field
 * itself but not of what a referenced list holds.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace Solrivik
{
    /// <summary>
    /// 和音プロパティのデータを保持する。
    /// </summary>
    public class ChordPropertyModel
    {
        /// <summary>
        /// 和音の名前
        /// </summary>
        public volatile string Name;
        /// <summary>
        /// 和音の分母
        /// </summary>
        public volatile string Denominator;
        /// <summary>
        /// 和音の転回形
        /// </summary>
        public volatile string Inversion;
        /// <summary>
        /// 和音の基本形
        /// </summary>
        public volatile string BaseName;
        /// <summary>
        /// 和音の和声的機能
        /// </summary>
        public volatile ChordFunction Function;
        /// <summary>
        /// 和音に含まれる音
        /// </summary>
        public volatile List<ChordContent> Contents = new List<ChordContent>();
        /// <summary>
        /// Loudness is not volatile because C# does not allow volatile on a double; SetInitialValue
        /// puts NaN in it.
        /// </summary>
        public double Loudness;
        /// <summary>
        /// WaveImage and SpectrImage are held by reference: Clone shares the same objects, and
        /// Equals compares the references, not the pixels.
        /// </summary>
        public volatile BitmapSource WaveImage;
        public volatile BitmapSource SpectrImage;

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            this.Name = "-";
            // Denominator resets to null while Inversion resets to an empty string; both
            // DenominatorEquals and string == treat null and empty as different, so these two
            // resets are not interchangeable.
            this.Denominator = null;
            this.Inversion = "";
            this.BaseName = "-";
            this.Function = ChordFunction.Non;
            // Clear keeps the same list instance, so anyone already holding Contents sees it
            // emptied rather than keeping the old items.
            this.Contents.Clear();
            // NaN means no loudness yet; Equals compares it with double.Equals, which takes NaN
            // as equal to NaN.
            this.Loudness = double.NaN;
            this.WaveImage = null;
            this.SpectrImage = null;
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public ChordPropertyModel Clone()
        {
            // The initializer copies the scalar and reference fields; Contents is filled
            // afterwards because the new object already owns its own empty list from the field
            // initializer.
            var result = new ChordPropertyModel
            {
                Name = this.Name,
                Denominator = this.Denominator,
                Inversion = this.Inversion,
                BaseName = this.BaseName,
                Function = this.Function,
                Loudness=this.Loudness,
                WaveImage=this.WaveImage,
                SpectrImage=this.SpectrImage,
            };
            foreach(var content in this.Contents)
            {
                // Each ChordContent is cloned, which also clones its Location, so edits to the
                // copy's items never reach this instance.
                result.Contents.Add(content.Clone());
            }
            return result;
        }

        /// <summary>
        /// 相等比較を行う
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
            // The as cast yields null both for a null argument and for another type, so both cases
            // take the false branch.
            ChordPropertyModel target = obj as ChordPropertyModel;
            if (target == null)
            {
                return false;
            }
            // そもそも要素数が違うなら、中身を調べずfalseを返す
            if (target.Contents.Count != this.Contents.Count)
            {
                return false;
            }
            // To avoid exception with null.
            // Case that chord denominator equals null.
            if (!DenominatorEquals(target.Denominator, this.Denominator))
            {
                return false;
            }

            // 各要素が等しかったらreturn true
            for (int i = 0; i < target.Contents.Count; i++)
            {
                // Items are compared by position, so the same notes in another order make the
                // models unequal; for example, contents [A, B] and [B, A] differ.
                if (target.Contents[i].Equals(this.Contents[i]) == false)
                {
                    return false;
                }
            }

            // Strings are compared with ==, which compares text and allows null on either side.
            // The images match only when both sides hold the very same objects.
            return (
                target.Name == this.Name &&
                target.Inversion == this.Inversion &&
                target.BaseName == this.BaseName &&
                target.Function == this.Function &&
                target.Contents.Count == this.Contents.Count&&
                target.Loudness.Equals(this.Loudness)&&
                target.WaveImage==this.WaveImage&&
                target.SpectrImage==this.SpectrImage
            );
        }

        /// <summary>
        /// 同じものを比較しているかどうか判定する
        /// </summary>
        /// <returns>値が等しいか</returns>
        public static bool DenominatorEquals(string left, string right)
        {
            // Worked cases: (null, null) gives true; (null, "7") or ("7", null) gives false; ("7",
            // "7") reaches the last line and gives true by ordinal text comparison.
            if (left == null && right == null)
            {
                return true;
            }
            
            if (left == null || right == null)
            {
                return false;
            }

            return left == right;
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // A constant hash stays consistent with Equals however the fields change, but every
            // instance lands in the same bucket of a hash table.
            return 0;
        }
    }

    /// <summary>
    /// 和音に含まれる音の情報
    /// </summary>
    public class ChordContent
    {
        /// <summary>
        /// 音の位置
        /// </summary>
        public volatile Location Location = new Location();
        /// <summary>
        /// 音が和音に構成されるか
        /// </summary>
        public volatile bool IsConstituent;
        /// <summary>
        /// 音が和音の根音に構成されるか
        /// </summary>
        public volatile bool IsBaseConstituent;
        /// <summary>
        /// 音が楽譜の調における何度にあたるか。-1ならば音階外の音、1なら主音、2なら上主音、といったように値が増えていく。
        /// </summary>
        public volatile int Degree;

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // The Location is reset in place rather than replaced, so a caller holding this
            // Location object sees Part and Index go back to 0.
            this.Location.SetInitialValue();
            this.IsConstituent = false;
            this.IsBaseConstituent = false;
            // After a reset the content is neither a constituent nor the root constituent, and by
            // the Degree rule above it counts as outside the scale.
            this.Degree = -1;
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public ChordContent Clone()
        {
            // Location is cloned rather than shared, so changing the copy's Part or Index leaves
            // this content unchanged.
            return new ChordContent
            {
                Location = this.Location.Clone(),
                IsConstituent = this.IsConstituent,
                IsBaseConstituent = this.IsBaseConstituent,
                Degree = this.Degree,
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
            ChordContent target = obj as ChordContent;
            if (target == null)
            {
                return false;
            }

            // Location is compared by Part and Index, so two separately built Locations naming the
            // same note match.
            return (
                target.Location.Equals(this.Location) &&
                target.IsConstituent == this.IsConstituent &&
                target.IsBaseConstituent == this.IsBaseConstituent &&
                target.Degree == this.Degree
            );
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            return 0;
        }
    }

    /// <summary>
    /// 楽譜の音の位置を表す
    /// </summary>
    public class Location
    {
        /// <summary>
        /// パートのインデックス
        /// </summary>
        public int Part = 0;
        /// <summary>
        /// 音のインデックス
        /// </summary>
        public int Index = 0;

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            this.Part = 0;
            this.Index = 0;
        }

        /// <summary>
        /// クローンを生成する。
        /// </summary>
        /// <returns>生成されたクローン</returns>
        public Location Clone()
        {
            // Both fields are ints, so the new Location shares nothing with its source.
            return new Location() { Part = this.Part, Index = this.Index };
        }

        /// <summary>
        /// 相等比較を行う
        /// </summary>
        /// <param name="obj">相等比較を行うオブジェクト</param>
        /// <returns>オブジェクトの型が同じで、すべてのインスタンス変数の値が等しければtrue</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            Location node = obj as Location;
            if (node == null)
            {
                return false;
            }

            return (
                node.Part == this.Part &&
                node.Index == this.Index
            );
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // int.GetHashCode returns the value itself, so Part 1, Index 2 hashes to 1 ^ 2 = 3.
            // Part 2, Index 1 also gives 3, and Equals tells the two apart.
            return (
                this.Part.GetHashCode() ^
                this.Index.GetHashCode()
            );
        }
    }

    /// <summary>
    /// 半音上下関係のペアとその場所
    /// </summary>
    public class NoteAndLocation
    {
        /// <summary>
        /// 音
        /// </summary>
        public volatile Note Note;
        /// <summary>
        /// 音の場所
        /// </summary>
        public volatile Location Location;
    }
}

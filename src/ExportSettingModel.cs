/*
 * Keeps the export setup as a list of tracks, each a name plus the IDs of the score parts it uses.
 * Clone copies each track together with its ID list. Equals compares the tracks in order, and for
 * each track the name and the ID list in order. RemoveInvalidPartReferences ties the settings to a
 * Score: it drops every stored part ID that no part of the given score carries, editing the tracks
 * in place.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solrivik
{
    /// <summary>
    /// 書き出しのトラック設定
    /// </summary>
    public class ExportSettingModel
    {
        public volatile List<TrackModel> Tracks = new List<TrackModel>();

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            // A new list replaces the old one rather than clearing it, so anyone still holding the
            // old list keeps its tracks.
            this.Tracks = new List<TrackModel>();
        }

        /// <summary>
        /// ディープコピーを行う
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public ExportSettingModel Clone()
        {
            var result = new ExportSettingModel();
            foreach (var track in this.Tracks)
            {
                // Each track is cloned, so the copy's tracks and their ID lists are separate from
                // this instance's.
                result.Tracks.Add(track.Clone());
            }
            return result;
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
            // 型が違う、もしくはnullならreturn false
            ExportSettingModel target = obj as ExportSettingModel;
            if (target == null)
            {
                return false;
            }
            // 要素数が違うならreturn false
            if (target.Tracks.Count != this.Tracks.Count)
            {
                return false;
            }
            // 各要素が等しければreturn true
            for (int i = 0; i < target.Tracks.Count; i++)
            {
                // Tracks are compared by index, so the same tracks in another order are unequal.
                if (target.Tracks[i].Equals(this.Tracks[i]) == false)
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
            // A constant hash stays consistent with Equals whatever the tracks hold.
            return 0;
        }

        /// <summary>
        /// トラック設定に無効なパートの参照が含まれていれば削除する
        /// </summary>
        /// <param name="score">楽譜</param>
        public void RemoveInvalidPartReferences(Score score)
        {
            // score and its Parts must be non-null; each track's IDs are checked against the IDs
            // of score.Parts.
            foreach (var track in this.Tracks)
            {
                for (int i = 0; i < track.PartIDs.Count; i++)
                {
                    // The list of part IDs is rebuilt from score.Parts for every check, so the
                    // work grows with tracks times IDs times parts. A score with no parts removes
                    // every ID.
                    if (!score.Parts.Select(p => p.ID).Contains(track.PartIDs[i]))
                    {
                        // RemoveAt uses i, and then i drops by one so that the loop's i++ revisits
                        // the same index, which now holds the next ID. Example: with IDs [a, x, b]
                        // and x unknown, at i = 1 x is removed, i becomes 0 and then 1 again,
                        // which is now b.
                        track.PartIDs.RemoveAt(i--);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 1つの楽譜トラックの情報
    /// </summary>
    public class TrackModel
    {
        /// <summary>
        /// トラックの名前
        /// </summary>
        public volatile string Name = string.Empty;
        /// <summary>
        /// 楽譜に存在するパートのIDのリスト
        /// </summary>
        public volatile List<string> PartIDs = new List<string>();

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            // The name comes from Resources under the key NewTrack, and PartIDs is replaced by a
            // new empty list rather than cleared.
            this.Name = Resources.Get("NewTrack");
            this.PartIDs = new List<string>();
        }

        /// <summary>
        /// クローンを作成する
        /// </summary>
        /// <returns>クローンしたコピー</returns>
        public TrackModel Clone()
        {
            // ToList gives the clone its own ID list; strings are immutable, so sharing the items
            // themselves is enough.
            return new TrackModel
            {
                Name = this.Name,
                PartIDs = this.PartIDs.ToList(),
            };
        }

        /// <summary>
        /// 相等比較を行う
        /// </summary>
        /// <param name="obj">比較するオブジェクト</param>
        /// <returns>型と値が等しければ</returns>
        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            TrackModel target = obj as TrackModel;
            if (target == null)
            {
                return false;
            }
            // SequenceEqual compares IDs in order, so the same parts listed in another order make
            // two tracks unequal.
            return (target.Name == this.Name && target.PartIDs.SequenceEqual(this.PartIDs));
        }

        /// <summary>
        /// ハッシュ値を取得する(Dictionary検索に使われる)
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            return 0;
        }
    }
}

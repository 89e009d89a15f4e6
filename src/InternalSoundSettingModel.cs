/*
 * Holds two lists of ratios for the internal sound source, one of overtone pitch ratios and one of
 * decay ratios. SetInitialValue installs fixed defaults, Clone copies both lists into new ones,
 * and Equals compares them entry by entry. No rule in this type ties the length of one list to the
 * length of the other.
 */
using System.Collections.Generic;

namespace Solrivik
{
    /// <summary>
    /// 内部音源設定のデータを保持する。
    /// </summary>
    public class InternalSoundSettingModel
    {
        /// <summary>
        /// 音の倍音に含まれる音高比
        /// </summary>
        public volatile List<double> OvertoneRatios = new List<double>();

        /// <summary>
        /// 音の倍音における音の持続時間比
        /// </summary>
        public volatile List<double> DecayRatios = new List<double>();

        /// <summary>
        /// 初期値をセットする。
        /// </summary>
        public void SetInitialValue()
        {
            // Default overtones: the first entry is 1, the second 0.5 and the remaining eight 0,
            // ten in all; every decay ratio starts at 1. New lists replace the old ones rather
            // than clearing them.
            this.OvertoneRatios = new List<double>() { 1, 0.5, 0, 0, 0, 0, 0, 0, 0, 0 };
            this.DecayRatios = new List<double>() { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public InternalSoundSettingModel Clone()
        {
            InternalSoundSettingModel target = new InternalSoundSettingModel();

            // The List constructor copies the doubles into a new list, so the copy and its source
            // change independently.
            target.OvertoneRatios = new List<double>(this.OvertoneRatios);

            target.DecayRatios = new List<double>(this.DecayRatios);
            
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
            InternalSoundSettingModel target = obj as InternalSoundSettingModel;
            if (target == null)
            {
                return false;
            }
            // Both pairs of lengths must match before any entry is checked; otherwise the method
            // drops to the final return false.
            if (this.OvertoneRatios.Count == target.OvertoneRatios.Count
                && this.DecayRatios.Count == target.DecayRatios.Count
            )
            {
                for(int i = 0; i < this.OvertoneRatios.Count; i++)
                {
                    // Entries are compared with !=, so a NaN entry never matches, and a list
                    // holding NaN is unequal even to its own clone.
                    if(target.OvertoneRatios[i]!=this.OvertoneRatios[i])
                    {
                        return false;
                    }
                }

                // The decay list is checked only after every overtone entry has matched.
                for (int i = 0; i < this.DecayRatios.Count; i++)
                {
                    if (target.DecayRatios[i] != this.DecayRatios[i])
                    {
                        return false;
                    }
                }
                // 各要素の値が等しい
                return true;
            }

            return false;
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
}

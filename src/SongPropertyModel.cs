/*
 * Holds the current song's state: title, playback position and total length in seconds, key
 * detection mode and key name, the shift needed to reach C, and the left and right waveform
 * samples for display. SetInitialValue sets defaults, two of them texts from Resources; Clone
 * copies the fields, and Equals compares them. Clone shares the waveform arrays and Equals
 * compares them by reference, so a clone equals its source, while two arrays holding the same
 * samples do not.
 */
using System.Buffers;

namespace Solrivik
{
    /// <summary>
    /// 曲情報を格納するためのデータを保持する。
    /// </summary>
    public class SongPropertyModel
    {
        /// <summary>
        /// 曲の名前を保持する。
        /// </summary>
        public volatile string Title = string.Empty;
        /// <summary>
        /// 再生中の位置を保持する。
        /// </summary>
        public double CurrentSeconds;
        /// <summary>
        /// 曲の総時間を保持する。
        /// </summary>
        public double TotalSeconds;
        /// <summary>
        /// 調判定の方法を保持する。
        /// </summary>
        public volatile KeyDetectionMode KeyMode;
        /// <summary>
        /// 曲情報の調を表す文字列
        /// </summary>
        public volatile string KeyName;
        /// <summary>
        /// Cの調となるようにmidiを移調させる量
        /// </summary>
        public volatile int TransposeToC;
        /// <summary>
        /// 表示する波形の左チャンネルの振幅の列
        /// </summary>
        public volatile short[] WaveformL = new short[0];
        /// <summary>
        /// 表示する波形の右チャンネルの振幅の列
        /// </summary>
        public volatile short[] WaveformR = new short[0];

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            // Title and KeyName come from Resources under the keys Untitled and NotDetected, and
            // key detection starts in Auto mode.
            this.Title = Resources.Get("Untitled");
            this.CurrentSeconds = 0;
            this.TotalSeconds = 0;
            this.KeyMode = KeyDetectionMode.Auto;
            this.KeyName = Resources.Get("NotDetected");
            this.TransposeToC = 0;
            // The waveforms reset to new empty arrays of length 0, not to null.
            this.WaveformL = new short[0];
            this.WaveformR = new short[0];
        }

        /// <summary>
        /// ディープコピーを行う。
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public SongPropertyModel Clone()
        {
            // Both waveform arrays are copied as references, so writing a sample through the clone
            // changes this instance too.
            return new SongPropertyModel
            {
                Title = this.Title,
                CurrentSeconds = this.CurrentSeconds,
                TotalSeconds = this.TotalSeconds,
                KeyMode = this.KeyMode,
                KeyName = this.KeyName,
                TransposeToC = this.TransposeToC,
                WaveformL = this.WaveformL,
                WaveformR = this.WaveformR,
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
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            SongPropertyModel target = obj as SongPropertyModel;
            if (target == null)
            {
                return false;
            }

            // Seconds are compared with ==, so any tiny difference between two doubles makes the
            // models unequal; the waveforms match only when both sides hold the same array
            // objects.
            return (
                target.Title == this.Title &&
                target.CurrentSeconds == this.CurrentSeconds &&
                target.TotalSeconds == this.TotalSeconds &&
                target.KeyMode == this.KeyMode &&
                target.KeyName == this.KeyName &&
                target.TransposeToC == this.TransposeToC &&
                target.WaveformL == this.WaveformL &&
                target.WaveformR == this.WaveformR
            );
        }

        /// <summary>
        /// ハッシュ値を取得する
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode()
        {
            // A constant hash stays consistent with Equals for any field values.
            return 0;
        }
    }
}

/*
 * Groups the remaining sound settings: synthesis mode, sustain, brightness, default instruments
 * for the wave and MIDI modes, and the switches and cutoff frequencies of the low-pass and
 * high-pass filters. SetInitialValue fills fixed defaults, one of them read from MidiProgramTable.
 * Clone copies all nine fields, and Equals compares all nine. Every field holds an enum, a number,
 * a bool or a string, so a copy shares nothing that can change.
 */
using Solrivik.Data;

namespace Solrivik
{
    /// <summary>
    /// その他の設定を格納するためのデータを保持する
    /// </summary>
    public class OtherSettingModel
    {
        /// <summary>
        /// 波形合成モード
        /// </summary>
        public volatile SourceMode SourceMode;
        /// <summary>
        /// 音源ノードの持続時間(秒)
        /// </summary>
        public double Sustain;
        /// <summary>
        /// 明るさ
        /// </summary>
        public double Brightness;
        /// <summary>
        /// 初期状態の波形合成モードで使われる楽器
        /// </summary>
        public volatile string DefaultInstrumentWave;
        /// <summary>
        /// 初期状態のMIDIモードで使われる楽器
        /// </summary>
        public volatile string DefaultInstrumentMidi;
        /// <summary>
        /// ローパスフィルターを有効にするか
        /// </summary>
        public volatile bool LowpassFilterEnabled;
        /// <summary>
        /// ハイパスフィルターを有効にするか
        /// </summary>
        public volatile bool HipassFilterEnabled;
        /// <summary>
        /// ローパスフィルターのカットオフ周波数(Hz)
        /// </summary>
        public double CutoffLowpass;
        /// <summary>
        /// ハイパスフィルターのカットオフ周波数(Hz)
        /// </summary>
        public double CutoffHipass;

        /// <summary>
        /// 初期値をセットする
        /// </summary>
        public void SetInitialValue()
        {
            // Defaults: wave synthesis, a sustain of 1 second, brightness 1, both filters on, a
            // low-pass cutoff of 11000 Hz and a high-pass cutoff of 10 Hz.
            this.SourceMode = SourceMode.Wave;
            this.Sustain = 1;
            this.Brightness = 1;
            this.DefaultInstrumentWave = "Piano";
            // The default MIDI instrument is the first entry of MidiProgramTable.Contents, so that
            // table must hold at least one entry.
            this.DefaultInstrumentMidi = MidiProgramTable.Contents[0];
            this.LowpassFilterEnabled = true;
            this.HipassFilterEnabled = true;
            this.CutoffLowpass = 11000;
            this.CutoffHipass = 10;
        }

        /// <summary>
        /// ディープコピーを行う
        /// </summary>
        /// <returns>コピーされたデータ</returns>
        public OtherSettingModel Clone()
        {
            // A plain field-by-field assignment is already a deep copy here, since no field refers
            // to a mutable object.
            return new OtherSettingModel
            {
                SourceMode = this.SourceMode,

                Sustain = this.Sustain,
                Brightness = this.Brightness,
                DefaultInstrumentWave = this.DefaultInstrumentWave,
                DefaultInstrumentMidi = this.DefaultInstrumentMidi,
                LowpassFilterEnabled = this.LowpassFilterEnabled,
                HipassFilterEnabled = this.HipassFilterEnabled,
                CutoffLowpass = this.CutoffLowpass,
                CutoffHipass = this.CutoffHipass,
            };
        }
        
        /// <summary>
        /// 相等比較を行う。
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
            OtherSettingModel target = obj as OtherSettingModel;
            if (target == null)
            {
                return false;
            }

            // The doubles are compared with ==, so a NaN in Sustain, Brightness or a cutoff makes
            // Equals false even against a clone.
            return (
                target.SourceMode == SourceMode &&

                target.Sustain == this.Sustain &&
                target.Brightness == this.Brightness &&
                target.DefaultInstrumentWave == this.DefaultInstrumentWave &&
                target.DefaultInstrumentMidi == this.DefaultInstrumentMidi &&
                target.LowpassFilterEnabled == this.LowpassFilterEnabled &&
                target.HipassFilterEnabled == this.HipassFilterEnabled &&
                target.CutoffLowpass == this.CutoffLowpass &&
                target.CutoffHipass == this.CutoffHipass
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

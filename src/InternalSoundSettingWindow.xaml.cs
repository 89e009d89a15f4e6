using System.Windows;
using System.Windows.Controls;

namespace Solrivik
{
	/// <summary>
	/// <para>[JA]</para>
	/// <para>内部音源設定ウィンドウ</para>
	/// <para>[EN]</para>
	/// <para>Internal sound source setting window</para>
	/// </summary>
	public partial class InternalSoundSettingWindow : Window
	{
		/// <summary>
		/// <para>[JA]</para>
		/// <para>各倍音のスライダーを取得</para>
		/// <para>[EN]</para>
		/// <para>Acquire the slider for each overtone</para>
		/// </summary>
		private Slider[] Overtones => new Slider[] { sliderKeynotePower, sliderOvertone2Power, sliderOvertone3Power, sliderOvertone4Power, sliderOvertone5Power, sliderOvertone6Power, sliderOvertone7Power, sliderOvertone8Power, sliderOvertone9Power, sliderOvertone10Power };

		/// <summary>
		/// <para>[JA]</para>
		/// <para>各減衰のスライダーを取得</para>
		/// <para>[EN]</para>
		/// <para>Acquire the slider for each decay</para>
		/// </summary>
		public Slider[] Decays =>
			new Slider[] {
				sliderPowerT0,
				sliderPowerT5,
				sliderPowerT10,
				sliderPowerT15,
				sliderPowerT20,
				sliderPowerT25,
				sliderPowerT30,
				sliderPowerT35,
				sliderPowerT40,
				sliderPowerT45,
				sliderPowerT50,
				sliderPowerT55,
				sliderPowerT60,
				sliderPowerT65,
				sliderPowerT70,
				sliderPowerT75,
				sliderPowerT80,
				sliderPowerT85,
				sliderPowerT90,
				sliderPowerT95,
				sliderPowerT100 };

		/// <summary>
		/// <para>[JA]</para>
		/// <para>ビューモデル</para>
		/// <para>[EN]</para>
		/// <para>View model</para>
		/// </summary>
		private readonly InternalSoundSettingModel model;

		/// <summary>
		/// <para>[JA]</para>
		/// <para>コンストラクタ</para>
		/// <para>[EN]</para>
		/// <para>Constructor</para>
		/// </summary>
		public InternalSoundSettingWindow()
		{
			InitializeComponent();

			// 現在の値を保持しておく。
			model = MainWindow.Model.InternalSoundSetting.Clone();

			// コールバックの割り当て
			for (int nth = 0; nth < Overtones.Length; nth++)
			{
				// A copy of the loop index for the closure; capturing nth directly would give
				// every handler the final value.
				var targetNth = nth;

				// The value is set before the handler is attached, so loading it does not write
				// back into the model.
				Overtones[nth].Value = MainWindow.Model.InternalSoundSetting.OvertoneRatios[nth];

				Overtones[nth].ValueChanged += (s, e) =>
				{
					// Slider changes go straight into the live settings, so Play can be heard
					// before OK is pressed.
					MainWindow.Model.InternalSoundSetting.OvertoneRatios[targetNth] = Overtones[targetNth].Value;
				};
			}

			for (int nth = 0; nth < Decays.Length; nth++)
			{
				var targetNth = nth;

				// The decay sliders are matched to DecayRatios by index and assume it has at least
				// 21 entries.
				Decays[nth].Value = MainWindow.Model.InternalSoundSetting.DecayRatios[nth];

				Decays[nth].ValueChanged += (s, e) =>
				{
					MainWindow.Model.InternalSoundSetting.DecayRatios[targetNth] = Decays[targetNth].Value;
				};
			}

			// コールバックの割り当て

			buttonPlay.Click += async (s, e) =>
			{
				// Stops any sound still playing before the preview note starts, so notes do not
				// overlap.
				await Sound.StopAsync();

				await Sound.PlayNoteAsync(Pitch.ToAbsoluteKey(3, 0), 10, Solrivik.Resources.Get("SolrivikInternalSoundSource"), 10, 64);
			};

			// <“OK”ボタン>
			buttonOk.Click += (s, e) =>
			{
				// Only OK clears the flag; Cancel and closing the window both restore the
				// snapshot.
				rollback = false;

				Close();
			};
			// </”OK”ボタン>

			// ”キャンセル”ボタン
			buttonCancel.Click += (s, e) =>
			{
				Close();
			};

			Closing += (s, e) =>
			{
				// The cloned snapshot replaces the settings object outright, so any edits made
				// through the sliders are thrown away.
				if (rollback)
				{
					MainWindow.Model.InternalSoundSetting = model;
				}
			};
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>元へ戻す</para>
		/// <para>[EN]</para>
		/// <para>Go back to your former self</para>
		/// </summary>
		private bool rollback = true;
	}
}

using System.Reflection;
using System.Windows;

namespace Solrivik
{
	/// <summary>
	/// <para>[JA]</para>
	/// <para>バージョン情報ウィンドウ</para>
	/// <para>[EN]</para>
	/// <para>About box: the program's name and version</para>
	/// </summary>
	public partial class HelpWindow : Window
	{
		/// <summary>
		/// <para>[JA]</para>
		/// <para>コンストラクタ</para>
		/// <para>[EN]</para>
		/// <para>Constructor</para>
		/// </summary>
		public HelpWindow()
		{
			InitializeComponent();

			// The assembly version is the project's Version with a fourth part, so only three are
			// shown.
			textVersion.Text = string.Format(Resources.Get("VersionFormat"), Assembly.GetExecutingAssembly().GetName().Version!.ToString(3));

			buttonClose.Click += (s, e) => Close();
		}
	}
}

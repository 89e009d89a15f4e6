/*
 * A small tempo marker built on Thumb: a numeric label beside an orange downward triangle, drawn
 * on a 25 by 10 canvas. The constructor installs a template built in code and applies it at once
 * so the named canvas can be looked up. It then adds the label and the triangle, each with hover
 * highlighting. The tempo exists only as the label's text, and Tick is a separate stored position.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Solrivik
{
	/// <summary>
	/// テンポ
	/// </summary>
	public class EditorTempo : Thumb
	{

		/// <summary>
		/// テンポ
		/// </summary>
		public int Tempo
		{
			// Parses the label text, so the value read back is whatever was last written, starting
			// from "120"; text that is not an integer would make int.Parse throw.
			get =>int.Parse(contentText.Text);
			set
			{
				contentText.Text = value.ToString();
			}
		}

		/// <summary>
		/// 位置
		/// </summary>
		public int Tick { get; set; }

		/// <summary>
		/// 矢印のサイズ。
		/// </summary>
		public const double ArrowSize = 8;

		/// <summary>
		/// キャンバス名。初期化で使用。
		/// </summary>
		private const string CanvasName = "contentCanvas";

		/// <summary>
		/// contentTextを格納用。
		/// </summary>
		private Canvas contentCanvas;

		/// <summary>
		/// テンポ文字列
		/// </summary>
		private TextBlock contentText;

		/// <summary>
		/// アイコン矢印
		/// </summary>
		private Polygon contentPolygon;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public EditorTempo()
		{
			Template = CreateControlTemplate();

			// The canvas named in the template only exists once the template is applied, so this
			// must come before the FindName lookup.
			this.ApplyTemplate();

			// テンプレートから、キャンバスを検索
			contentCanvas = (Canvas)Template.FindName(CanvasName, this);

			contentCanvas.Width = 25;
			contentCanvas.Height = 10;

			// テンポ文字を作成
			contentText = new TextBlock
			{
				Text = "120",
				FontSize = 8,
				Foreground = Brushes.WhiteSmoke
			};

			// 位置調整
			Canvas.SetTop(contentText, 0);

			// 位置調整
			Canvas.SetLeft(contentText, ArrowSize + 1);

			// The label starts at x = ArrowSize + 1 = 9, one unit right of the 8-wide triangle.
			contentCanvas.Children.Add(contentText);

			contentText.MouseEnter += (s, e) =>
			{
				contentText.Background = Brushes.SlateGray;
			};

			contentText.MouseLeave += (s, e) =>
			{
				contentText.Background = Brushes.Transparent;
			};

			// サブ形状
			contentPolygon = new()
			{
				Stroke = Brushes.Gray,
				Points =
				{
					new Point(0, 0),
					new Point(ArrowSize, 0),
					new Point(ArrowSize / 2, ArrowSize)
				},
				Fill = Brushes.Orange,
			};

			// Points (0,0), (8,0) and (4,8) form a downward-pointing triangle at the canvas's
			// top-left corner.
			Canvas.SetTop(contentPolygon, 0);

			Canvas.SetLeft(contentPolygon, 0);

			contentCanvas.Children.Add(contentPolygon);

			contentPolygon.MouseEnter += (s, e) =>
			{
				contentPolygon.Fill = Brushes.SlateGray;
			};

			contentPolygon.MouseLeave += (s, e) =>
			{
				contentPolygon.Fill = Brushes.Orange;
			};

			// サイズを初期化して指定
			this.Width = 25;
			this.Height = 10;
			// カーソルを変更
			this.Cursor = Cursors.SizeNS;
		}

		/// <summary>
		/// キャンバスをテンポへロードする。
		/// </summary>
		/// <returns>名前とキャンバスを割り当てたオブジェクト。</returns>
		private static ControlTemplate CreateControlTemplate()
		{
			// The Grid root holds a single Canvas child, and that child's name is what the
			// constructor's FindName call looks up.
			var tempoPanelFactory = new FrameworkElementFactory(typeof(Canvas), CanvasName);

			var factory = new FrameworkElementFactory(typeof(Grid));

			factory.AppendChild(tempoPanelFactory);

			return new ControlTemplate { VisualTree = factory };
		}
	}
}

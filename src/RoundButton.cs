using System.Windows;
using System.Windows.Controls;

namespace Solrivik
{
    /// <summary>
    /// <para>[JA]</para>
    /// <para>角の丸いボタン</para>
    /// <para>[EN]</para>
    /// <para>Button with rounded corners; its template (App.xaml) rounds the border by CornerRadius</para>
    /// </summary>
    public class RoundButton : Button
    {
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(RoundButton), new PropertyMetadata(new CornerRadius(6)));

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}

/*
 * Dialog for entering a comment: Enter or OK stores the text in Comment and closes with
 * SuccessfullyClosed true, while Cancel or any other way of closing leaves it false.
 */
using System.Windows;
using System.Windows.Input;

namespace Solrivik;

/// <summary>
/// CommentSettingWindow.xaml の相互作用ロジック
/// </summary>
public partial class CommentSettingWindow : Window
{
    public string Comment = "";
    public bool SuccessfullyClosed;

    public CommentSettingWindow(string initialValue)
    {
        InitializeComponent();

        textComment.Text = initialValue;

        Loaded += (s, e) =>
        {
            textComment.Focus();
        };

        textComment.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter)
            {
                OKClicked(this, new RoutedEventArgs());
            }
        };

        buttonOK.Click += OKClicked;
        buttonCancel.Click += CancelClicked;

        Closed += (s, e) =>
        {
            this.SuccessfullyClosed = false;
        };
    }

    private void OKClicked(object sender, RoutedEventArgs e)
    {
        Comment = textComment.Text;

        Close();
        // Close raises Closed before returning, and that handler resets the flag to false, so this
        // assignment has to come after Close.
        SuccessfullyClosed = true;
    }

    private void CancelClicked(object sender, RoutedEventArgs e)
    {
        Close();
        SuccessfullyClosed = false;
    }
}

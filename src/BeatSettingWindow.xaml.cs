/*
 * Time-signature dialog whose choices default to 4/4. A caller reads Beat only when
 * SuccessfullyClosed is true.
 */
using System;
using System.Windows;

namespace Solrivik;

public partial class BeatSettingWindow : Window
{
    public bool SuccessfullyClosed;
    public Beat Beat;

    public BeatSettingWindow()
    {
        InitializeComponent();

        foreach (int i in Enum.GetValues(typeof(Numerator))) comboNumerator.Items.Add(i);
        comboNumerator.SelectedItem = 4;

        foreach (int i in Enum.GetValues(typeof(Denominator))) comboDenominator.Items.Add(i);
        comboDenominator.SelectedItem = 4;

        // Any close, including the title-bar button, leaves the flag false.
        Closed += (s, e) => { SuccessfullyClosed = false; };
    }

    private void OKClicked(object sender, RoutedEventArgs e)
    {
        Beat = new()
        {
            Numerator = (Numerator)comboNumerator.SelectedItem,
            Denominator = (Denominator)comboDenominator.SelectedItem
        };

        Close();
        // This is set after Close() because the Closed handler above runs during Close() and
        // resets the flag.
        SuccessfullyClosed = true;
    }

    private void CancelClicked(object sender, RoutedEventArgs e)
    {
        Close();
        SuccessfullyClosed = false;
    }
}

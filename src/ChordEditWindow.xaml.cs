/*
 * Dialog that edits a Chord's name, root and successive Distances on a clone, copying them back to
 * the original only on OK. One combo sets how many distances the chord has. ShowContents then
 * draws a pitch-class combo for the root and one for each further tone, and changing any of them
 * recomputes root and distances from the selections. Play sounds the clone as it currently stands.
 */
using SkiaSharp;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace Solrivik;

public partial class ChordEditWindow:Window {
    public ChordEditWindow(Chord target){
        InitializeComponent();
        // Edits go to the clone, so Cancel or closing the window leaves target untouched.
        var chord=target.Clone();
        textName.Text=target.Name;
        textName.TextChanged+=(s,e)=>chord.Name=textName.Text;
        // Index n means n+1 distances, so a chord with no distances selects -1. It is set before
        // SelectionChanged is attached, so it triggers no rebuild.
        combo.SelectedIndex=chord.Distances.Count-1;
        // Growing the count appends distances of 12, shrinking removes distances from the end, and
        // the combos are redrawn for the new count.
        combo.SelectionChanged+=(s,e)=>{
            while(chord.Distances.Count<combo.SelectedIndex+1)chord.Distances.Add(12);
            while(chord.Distances.Count>combo.SelectedIndex+1)chord.Distances.RemoveAt(chord.Distances.Count-1);
            ShowContents(chord);
        };
        buttonPlay.Click+=async(s,e)=>{
            // Keys are cumulative: the root, then each distance added to the previous key. All are
            // played at volume 10 and velocity 64 on the default instrument.
            var keys=new List<int>(){chord.Root};
            foreach(var dist in chord.Distances)keys.Add(keys.Last()+dist);
            var volumes=new List<int>();
            var instruments=new List<string>();
            var velocities=new List<int>();
            foreach(var key in keys){
                volumes.Add(10);
                instruments.Add(MainWindow.GetDefaultInstrument());
                velocities.Add(64);
            }
            await Sound.PlayChordAsync(keys,volumes,instruments,velocities);
        };
        buttonOk.Click+=(s,e)=>{
            target.Name=chord.Name;
            target.Root=chord.Root;
            // Hands the clone's Distances list itself to target.
            target.Distances=chord.Distances;
            Close();
        };
        buttonCancel.Click+=(s,e)=>Close();
        ShowContents(chord);
    }
    /// <summary>
    /// Builds one combo for the root and one per distance, each preselected to that tone's pitch
    /// class.
    /// </summary>
    private void ShowContents(Chord chord){
        panel.Children.Clear();
        // Every combo, the root's included, rebuilds the chord when it changes.
        SelectionChangedEventHandler rebuild=(s,e)=>{
            chord.Distances.Clear();
            // The root's pitch class is raised until it reaches 48, and each later tone is raised
            // until it lies above the previous one, so every distance is positive. Example with a
            // step of 12: root C (0) becomes 48 and E (4) becomes 52, giving distance 4.
            int root=(panel.Children[0] as ComboBox).SelectedIndex;
            // A loop like this stops only if ToUpperOctave increases its argument.
            for(;root<48;root=Pitch.ToUpperOctave(root));
            chord.Root=root;
            int current=root;
            for(int j=1;j<panel.Children.Count;j++){
                int next=(panel.Children[j] as ComboBox).SelectedIndex;
                for(;next<=current;next=Pitch.ToUpperOctave(next));
                int dist=next-current;
                chord.Distances.Add(dist);
                current=next;
            }
        };
        var rootCombo=new ComboBox();
        rootCombo.ItemsSource=new string[]{"C","Db","D","Eb","E","F","Gb","G","Ab","A","Bb","B"};
        rootCombo.SelectedIndex=Pitch.ToRelativeKey(chord.Root);
        rootCombo.Margin=new Thickness(0,2,2,0);
        rootCombo.Width=50;
        rootCombo.SelectionChanged+=rebuild;
        panel.Children.Add(rootCombo);
        var key=chord.Root;
        for(int i=0;i<chord.Distances.Count;i++){
            var nextKey=key+chord.Distances[i];
            var combo=new ComboBox();
            combo.ItemsSource=new string[]{"C","Db","D","Eb","E","F","Gb","G","Ab","A","Bb","B"};
            combo.SelectedIndex=Pitch.ToRelativeKey(nextKey);
            combo.Margin=new Thickness(0,2,2,0);
            combo.Width=50;
            panel.Children.Add(combo);
            // The handler is attached after SelectedIndex is set, so building the panel does not
            // itself rewrite the chord's Distances.
            combo.SelectionChanged+=rebuild;
            key=nextKey;
        }
    }
}

/*
 * Saves and loads the menu options, sound settings, window state and pane sizes in a plain text
 * file in the working directory. The file is a sequence of line pairs, a tag line followed by its
 * value line, starting with a format tag. Save writes every value in a fixed order. Load starts
 * from each model's initial values and overwrites only the ones whose tag is known and whose value
 * parses and passes its range check, so a partial, reordered or damaged file still gives a
 * complete setting object. Both methods discard any exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace Solrivik;

public class OtherSettingFile
{
    /// <summary>
    /// A relative name, so the file is read and written in the process's current directory.
    /// </summary>
    private const string FileName = "other.wsg";

    /// <summary>
    /// Save reads these two models and Load creates them; a Save on an object whose models were
    /// never set would fail inside the try block and write nothing more.
    /// </summary>
    public MenubarModel Menu = default!;
    public OtherSettingModel Setting = default!;
    /// <summary>
    /// WindowState is a WPF enum, so its default here is Normal unless the file supplies another
    /// parsable name.
    /// </summary>
    public WindowState WindowState = default!;

    /// <summary>
    /// Defaults used when the file lacks a tag or holds a rejected value; InfoPaneSize defaults to
    /// 250 while the other four default to fractions below 1.
    /// </summary>
    public double InfoPaneSize = 250;
    public double SongPropertyPaneSize = 0.20;
    public double PartPropertyPaneSize = 0.25;
    public double ChordPropertyPaneSize = 0.40;
    public double OperationPaneSize = 0.15;

    /// <summary>
    /// Writes each setting as a tag line followed by the value's ToString output; any I/O or other
    /// exception is swallowed, so a failed save leaves a partial or untouched file without telling
    /// the caller.
    /// </summary>
    public void Save()
    {
        try
        {
            using (StreamWriter sw = new(OtherSettingFile.FileName))
            {
                // The format pair comes first, which lets Load stop at once on a file of another
                // format before applying any value.
                sw.WriteLine("format");
                sw.WriteLine("2.0.0");
                sw.WriteLine("suggestionMode");
                // Enums are written by name and bools as True or False, the forms Enum.TryParse
                // and bool.TryParse read back in Load.
                sw.WriteLine(this.Menu.SuggestionMode);
                sw.WriteLine("diatonicOnly");
                sw.WriteLine(this.Menu.SuggestDiatonicChordOnly);
                sw.WriteLine("favoriteOnly");
                sw.WriteLine(this.Menu.SuggestFavoriteChordOnly);
                sw.WriteLine("degreeRuler");
                sw.WriteLine(this.Menu.DegreeRulerEnabled);
                sw.WriteLine("movableDo");
                sw.WriteLine(this.Menu.IsMovableDo);
                sw.WriteLine("rulerDegree");
                // Written as an integer; Load accepts it only between 2 and 8.
                sw.WriteLine(this.Menu.RulerDegree);
                sw.WriteLine("onchord");
                sw.WriteLine(this.Menu.OnChord);
                sw.WriteLine("ommitM");
                sw.WriteLine(this.Menu.OmmitM);
                sw.WriteLine("checkDissonance");
                sw.WriteLine(this.Menu.CheckDissonance);
                sw.WriteLine("checkAvoidNote");
                sw.WriteLine(this.Menu.CheckAvoidNote);
                sw.WriteLine("checkChromaticNote");
                sw.WriteLine(this.Menu.CheckChromaticNote);
                sw.WriteLine("checkConsecutive8");
                sw.WriteLine(this.Menu.CheckConsecutive8);
                sw.WriteLine("checkConsecutive5");
                sw.WriteLine(this.Menu.CheckConsecutive5);
                sw.WriteLine("checkHidden8");
                sw.WriteLine(this.Menu.CheckHidden8);
                sw.WriteLine("checkHidden5");
                sw.WriteLine(this.Menu.CheckHidden5);
                sw.WriteLine("soundSource");
                // Sound settings come from the second model; Load checks each of them against its
                // own range or list.
                sw.WriteLine(this.Setting.SourceMode);
                sw.WriteLine("sustain");
                sw.WriteLine(this.Setting.Sustain);
                sw.WriteLine("brightness");
                sw.WriteLine(this.Setting.Brightness);
                sw.WriteLine("defaultInstrumentWave");
                sw.WriteLine(this.Setting.DefaultInstrumentWave);
                sw.WriteLine("defaultInstrumentMidi");
                sw.WriteLine(this.Setting.DefaultInstrumentMidi);
                sw.WriteLine("lowpassFilter");
                sw.WriteLine(this.Setting.LowpassFilterEnabled);
                sw.WriteLine("cutoffLowpass");
                sw.WriteLine(this.Setting.CutoffLowpass);
                sw.WriteLine("hipassFilter");
                sw.WriteLine(this.Setting.HipassFilterEnabled);
                sw.WriteLine("cutoffHipass");
                sw.WriteLine(this.Setting.CutoffHipass);

                sw.WriteLine("windowState");
                sw.WriteLine(this.WindowState);

                sw.WriteLine("informationPaneSize");
                // Doubles are written and parsed with the current culture, so the value written
                // here is read back as long as the culture is the same at load time.
                sw.WriteLine(this.InfoPaneSize);

                sw.WriteLine("songPropertyPaneSize");
                sw.WriteLine(this.SongPropertyPaneSize);

                sw.WriteLine("partPropertyPaneSize");
                sw.WriteLine(this.PartPropertyPaneSize);

                sw.WriteLine("chordPropertyPaneSize");
                sw.WriteLine(this.ChordPropertyPaneSize);

                sw.WriteLine("operationPaneSize");
                sw.WriteLine(this.OperationPaneSize);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Always returns an object: defaults when the file is missing, unreadable or of another
    /// format, and a mix of file values and defaults otherwise.
    /// </summary>
    public static OtherSettingFile Load()
    {
        // WindowState and the pane sizes start from the field initializers, the two models from
        // SetInitialValue below.
        OtherSettingFile setting = new()
        {
            Menu = new(),
            Setting = new OtherSettingModel()
        };

        // Initial values are set before reading so every setting rejected or absent in the file
        // keeps a usable value.
        setting.Menu.SetInitialValue();
        setting.Setting.SetInitialValue();

        // Any exception while opening or reading ends parsing, but values applied before it stay
        // in the returned object.
        try
        {
            using (StreamReader sr = new(OtherSettingFile.FileName))
            {
                string? tag;
                // Lines are consumed two at a time; a tag without a following value line ends the
                // loop, so a trailing odd line is ignored.
                while ((tag = sr.ReadLine()) != null)
                {
                    string? content = sr.ReadLine();
                    if (content == null)
                    {
                        break;
                    }

                    // Tags are matched exactly and case-sensitively; an unknown tag and its value
                    // are skipped, so the order of pairs in the file does not matter.
                    switch (tag)
                    {
                        // Returning here discards nothing, because the format pair is written
                        // first and nothing has been applied yet; e.g. a value of 1.0.0 yields
                        // only defaults. A file with no format pair is still read.
                        case "format":
                            if (content != "2.0.0")
                            {
                                return setting;
                            }
                            break;
                        case "suggestionMode":
                            // Enum.TryParse also accepts numeric text, so a value of 1 is taken as
                            // the enum member with that number.
                            if (!Enum.TryParse(content, out ChordSuggestionMode mode))
                            {
                                break;
                            }
                            setting.Menu.SuggestionMode = mode;
                            break;
                        case "diatonicOnly":
                            // For every boolean tag, text other than True or False in any letter
                            // case is rejected and the initial value stays.
                            if (!bool.TryParse(content, out bool diatonicOnly))
                            {
                                break;
                            }
                            setting.Menu.SuggestDiatonicChordOnly = diatonicOnly;
                            break;
                        case "favoriteOnly":
                            if (!bool.TryParse(content, out bool favoriteOnly))
                            {
                                break;
                            }
                            setting.Menu.SuggestFavoriteChordOnly = favoriteOnly;
                            break;
                        case "degreeRuler":
                            if (!bool.TryParse(content, out bool degreeRuler))
                            {
                                break;
                            }
                            setting.Menu.DegreeRulerEnabled = degreeRuler;
                            break;
                        case "movableDo":
                            if (!bool.TryParse(content, out bool movableDo))
                            {
                                break;
                            }
                            setting.Menu.IsMovableDo = movableDo;
                            break;
                        case "onchord":
                            if (!bool.TryParse(content, out bool onChord))
                            {
                                break;
                            }
                            setting.Menu.OnChord = onChord;
                            break;
                        case "ommitM":
                            if (!bool.TryParse(content, out bool ommitM))
                            {
                                break;
                            }
                            setting.Menu.OmmitM = ommitM;
                            break;
                        case "rulerDegree":
                            if (!int.TryParse(content, out int rulerDegree))
                            {
                                break;
                            }
                            // Values outside 2 to 8 are dropped: 8 is applied, 9 is ignored.
                            if (rulerDegree < 2 || rulerDegree > 8)
                            {
                                break;
                            }
                            setting.Menu.RulerDegree = rulerDegree;
                            break;
                        case "checkDissonance":
                            if (!bool.TryParse(content, out bool checkDissonance))
                            {
                                break;
                            }
                            setting.Menu.CheckDissonance = checkDissonance;
                            break;
                        case "checkAvoidNote":
                            if (!bool.TryParse(content, out bool checkAvoidNote))
                            {
                                break;
                            }
                            setting.Menu.CheckAvoidNote = checkAvoidNote;
                            break;
                        case "checkChromaticNote":
                            if (!bool.TryParse(content, out bool checkChromaticNote))
                            {
                                break;
                            }
                            setting.Menu.CheckChromaticNote = checkChromaticNote;
                            break;
                        case "checkConsecutive8":
                            if (!bool.TryParse(content, out bool checkConsecutive8))
                            {
                                break;
                            }
                            setting.Menu.CheckConsecutive8 = checkConsecutive8;
                            break;
                        case "checkConsecutive5":
                            if (!bool.TryParse(content, out bool checkConsecutive5))
                            {
                                break;
                            }
                            setting.Menu.CheckConsecutive5 = checkConsecutive5;
                            break;
                        case "checkHidden8":
                            if (!bool.TryParse(content, out bool checkHidden8))
                            {
                                break;
                            }
                            setting.Menu.CheckHidden8 = checkHidden8;
                            break;
                        case "checkHidden5":
                            if (!bool.TryParse(content, out bool checkHidden5))
                            {
                                break;
                            }
                            setting.Menu.CheckHidden5 = checkHidden5;
                            break;
                        case "soundSource":
                            if (!Enum.TryParse(content, out SourceMode source))
                            {
                                break;
                            }
                            setting.Setting.SourceMode = source;
                            break;
                        case "sustain":
                            if (!double.TryParse(content, out double sustain))
                            {
                                break;
                            }
                            // Sustain is kept only between 0 and 10 inclusive.
                            if (sustain < 0 || sustain > 10)
                            {
                                break;
                            }
                            setting.Setting.Sustain = sustain;
                            break;
                        case "brightness":
                            if (!double.TryParse(content, out double brightness))
                            {
                                break;
                            }
                            // Brightness must be between 0.1 and 1 inclusive; 0.05 is ignored and
                            // the initial value stays.
                            if (brightness < 0.1 || brightness > 1)
                            {
                                break;
                            }
                            setting.Setting.Brightness = brightness;
                            break;
                        case "defaultInstrumentWave":
                            // The instrument name is kept only if it matches a name in
                            // Sound.Instruments at load time.
                            if (!Sound.Instruments.Select(i => i.Name).Contains(content))
                            {
                                break;
                            }
                            setting.Setting.DefaultInstrumentWave = content;
                            break;
                        case "defaultInstrumentMidi":
                            // Kept only if the text is one of the entries of
                            // MidiProgramTable.Contents.
                            if (!Data.MidiProgramTable.Contents.Contains(content))
                            {
                                break;
                            }
                            setting.Setting.DefaultInstrumentMidi = content;
                            break;
                        case "lowpassFilter":
                            if (!bool.TryParse(content, out bool lowpass))
                            {
                                break;
                            }
                            setting.Setting.LowpassFilterEnabled = lowpass;
                            break;
                        case "cutoffLowpass":
                            if (!double.TryParse(content, out double cutoffLowpass))
                            {
                                break;
                            }
                            // Cutoffs accept zero and any positive value, with no upper limit.
                            if (cutoffLowpass < 0)
                            {
                                break;
                            }
                            setting.Setting.CutoffLowpass = cutoffLowpass;
                            break;
                        case "hipassFilter":
                            if (!bool.TryParse(content, out bool hipass))
                            {
                                break;
                            }
                            setting.Setting.HipassFilterEnabled = hipass;
                            break;
                        case "cutoffHipass":
                            if (!double.TryParse(content, out double cutoffHipass))
                            {
                                break;
                            }
                            if (cutoffHipass < 0)
                            {
                                break;
                            }
                            setting.Setting.CutoffHipass = cutoffHipass;
                            break;

                        case "windowState":
                            // Text that does not parse as a WindowState name or number leaves
                            // WindowState at its default.
                            if (!Enum.TryParse(content, out WindowState windowstate))
                            {
                                break;
                            }
                            setting.WindowState = windowstate;
                            break;

                        case "informationPaneSize":
                            if (!double.TryParse(content, out double infoPaneSize))
                            {
                                break;
                            }
                            // Pane sizes must be strictly positive, so 0 is rejected while any
                            // positive value, large or small, is kept.
                            if (infoPaneSize <= 0)
                            {
                                break;
                            }
                            setting.InfoPaneSize = infoPaneSize;
                            break;
                        case "songPropertyPaneSize":
                            if (!double.TryParse(content, out double songPropertyPaneSize))
                            {
                                break;
                            }
                            if (songPropertyPaneSize <= 0)
                            {
                                break;
                            }
                            setting.SongPropertyPaneSize = songPropertyPaneSize;
                            break;
                        case "partPropertyPaneSize":
                            if (!double.TryParse(content, out double partPropertyPaneSize))
                            {
                                break;
                            }
                            if (partPropertyPaneSize <= 0)
                            {
                                break;
                            }
                            setting.PartPropertyPaneSize = partPropertyPaneSize;
                            break;
                        case "chordPropertyPaneSize":
                            if (!double.TryParse(content, out double chordPropertyPaneSize))
                            {
                                break;
                            }
                            if (chordPropertyPaneSize <= 0)
                            {
                                break;
                            }
                            setting.ChordPropertyPaneSize = chordPropertyPaneSize;
                            break;
                        case "operationPaneSize":
                            // Same checks as the other pane sizes, written as nested conditions:
                            // the value must parse and be greater than zero.
                            if (double.TryParse(content, out double operationPaneSize))
                            {
                                if (operationPaneSize > 0)
                                {
                                    setting.OperationPaneSize = operationPaneSize;
                                }
                            }
                            break;
                    }
                }
            }
        }
        catch
        {
        }

        // Reached after a clean read, after the end of the lines, or after a caught exception.
        return setting;
    }
}

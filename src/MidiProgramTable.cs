/*
 * Maps instrument names to General MIDI program numbers. An entry's index in the fixed table is
 * its program number, and a lookup turns a name back into that index, falling back to 0 when the
 * name is absent.
 */
using System;

namespace Solrivik.Data
{
    /// <summary>
    /// The 128 General MIDI programs, named as MmiFile's table spells them.
    /// </summary>
    public static class MidiProgramTable
    {
        /// <summary>
        /// Four names a row, so every two rows form one GM family of eight. Numbering starts at 0:
        /// the Violin row is the eleventh, so "Violin" sits at index 40 and is sent as program 40.
        /// The 128 entries keep every index within 0..127, which MidiFile writes straight into a
        /// program-change data byte.
        /// </summary>
        public static readonly string[] Contents =
        [
            "Acostic Grand Piano", "Bright Acostic Piano", "Electric Grand Piano", "Honky-Tonk Piano",
            "Electric Piano 1", "Electric Piano 2", "Harpsicord", "Clavi",
            "Celesta", "Glockenspiel", "Music Box", "Vibraphone",
            "Marimba", "Xylophone", "Tubular Bells", "Dulcimer",
            "Drawber Organ", "Percussive Organ", "Rock Organ", "Church Organ",
            "Reed Organ", "Accordion", "Harmonica", "Tango Accordion",
            "Acostic Guitar (nylon)", "Acostic Guitar (steel)", "Electric Guitar (jazz)", "Electric Guitar (clean)",
            "Electric Guitar (muted)", "Overdriven Guitar", "Distortion Guitar", "Guitar Harmonics",
            "Acosic Bass", "Electric Bass (finger)", "Electric Bass (pick)", "Fretless Bass",
            "Slap Bass 1", "Slap Bass 2", "Synth Bass 1", "Synth Bass 2",
            "Violin", "Viola", "Cello", "Contrabass",
            "Tremoro Strings", "Pizzicato Strings", "Orchestral Harp", "Timpani",
            "String Ensamble 1", "String Ensamble 2", "Synth Strings 1", "Synth Strings 2",
            "Choir Aahs", "Voice Oohs", "Synth Voice", "Orchestra Hit",
            "Trumpet", "Trombone", "Tuba", "Muted Trumpet",
            "French Horn", "Brass Section", "Synth Brass 1", "Synth Brass 2",
            "Soprano Sax", "Alto Sax", "Tenor Sax", "Baritone Sax",
            "Oboe", "English Horn", "Bassoon", "Clarinet",
            "Piccolo", "Flute", "Recorder", "Pan Flute",
            "Bottle Blow", "Shakuhachi", "Whistle", "Ocarina",
            "Lead 1 (square)", "Lead 2 (sawtooth)", "Lead 3 (caliope)", "Lead 4 (chiff)",
            "Lead 5 (charang)", "Lead 6 (voice)", "Lead 7 (fifth)", "Lead 8 (bass+lead)",
            "Pad 1 (new age)", "Pad 2 (warm)", "Pad 3 (polysynth)", "Pad 4 (choir)",
            "Pad 5 (bowed)", "Pad 6 (metalic)", "Pad 7 (halo)", "Pad 8 (sweep)",
            "FX (rain)", "FX (soundtrack)", "FX (crystal)", "FX (atmosphere)",
            "FX (brightness)", "FX (goblins)", "FX (echoes)", "FX (sci-fi)",
            "Sitar", "Banjo", "Shamisen", "Koto",
            "Kalimba", "Bagpipe", "Fiddle", "Shanai",
            "Tinkle Bell", "Agogo", "Stell Drums", "Woodblock",
            "Taiko Drum", "Melodic Tom", "Synth Drum", "Reverse Cymbal",
            "Guitar Fret Noise", "Breath Noise", "Seashore", "Bird Tweet",
            "Telephone Ring", "Helicopter", "Applause", "Gunshot",
        ];

        /// <summary>
        /// The program number of a name in Contents; a name that is not there (an internal
        /// instrument) plays as program 0, the piano.
        /// </summary>
        public static int NameToProgram(string name)
        {
            // Array.IndexOf matches with ordinal, case-sensitive string equality, so a name must
            // equal an entry character for character. A miss, including a null name, gives −1,
            // which Math.Max raises to 0: an unknown name gives 0, and "Cello" gives 42.
            return Math.Max(0, Array.IndexOf(Contents, name));
        }
    }
}

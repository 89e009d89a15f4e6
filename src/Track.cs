using System;
using System.Collections.Generic;
using System.Linq;

namespace Solrivik
{
    /// <summary>
    /// One exported MML track: a melody, two chords and a chorus. A slot with no part is null.
    /// </summary>
    public class Track
    {
        public Part? Melody;
        public Part? Chord1;
        public Part? Chord2;
        public Part? Chorus;

        /// <summary>
        /// Groups the parts into as few tracks as the slots allow. The Melody parts come first,
        /// each in the first free Melody slot, because that slot is the channel that carries the
        /// tempo. Then, in score order, a Chorus part takes the first free Chorus slot, and any
        /// other part the first free slot in the order Melody, Chord1, Chord2; a new track is
        /// added when every track's slot is taken.
        /// </summary>
        public static List<Track> Generate(Score score)
        {
            var tracks = new List<Track>();
            foreach (var part in score.Parts.OrderBy(p => p.Type != PartType.Melody))
            {
                var track = part.Type switch
                {
                    PartType.Melody => tracks.FirstOrDefault(t => t.Melody == null),
                    PartType.Chorus => tracks.FirstOrDefault(t => t.Chorus == null),
                    _ => tracks.FirstOrDefault(t => t.Melody == null || t.Chord1 == null || t.Chord2 == null),
                };
                if (track == null)
                {
                    track = new Track();
                    tracks.Add(track);
                }

                if (part.Type == PartType.Chorus)
                {
                    track.Chorus = part;
                }
                else if (track.Melody == null)
                {
                    track.Melody = part;
                }
                else if (track.Chord1 == null)
                {
                    track.Chord1 = part;
                }
                else
                {
                    track.Chord2 = part;
                }
            }
            return tracks;
        }
    }
}
